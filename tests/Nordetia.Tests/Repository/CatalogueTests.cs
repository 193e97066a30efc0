using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Nordetia.Repository;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Xunit;
using Zejji.Entity;

namespace Nordetia.Tests.Repository;

public class CatalogueTests : IClassFixture<CatalogueFixture>
{
    private readonly CatalogueFixture fx;

    public CatalogueTests(CatalogueFixture fixture) => fx = fixture;

    private static NordetiaImage NewImage(string name) => new NordetiaImage { Name = name, CreatedOn = DateTime.UtcNow };

    [Fact]
    public void FreshCatalogue_IsMigratedToLatestAndSeeded()
    {
        Assert.True(File.Exists(Path.Combine(fx.Folder, DbContextFactory.NORDETIA_DB_NAME)));
        Assert.True(File.Exists(Path.Combine(fx.Folder, DbContextFactory.NORDETIA_THUMBS_DB_NAME)));
        using var scope = fx.Scopes.CreateReadOnly();
        foreach (DbContext db in new DbContext[] { scope.DbContexts.Get<NordetiaDataContext>(), scope.DbContexts.Get<ThumbsDataContext>() })
        {
            Assert.True(db.AllMigrationsApplied());
            Assert.Equal(db.Database.GetMigrations().Last(), db.Database.GetAppliedMigrations().Last());
            Assert.False(db.Database.HasPendingModelChanges());
        }
        var settings = Assert.Single(scope.DbContexts.Get<NordetiaDataContext>().Settings.ToList());
        Assert.Equal(";", settings.ExifKeywordDelimiter);
        Assert.Equal(10, settings.CpuThrottlingFactor);
        Assert.True(settings.RunNordetiaOnSystemStartup);
    }

    [Fact]
    public void ImageWithFacePersonAndKeyword_IsReadBackWithRelations()
    {
        long imageId;
        using (var scope = fx.Scopes.Create())
        {
            var db = scope.DbContexts.Get<NordetiaDataContext>();
            var image = NewImage("holiday.jpg");
            var person = new Person { Name = "Ada", CreateDate = DateTime.UtcNow, IdentificationStatus = PersonIdentificationStatus.Identified };
            image.Faces = new List<Face> { new Face { X = 1, Y = 2, Width = 30, Height = 40, Person = person, CreatedOn = DateTime.UtcNow, Quality = 9.75f } };
            image.NordetiaImageKeywords = new List<NordetiaImageKeyword> { new NordetiaImageKeyword { Keyword = new Keyword { Text = "beach", CreateDate = DateTime.UtcNow } } };
            db.NordetiaImages.Add(image);
            scope.SaveChanges();
            imageId = image.Id;
        }
        using (var scope = fx.Scopes.CreateReadOnly())
        {
            var image = scope.DbContexts.Get<NordetiaDataContext>().NordetiaImages
                .Include(i => i.Faces).ThenInclude(f => f.Person)
                .Include(i => i.NordetiaImageKeywords).ThenInclude(k => k.Keyword)
                .Single(i => i.Id == imageId);
            var face = Assert.Single(image.Faces);
            Assert.Equal((1, 2, 30, 40, 9.75f), (face.X, face.Y, face.Width, face.Height, face.Quality.Value));
            Assert.Equal("Ada", face.Person.Name);
            Assert.Equal(PersonIdentificationStatus.Identified, face.Person.IdentificationStatus);
            Assert.Equal("beach", Assert.Single(image.NordetiaImageKeywords).Keyword.Text);
        }
    }

    [Fact]
    public void Thumbnail_IsSavedInThumbsDatabaseAndReadBack()
    {
        var bytes = new byte[] { 0xFF, 0xD8, 1, 2, 3 };
        long id;
        using (var scope = fx.Scopes.Create())
        {
            var thumb = new Thumbnail { Data = bytes };
            scope.DbContexts.Get<ThumbsDataContext>().Thumbnails.Add(thumb);
            scope.SaveChanges();
            id = thumb.Id;
        }
        using (var scope = fx.Scopes.CreateReadOnly())
            Assert.Equal(bytes, scope.DbContexts.Get<ThumbsDataContext>().Thumbnails.Single(t => t.Id == id).Data);
        using (var scope = fx.Scopes.CreateReadOnly())
            Assert.False(scope.DbContexts.Get<NordetiaDataContext>().Database.SqlQueryRaw<string>(
                "SELECT name AS Value FROM sqlite_master WHERE type = 'table' AND name = 'Thumbnail'").Any());
    }

    [Fact]
    public void DeletingLibraryOrGroup_CascadesInTheDatabase()
    {
        long libraryId, groupId, personId;
        using (var scope = fx.Scopes.Create())
        {
            var db = scope.DbContexts.Get<NordetiaDataContext>();
            var library = new Library { Path = "/photos/cascade", CreatedOn = DateTime.UtcNow };
            var root = new LibraryFolder { Name = "2024", Library = library };
            var child = new LibraryFolder { Name = "june", Library = library, Parent = root };
            child.FileTypeRules.Add(new FileTypeRule(child, ImageFileType.Png, false));
            child.NamePatternRules.Add(new NamePatternRule(child, 1) { Pattern = "*.tmp" });
            db.Libraries.Add(library);
            db.LibraryFolders.AddRange(root, child);
            var person = new Person { Name = "Grouped", CreateDate = DateTime.UtcNow };
            var group = new PersonGroup { Name = "Family" };
            db.PersonGroupMembers.Add(new PersonGroupMember { Person = person, PersonGroup = group });
            var other = new PersonGroup { Name = "Friends" };
            db.PersonGroupMembers.Add(new PersonGroupMember { Person = person, PersonGroup = other });
            scope.SaveChanges();
            (libraryId, groupId, personId) = (library.Id, group.Id, person.Id);
        }
        using (var scope = fx.Scopes.Create())
        {
            var db = scope.DbContexts.Get<NordetiaDataContext>();
            db.Libraries.Where(l => l.Id == libraryId).ExecuteDelete();
            Assert.False(db.LibraryFolders.Any(f => f.LibraryId == libraryId));
            Assert.Empty(db.FileTypeRules.Where(r => r.Folder.Name == "june"));
            Assert.Empty(db.NamePatternRules.Where(r => r.Pattern == "*.tmp"));

            db.PersonGroups.Where(g => g.Id == groupId).ExecuteDelete();
            Assert.Equal(1, db.PersonGroupMembers.Count(m => m.PersonId == personId));
            db.People.Where(p => p.Id == personId).ExecuteDelete();
            Assert.False(db.PersonGroupMembers.Any(m => m.PersonId == personId));
            Assert.True(db.PersonGroups.Any(g => g.Name == "Friends"));
        }
    }

    [Fact]
    public void UniqueIndexes_RejectDuplicates()
    {
        using (var scope = fx.Scopes.Create(DbContextScopeOption.ForceCreateNew))
        {
            var db = scope.DbContexts.Get<NordetiaDataContext>();
            var lib1 = new Library { Path = "/photos/a", CreatedOn = DateTime.UtcNow };
            var lib2 = new Library { Path = "/photos/b", CreatedOn = DateTime.UtcNow };
            var image = NewImage("same.jpg");
            db.ImageFiles.Add(new ImageFile { Library = lib1, NordetiaImage = image, Name = "same.jpg", Path = "/x/same.jpg" });
            db.ImageFiles.Add(new ImageFile { Library = lib2, NordetiaImage = image, Name = "same.jpg", Path = "/x/same.jpg" });
            db.PersonGroups.Add(new PersonGroup { Name = "Colleagues" });
            scope.SaveChanges();
        }
        using (var scope = fx.Scopes.Create(DbContextScopeOption.ForceCreateNew))
        {
            var db = scope.DbContexts.Get<NordetiaDataContext>();
            var lib1 = db.Libraries.Single(l => l.Path == "/photos/a");
            db.ImageFiles.Add(new ImageFile { Library = lib1, NordetiaImage = NewImage("dup.jpg"), Name = "same.jpg", Path = "/x/same.jpg" });
            Assert.Contains("UNIQUE", Assert.Throws<DbUpdateException>(() => scope.SaveChanges()).InnerException.Message);
        }
        using (var scope = fx.Scopes.Create(DbContextScopeOption.ForceCreateNew))
        {
            scope.DbContexts.Get<NordetiaDataContext>().PersonGroups.Add(new PersonGroup { Name = "Colleagues" });
            Assert.Contains("UNIQUE", Assert.Throws<DbUpdateException>(() => scope.SaveChanges()).InnerException.Message);
        }
    }

    [Fact]
    public void RuleOptions_AreStoredAsOrdinalsAndReadBack()
    {
        int folderId;
        using (var scope = fx.Scopes.Create())
        {
            var db = scope.DbContexts.Get<NordetiaDataContext>();
            var folder = new LibraryFolder { Name = "rules", Library = new Library { Path = "/photos/rules", CreatedOn = DateTime.UtcNow } };
            folder.FileTypeRules.Add(new FileTypeRule(folder, ImageFileType.Heic, true) { Propagation = ScanRulePropagation.SubFolders });
            folder.NamePatternRules.Add(new NamePatternRule(folder, 7)
            {
                Pattern = "IMG_*", Effect = ScanRuleEffect.Include, TargetType = ScanRuleTargetType.Folders,
                PatternType = NamePatternPatternType.NotMatching, Propagation = ScanRulePropagation.ThisFolder
            });
            db.LibraryFolders.Add(folder);
            scope.SaveChanges();
            folderId = folder.Id;
        }
        using (var scope = fx.Scopes.CreateReadOnly())
        {
            var db = scope.DbContexts.Get<NordetiaDataContext>();
            var fileRule = db.FileTypeRules.Single(r => r.FolderId == folderId);
            Assert.Same(ScanRulePropagation.SubFolders, fileRule.Propagation);
            Assert.Equal(ImageFileType.Heic, fileRule.FileType);
            var nameRule = db.NamePatternRules.Single(r => r.FolderId == folderId);
            Assert.Same(ScanRuleEffect.Include, nameRule.Effect);
            Assert.Same(ScanRuleTargetType.Folders, nameRule.TargetType);
            Assert.Same(NamePatternPatternType.NotMatching, nameRule.PatternType);
            Assert.Same(ScanRulePropagation.ThisFolder, nameRule.Propagation);
            var stored = db.Database.SqlQuery<long>($"SELECT Propagation AS Value FROM FileTypeRule WHERE FolderId = {folderId}").Single();
            Assert.Equal(ScanRulePropagation.SubFolders.Ordinal, stored);
        }
    }
}
