// Job 10: import, as ImportSelectParametersViewModel.OnDialogFinish starts it: the library is added, the import job
// created (IJobScheduler.CreateGoogleTakeoutImportJob / CreateJalroliaImportJob) and ScheduleJobs queues it for the
// background job manager. The app is started with the face APIs on the face SDK stand-in and the geocoding client on
// the geocoding stand-in. The scheduler starts import jobs only under a licence that allows file maintenance jobs;
// each test grants one (LicensingJobTests shows they are not started without).
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Models;
using Xunit;

namespace Nordetia.Tests.Core;

[Collection(CoreContainer.Collection)]
public class ImportJobTests
{
    static async Task<Library> Import(CoreContainer c, string folder, bool jalrolia)
    {
        var library = await c.Resolve<ILibraryService>().AddLibrary(folder);
        var scheduler = c.Resolve<IJobScheduler>();
        if (jalrolia) await scheduler.CreateJalroliaImportJob(library);
        else await scheduler.CreateGoogleTakeoutImportJob(library);
        scheduler.ScheduleJobs();
        await c.RunJobs(120);
        return library;
    }

    static NordetiaImage Image(CoreContainer c, string name) => c.Read(db => db.NordetiaImages
        .Include(i => i.ImageFiles).Include(i => i.Faces).ThenInclude(f => f.Person)
        .Include(i => i.NordetiaImageKeywords).ThenInclude(k => k.Keyword)
        .Single(i => i.ImageFiles.Any(f => f.Name == name)));

    [Fact]
    public async Task Google_takeout_import_puts_the_sidecar_metadata_on_the_catalogue_image()
    {
        using var geocoding = StandInServer.Start("GeocodingServer");
        using var c = new CoreContainer(LicenseType.Full);
        c.Ioc.RegisterSingleton<ILocationApi>(new RedirectedLocationApi(geocoding.Url));
        var photo = c.Jpeg("takeout/Takeout/Google Photos/Summer 2021/beach.jpg", 640, 480);
        File.WriteAllText(photo + ".supplemental-metadata.json", """
            {"title": "beach.jpg", "description": "At the beach",
             "photoTakenTime": {"timestamp": "1625140800", "formatted": "1 Jul 2021, 12:00:00 UTC"},
             "geoData": {"latitude": 48.8584, "longitude": -2.2945, "altitude": 0.0, "latitudeSpan": 0.0, "longitudeSpan": 0.0},
             "people": [{"name": "Ann Example"}], "tags": ["sea"]}
            """);
        c.Jpeg("takeout/Takeout/Google Photos/Summer 2021/no-sidecar.jpg", 300, 200);
        await c.StartApp();

        await Import(c, Path.Combine(c.Photos, "takeout"), jalrolia: false);

        var image = Image(c, "beach.jpg");
        Assert.Equal(image.Version, image.Processed);
        Assert.Equal(new[] { "GTakeout:Ann Example", "Summer 2021", "sea" },
            image.NordetiaImageKeywords.Select(k => k.Keyword.Text).OrderBy(t => t, StringComparer.Ordinal));
        Assert.Equal((48.8584, -2.2945), (Math.Round(image.GpsLatLocation.Value, 4), Math.Round(image.GpsLonLocation.Value, 4)));
        Assert.Contains("Cell 48N 2W", image.AddressCity); // reverse lookup of the sidecar's position
        // An image without a sidecar is not part of the Takeout import.
        Assert.False(c.Read(db => db.ImageFiles.Any(f => f.Name == "no-sidecar.jpg")));
        Assert.Empty(c.Read(db => db.ScheduledJobs.Where(j => j.JobType == JobType.GoogleTakeoutImport).ToList()));
        Assert.Equal("At the beach", image.Description);
    }

    [Fact]
    public async Task Jalrolia_import_names_the_faces_its_person_database_tags()
    {
        using var c = new CoreContainer(LicenseType.Full);
        var folder = Path.Combine(c.Photos, "jalrolia");
        c.Jpeg("jalrolia/ann.jpg", 800, 600, faces: (100, 100, 160, 200, 0));
        c.Jpeg("jalrolia/sub/bob.jpg", 800, 600, colour: System.Drawing.Color.DarkSlateGray, faces: (300, 150, 200, 250, 1));
        Directory.CreateDirectory(Path.Combine(folder, "Jalrolia Data"));
        // The legacy viewer's person database, as JalroliaExportService reads it: XMP (MWG) face regions, centre and size,
        // in pixels of the image size.
        using (var db = new SqliteConnection("Data Source=" + Path.Combine(folder, "person.db") + ";Pooling=False"))
        {
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = """
                CREATE TABLE Images (ID INTEGER, XMPtoImageWidthX INTEGER, XMPtoImageHeightY INTEGER, relativepath TEXT);
                CREATE TABLE Persons (Name TEXT, XMP_X INTEGER, XMP_Y INTEGER, XMP_W INTEGER, XMP_H INTEGER, ImageID INTEGER);
                INSERT INTO Images VALUES (1, 800, 600, 'ann.jpg'), (2, 800, 600, 'sub/bob.jpg');
                INSERT INTO Persons VALUES ('Ann', 180, 200, 160, 200, 1), ('Bob', 400, 275, 200, 250, 2);
                """;
            command.ExecuteNonQuery();
        }
        await c.StartApp();

        await Import(c, folder, jalrolia: true);

        Assert.Equal("Ann", Assert.Single(Image(c, "ann.jpg").Faces).Person?.Name);
        Assert.Equal("Bob", Assert.Single(Image(c, "bob.jpg").Faces).Person?.Name);
        // The export file made for the import is removed once it is done, and so is the job.
        Assert.False(File.Exists(Path.Combine(folder, "Jalrolia Data", "library.xml")));
        Assert.Empty(c.Read(db => db.ScheduledJobs.Where(j => j.JobType == JobType.JalroliaImport).ToList()));
    }

    [Fact]
    public async Task A_failed_Jalrolia_import_keeps_its_job_to_run_again()
    {
        using var c = new CoreContainer(LicenseType.Full);
        c.Jpeg("jalrolia/ann.jpg");
        await c.StartApp();

        // Without the legacy viewer's person database no export file can be made, so the import fails.
        await Import(c, Path.Combine(c.Photos, "jalrolia"), jalrolia: true);

        var job = Assert.Single(c.Read(db => db.ScheduledJobs.Where(j => j.JobType == JobType.JalroliaImport).ToList()));
        Assert.NotNull(job.NextScheduledExecuteTime);
    }
}
