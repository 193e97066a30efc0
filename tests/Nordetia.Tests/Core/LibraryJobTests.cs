using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Xunit;

namespace Nordetia.Tests.Core;

[Collection(CoreContainer.Collection)]
public class LibraryJobTests : IDisposable
{
    readonly CoreContainer app = new CoreContainer();

    public void Dispose() => app.Dispose();

    /// <summary>What SettingsViewModel.AddLibrary and LibraryScanRulesViewModel do: add, load the folder tree, save rules.</summary>
    async Task<Library> AddLibraryWithRules(string path)
    {
        var libraries = app.Resolve<ILibraryService>();
        await libraries.Initialize();
        var library = await libraries.AddLibrary(path);
        libraries.ResolveFolders(library.Id);
        libraries.GetLibraryDeepLoad(library);
        // The scan rules dialog takes the first folder that is not removed as the root.
        var root = library.Folders.First(f => !f.Removed);
        var fileTypes = app.Resolve<IFileTypeRuleService>();
        var namePatterns = app.Resolve<INamePatternRuleService>();
        fileTypes.Save(fileTypes.Create(root, ImageFileType.Png, false));
        var rule = namePatterns.Create(root, 1);
        rule.Pattern = "*_skip*";
        namePatterns.Save(rule);
        return library;
    }

    [Fact]
    public async Task Library_setup_keeps_folders_and_rules_and_migrates_to_a_new_root()
    {
        app.Jpeg("lib/a.jpg");
        app.Jpeg("lib/sub/b.jpg");
        var library = await AddLibraryWithRules(Path.Combine(app.Photos, "lib"));

        var libraries = app.Resolve<ILibraryService>();
        var folders = app.Resolve<ILibraryFolderService>();
        var loaded = libraries.GetLibraryDeepLoad(library.Id);
        var sub = folders.GetFolderByAbsolutePath(loaded, Path.Combine(library.Path, "sub"));
        Assert.Equal("sub", sub.Name);
        // A sibling folder whose name begins with the library's name is not inside the library.
        Assert.Null(folders.GetFolderByAbsolutePath(loaded, library.Path + "sub"));
        // Rules set on the root reach the sub-folder.
        var rules = folders.GetScanRules(sub);
        Assert.True(rules.TestFileType(ImageFileType.Jpeg));
        Assert.False(rules.TestFileType(ImageFileType.Png));
        Assert.False(rules.TestFileName("c_skip.jpg"));
        Assert.True(rules.TestFileName("c.jpg"));
        Assert.True(folders.TestFolderRulesRecursive(sub));
        Assert.Same(libraries.GetLibraries().Single(), libraries.FindLibraryFromPath(Path.Combine(library.Path, "sub", "b.jpg")));
        Assert.False(libraries.PathIsValidLibrary(Path.Combine(library.Path, "sub")));

        // Path migration: the folder moves, the library follows; its folders stay relative.
        var moved = Path.Combine(app.Photos, "moved");
        Directory.Move(library.Path, moved);
        var migration = app.Resolve<ILibraryPathMigrationService>();
        Assert.False((await migration.ValidateMigrationPath(library.Id, library.Path)).IsValid);
        Assert.True(await migration.MigrateLibraryPath(library.Id, moved));
        Assert.Equal(moved, libraries.GetLibrary(library.Id).Path);
        Assert.Equal(moved, app.Read(db => db.Libraries.Single().Path));
        var after = libraries.GetLibraryDeepLoad(library.Id);
        Assert.Equal(Path.Combine(moved, "sub"), folders.GetFolderByAbsolutePath(after, Path.Combine(moved, "sub")).Path);

        // Only the top folder belongs to the library directly; lower folders hang from their parent (LibraryFolder model,
        // LibraryService.GetLibraryDeepLoad).
        Assert.Null(sub.LibraryId);
        Assert.Single(after.Folders);
    }

    [Fact]
    public async Task Folder_scan_job_catalogues_images_with_thumbnails_skips_excluded_files_and_picks_up_a_later_file()
    {
        app.Jpeg("lib/a.jpg", 800, 600, taken: new DateTime(2021, 3, 4, 5, 6, 7), faces: (100, 100, 160, 200, 0));
        app.Jpeg("lib/sub/b.jpg", 200, 300);
        app.Jpeg("lib/c_skip.jpg");
        using (var png = new System.Drawing.Bitmap(60, 40))
            png.Save(Path.Combine(app.Photos, "lib", "d.png"), System.Drawing.Imaging.ImageFormat.Png);
        await app.StartApp();
        var library = await AddLibraryWithRules(Path.Combine(app.Photos, "lib"));

        Assert.True(app.Resolve<IJobQueue>().EnqueueFolderScan(library.Id, library.Path, false, JobPriority.Normal, FaceScanMode.AddNewFaces, true));
        await app.RunJobs();
        Assert.True(Assert.Single(app.ScansCompleted).IsUserInitiated);

        var images = app.Read(db => db.NordetiaImages.Include(i => i.ImageFiles).Include(i => i.Faces).OrderBy(i => i.Name).ToList());
        Assert.Equal(new[] { "a.jpg", "b.jpg" }, images.Select(i => i.ImageFiles.Single().Name));
        Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7), images[0].ImageDate);
        Assert.Equal((200, 300), (images[1].Width, images[1].Height));
        // The face found in a.jpg is stored with its thumbnail.
        var face = Assert.Single(images[0].Faces);
        Assert.InRange(face.X, 150, 210);
        var thumbnail = await app.Resolve<IThumbnailService>().GetThumbnailAsync(face.ThumbnailId.Value);
        using (var bitmap = new System.Drawing.Bitmap(new MemoryStream(thumbnail.Data)))
            Assert.True(bitmap.Width > 0);
        Assert.Empty(images[1].Faces);

        // A file added later is picked up by a rescan of the library.
        app.Jpeg("lib/sub/e.jpg");
        app.Resolve<IJobQueue>().EnqueueFolderScan(library.Id, library.Path, false);
        await app.RunJobs();
        Assert.Equal(3, app.Read(db => db.NordetiaImages.Count()));
        // The folders holding catalogued images, each once, as the scan reads them back to notice a folder deleted since.
        Assert.Equal(new[] { "", "sub" }, (await app.Resolve<INordetiaImageService>().LoadDistinctChildFoldersOfImages(library.Id, "")).OrderBy(f => f));
    }

    [Fact]
    public async Task A_queued_file_scan_of_a_file_deleted_since_removes_it_from_the_catalogue()
    {
        app.Jpeg("lib/a.jpg");
        app.Jpeg("lib/b.jpg");
        await app.StartApp();
        var library = await app.AddAndScanLibrary("lib");
        Assert.Equal(2, app.Read(db => db.ImageFiles.Count()));

        // The scan is queued while a screen holds the job manager paused; the file goes before it runs.
        var manager = app.Resolve<IBackgroundJobManagerService>();
        manager.Pause(true);
        var a = Path.Combine(library.Path, "a.jpg");
        Assert.True(app.Resolve<IJobQueue>().EnqueueFileScan(library.Id, a, true));
        File.Delete(a);
        manager.Pause(false);
        await app.RunJobs();
        Assert.Equal(new[] { "b.jpg" }, app.Read(db => db.ImageFiles.Select(f => f.Name).ToList()));
    }

    /// <summary>A long job that honours its token by throwing, as a job awaiting Task.Delay(…, token) does.</summary>
    class WaitingJob : IJob
    {
        public int Runs;
        public JobPriority Priority => JobPriority.Normal;

        public async Task Execute(CancellationToken token)
        {
            if (Interlocked.Increment(ref Runs) == 1) await Task.Delay(Timeout.Infinite, token);
        }
    }

    [Fact]
    public async Task A_job_cancelled_by_a_pause_runs_again_on_resume()
    {
        var manager = app.Resolve<IBackgroundJobManagerService>();
        var job = new WaitingJob();
        app.Resolve<IJobQueue>().EnqueueJob(job);
        manager.Start();
        Assert.True(await CoreContainer.WaitUntil(() => job.Runs == 1));
        manager.Pause(true);
        await Task.Delay(1000);
        Assert.Equal(1, job.Runs);
        manager.Pause(false);
        await app.RunJobs();
        Assert.Equal(2, job.Runs);
    }
}
