using Microsoft.EntityFrameworkCore;
using MvvmCross.Plugin.Messenger;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Messaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Jobs.Process;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Xunit;

namespace Nordetia.Tests.Core;

/// <summary>
/// A started app (face APIs on the FaceSdkServer stand-in) with one library: ann1/ann2 show the same face (pattern 0),
/// sub/bob.jpg another (pattern 1), all found by the first scan.
/// </summary>
public sealed class FaceLibrary : IDisposable
{
    public CoreContainer App { get; }
    public Face Ann1, Ann2, Bob;

    FaceLibrary(LicenseType? licence) => App = new CoreContainer(licence);

    /// <param name="licence">A licence the test grants itself (see <see cref="CoreContainer(LicenseType?)"/>).</param>
    public static async Task<FaceLibrary> Create(LicenseType? licence = null)
    {
        var l = new FaceLibrary(licence);
        l.App.Jpeg("faces/ann1.jpg", 800, 600, faces: (100, 100, 160, 200, 0));
        l.App.Jpeg("faces/ann2.jpg", 800, 600, faces: (420, 220, 180, 225, 0));
        l.App.Jpeg("faces/sub/bob.jpg", 800, 600, faces: (300, 150, 200, 250, 1));
        await l.App.StartApp();
        await l.App.AddAndScanLibrary("faces");
        var faces = l.Faces();
        Face Of(string file) => faces.Single(f => f.NordetiaImage.ImageFiles.Single().Name == file);
        (l.Ann1, l.Ann2, l.Bob) = (Of("ann1.jpg"), Of("ann2.jpg"), Of("bob.jpg"));
        return l;
    }

    public List<Face> Faces() => App.Read(db => db.Faces.Include(f => f.NordetiaImage).ThenInclude(i => i.ImageFiles)
        .Include(f => f.Person).Include(f => f.Suggestion).ThenInclude(s => s.Person).OrderBy(f => f.Id).ToList());

    public Face Face(long id) => Faces().SingleOrDefault(f => f.Id == id);

    public void Dispose() => App.Dispose();
}

[Collection(CoreContainer.Collection)]
public class FaceJobTests
{
    [Fact]
    public async Task Faces_are_detected_stored_with_recognition_ids_and_a_named_face_brings_a_suggestion_for_its_match()
    {
        using var l = await FaceLibrary.Create();
        Assert.Equal(3, l.Faces().Count);
        Assert.All(l.Faces(), f => Assert.False(string.IsNullOrEmpty(f.ExternalId)));
        Assert.All(l.Faces(), f => Assert.NotNull(f.ThumbnailId));
        Assert.InRange(l.Ann2.X, 470, 530);

        // Naming a face (as the unidentified workspace does) sets its subject on the recognition server, which then
        // suspects the same person in the matching face: the recognition service turns that into a suggestion.
        var commands = l.App.Resolve<ICommandManagerService>();
        Assert.True(await commands.Execute(new AssociateFacesToPersonCommand(new[] { l.Ann1.Id }, "Ann")));
        Assert.True(await CoreContainer.WaitUntil(() => l.Face(l.Ann2.Id).Suggestion != null),
            "no suggestion for the matching face; recognition state " + l.App.Resolve<IFaceRecognitionService>().ChangeProcessorState);
        Assert.Equal("Ann", l.Face(l.Ann2.Id).Suggestion.Person.Name);
        Assert.Null(l.Face(l.Bob.Id).Suggestion);
    }

    [Fact]
    public async Task A_single_image_detection_returns_its_own_image_while_a_queued_job_waits()
    {
        using var l = await FaceLibrary.Create();
        var detection = l.App.Resolve<IFaceDetectionService>();
        // An import job's image waits in the detection queue while a file scan detects one image (FileScanJob).
        using (l.App.Scopes.Create())
            await detection.EnqueueImageForDetection(await l.App.Resolve<INordetiaImageService>().GetNordetiaImageFiles(l.Bob.NordetiaImageId.Value), "import");
        var result = await detection.DetectFacesInImage(l.Ann1.NordetiaImageId.Value);
        Assert.Equal(l.Ann1.NordetiaImageId, result.NordetiaImage.Id);
        // The queued job's result is left for the import job.
        var queued = await detection.GetCompletedJobs();
        for (var i = 0; i < 100 && queued.Length == 0; i++, queued = await detection.GetCompletedJobs())
            await Task.Delay(200);
        Assert.Equal("import", Assert.Single(queued).State);
    }

    [Fact]
    public async Task Upgrading_face_templates_and_regenerating_clusters_redo_the_faces_and_leave_the_catalogue_in_place()
    {
        using var l = await FaceLibrary.Create();
        // Both restart the SDK processes (FaceLocateSdkManager): started from the stand-in's build, as in
        // SettingsJobTests.Reset_all_data_deletes_the_catalogue_files.
        var sdk = l.App.Resolve<IPlatformServices>().SdkFolder;
        if (!Directory.Exists(sdk))
            Directory.CreateSymbolicLink(sdk, StandInServer.OutputFolder("FaceSdkServer"));
        await l.App.Resolve<IApplicationManagerService>().StartupSdkProcesses();
        void CatalogueKept()
        {
            Assert.True(File.Exists(Path.Combine(l.App.DataFolder, DbContextFactory.NORDETIA_DB_NAME)));
            Assert.True(File.Exists(Path.Combine(l.App.DataFolder, DbContextFactory.NORDETIA_THUMBS_DB_NAME)));
            Assert.Equal(3, l.Faces().Count);
        }

        // The settings screen's upgrade command: marks the key Scheduled and schedules UpgradeFaceTemplatesJob, which
        // locks the app, clears every face's recognition id and rescans the library, so each face gets a new one.
        var locked = false;
        using var lockSeen = l.App.Resolve<IMvxMessenger>().SubscribeOnMainThread<ApplicationLockUIMessage>(m => locked = m.ShouldLockUi, MvxReference.Strong);
        var scans = l.App.ScansCompleted.Count;
        var before = l.Faces().Select(f => f.ExternalId).ToList();
        const string key = ApplicationUpgradeService.UPGRADE_FACE_TEMPLATES_SDK_V24_MAY2023;
        await l.App.Resolve<IApplicationUpgradeService>().CheckUpgradeFaceTemplates(key);
        Assert.True(await CoreContainer.WaitUntil(() => l.Faces().All(f => f.ExternalId != null && !before.Contains(f.ExternalId))));
        CatalogueKept();
        // The job then re-adds the faces to recognition and waits for the change processor to go idle. The stand-in
        // reports them at once, before the job listens, so the job waits. A screen that opens then pauses the
        // background jobs: the job stops waiting and unlocks the app, the upgrade is not marked done, and the job
        // runs again on resume.
        string Upgrade() => l.App.Read(db => db.UpgradeSettings.Find(key)).Value;
        Assert.True(await CoreContainer.WaitUntil(() => l.App.ScansCompleted.Count > scans));
        Assert.True(locked);
        var jobs = l.App.Resolve<IBackgroundJobManagerService>();
        jobs.Pause(true);
        Assert.True(await CoreContainer.WaitUntil(() => !locked, 10), "the paused upgrade job still holds the app locked");
        Assert.Equal("Scheduled", Upgrade());
        jobs.Pause(false);
        // Re-adding the faces once the rerun job listens ends its wait.
        for (var until = DateTime.UtcNow.AddSeconds(30); Upgrade() != "Completed" && DateTime.UtcNow < until; await Task.Delay(1000))
            await l.App.Resolve<IFaceRecognitionService>().AddFaces(l.Faces().Select(f => f.ExternalId).ToArray());
        Assert.Equal("Completed", Upgrade());
        await l.App.RunJobs();

        // What RegenerateClustersAndSuggestionsJob (the settings screen's regenerate command) runs after the template fix.
        await l.App.Resolve<RegenerateClustersAndSuggestionsProcess>().Execute(l.App.Resolve<ITaskReportingService>().GetTaskId(), CancellationToken.None);
        CatalogueKept();
    }

    [Fact]
    public void Overlapping_detections_keep_a_face_whose_only_overlap_was_already_dropped()
    {
        // 100 px boxes 40 px apart: each overlaps its neighbour by 60 %, the outer two each other by 20 %.
        FaceDetectionResult Detected(int cx, float quality) =>
            new FaceDetectionResult { FaceId = "f" + cx, Quality = quality, Box = new Box { Cx = cx, Cy = 50, Width = 100, Height = 100 } };
        var faces = new[] { Detected(50, 0.9f), Detected(90, 0.8f), Detected(130, 0.7f) };

        var result = new FaceReconciliationService().ReconcileApiFaces(new NordetiaImage(), faces);
        Assert.Equal(new[] { faces[0], faces[2] }, result.DesiredApiFaces);
        Assert.Equal(new[] { faces[1] }, result.ExcludedApiFaces);
    }

    [Fact]
    public void A_metadata_face_on_a_photo_turned_right_by_exif_is_matched_to_the_detection_on_the_stored_pixels()
    {
        // Stored 1000x600, EXIF 6 (shown turned 90° clockwise). The face is detected on the stored pixels around (200, 150);
        // the metadata region says the same face as fractions of the shown photo (0.75, 0.2), sized by the stored image.
        var detected = new FaceDetectionResult { FaceId = "f", Quality = 0.9f, Box = new Box { Cx = 200, Cy = 150, Width = 100, Height = 100 } };
        var region = new MetadataFaceRegion { X = 750, Y = 120, Width = 167, Height = 60, PersonName = "Ann" };

        var result = new FaceReconciliationService().ReconcileMetadataFaces(new NordetiaImage { Width = 1000, Height = 600, ExifOrientation = 6 }, new[] { region }, new[] { detected });
        Assert.Same(detected, Assert.Single(result.AllResults).ApiFace);
    }
}
