// Job 9: export. IPhotoExportService copies catalogue images out (ImageExportDialogViewModel); IPhotoHtmlReportService and
// IPhotoHtmlSlideshowService write one self-contained HTML file from the search results' ImageFiles (SearchViewModel).
using System.Drawing;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Export;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Xunit;

namespace Nordetia.Tests.Core;

[Collection(CoreContainer.Collection)]
public class ExportJobTests
{
    /// <summary>Adds the photos to a library at <see cref="CoreContainer.Photos"/> the way a scan does (FileCreated).</summary>
    static async Task<(Library Library, long[] Ids)> Catalogue(CoreContainer c, params string[] paths)
    {
        var libraries = c.Resolve<ILibraryService>();
        await libraries.Initialize(); // as ApplicationManagerService.StartupRequiredServices does
        var library = await libraries.AddLibrary(c.Photos);
        var files = c.Resolve<IImageFileManagerService>();
        return (library, paths.Select(p => files.FileCreated(library, p).ImageFile.Id).ToArray());
    }

    [Fact]
    public async Task Export_copies_the_files_and_the_report_and_slideshow_embed_each_image_with_its_data()
    {
        using var c = new CoreContainer();
        var a = c.Jpeg("a.jpg", 640, 480, taken: new DateTime(2020, 5, 6, 7, 8, 9));
        var b = c.Jpeg("sub/b.jpg", 200, 300, colour: Color.DarkGreen);
        var (_, ids) = await Catalogue(c, a, b);
        using (var scope = c.Scopes.Create())
        {
            var image = scope.DbContexts.Get<NordetiaDataContext>().ImageFiles.Include(f => f.NordetiaImage).First(f => f.Id == ids[0]).NordetiaImage;
            image.Title = "Harbour <at> dawn";
            image.AddressCity = "Bergen";
            scope.SaveChanges();
        }

        var destination = Directory.CreateDirectory(Path.Combine(c.Root, "out")).FullName;
        File.WriteAllText(Path.Combine(destination, "a.jpg"), "already there");
        await c.Resolve<IPhotoExportService>().ExportPhotos(destination, ids, CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(Path.Combine(destination, "a(1).jpg")));
        Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(destination, "b.jpg")));
        Assert.Equal("already there", File.ReadAllText(Path.Combine(destination, "a.jpg")));

        var imageFiles = c.Read(db => db.ImageFiles.Include(f => f.NordetiaImage).OrderBy(f => f.Id).ToList());
        var reportPath = Path.Combine(destination, "report.html");
        await c.Resolve<IPhotoHtmlReportService>().GenerateReportAsync(imageFiles, reportPath);
        var report = File.ReadAllText(reportPath);
        Assert.Contains("2 photos", report);
        Assert.Contains("Harbour &lt;at&gt; dawn", report);
        Assert.Contains("2020-05-06 07:08:09", report);
        Assert.Contains("Bergen", report);
        Assert.Contains("640 px", report);
        var previews = Regex.Matches(report, "class=\"preview\" alt=\"([^\"]+)\" src=\"data:image/jpeg;base64,([^\"]+)\"");
        Assert.Equal(new[] { "a.jpg", "b.jpg" }, previews.Select(m => m.Groups[1].Value));
        using (var preview = Image.FromStream(new MemoryStream(Convert.FromBase64String(previews[0].Groups[2].Value))))
            Assert.Equal(new Size(480, 360), preview.Size); // 640×480 scaled into the 480×360 preview bounds

        var slideshowPath = Path.Combine(destination, "slides.html");
        await c.Resolve<IPhotoHtmlSlideshowService>().GenerateSlideshowAsync(imageFiles, slideshowPath);
        var slideshow = File.ReadAllText(slideshowPath);
        Assert.Contains("\"title\":\"a.jpg\"", slideshow);
        Assert.Contains("\"title\":\"b.jpg\"", slideshow);
        Assert.Contains("2020-05-06", slideshow);
        Assert.Contains("Harbour \\u003Cat\\u003E dawn", slideshow);
        Assert.Equal(4, Regex.Matches(slideshow, "\"(src|thumb)\":\"data:image/jpeg;base64,").Count);
    }

    [Fact]
    public async Task Export_refuses_a_missing_or_library_folder_and_skips_what_it_cannot_copy()
    {
        using var c = new CoreContainer();
        var a = c.Jpeg("a.jpg");
        var b = c.Jpeg("b.jpg", 100, 100);
        var (_, ids) = await Catalogue(c, a, b);
        var export = c.Resolve<IPhotoExportService>();

        Assert.Equal(131088, export.CanExportToDestination(Path.Combine(c.Root, "nowhere")));
        Assert.Equal(131090, export.CanExportToDestination(c.Photos));
        await Assert.ThrowsAsync<InvalidOperationException>(() => export.ExportPhotos(c.Photos, ids, CancellationToken.None));

        // A file gone from disk and an unknown id are skipped; the rest is copied.
        File.Delete(a);
        var destination = Directory.CreateDirectory(Path.Combine(c.Root, "out")).FullName;
        await export.ExportPhotos(destination, new[] { ids[0], 999L, ids[1] }, CancellationToken.None);
        Assert.Equal(new[] { "b.jpg" }, Directory.GetFiles(destination).Select(Path.GetFileName));

        // A cancelled export copies nothing more.
        var cancelled = Directory.CreateDirectory(Path.Combine(c.Root, "cancelled")).FullName;
        await export.ExportPhotos(cancelled, ids, new CancellationToken(true));
        Assert.Empty(Directory.GetFiles(cancelled));
    }

    [Fact]
    public async Task Thumbnail_exports_skip_a_person_without_thumbnail_or_gone_and_still_report()
    {
        using var c = new CoreContainer();
        var person = new Person { Name = "Ann" }; // named, but no face chosen as her thumbnail yet
        using (var scope = c.Scopes.Create())
        {
            scope.DbContexts.Get<NordetiaDataContext>().People.Add(person);
            scope.SaveChanges();
        }
        var destination = Directory.CreateDirectory(Path.Combine(c.Root, "out")).FullName;
        var thumbnails = c.Resolve<IThumbnailService>();

        await thumbnails.ExportFaceIdentifyingThumbnails(new[] { person.Id }, destination);
        await thumbnails.ExportFaceThumbnails(new[] { 999L, person.Id }, destination);
        Assert.Equal(2, c.Dialogs.Shown.Count); // each export ends with its summary
    }
}
