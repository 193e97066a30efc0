using Microsoft.EntityFrameworkCore;
using Nordetia.Repository;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Xunit;

namespace Nordetia.Tests.Repository;

public class CatalogueTests : IClassFixture<CatalogueFixture>
{
    private readonly CatalogueFixture fx;

    public CatalogueTests(CatalogueFixture fixture) => fx = fixture;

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
}
