// Job 12: licensing through the app's own licence manager (LicenseManager2: its licence store verifies no file without
// the publisher's key, so it reports LicenseType.None, no valid licence and no expiry date) and activation service.
// Requests go to the licence server stand-in, which refuses everything.
using System.ComponentModel;
using System.Resources;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Nordetia.Windows.Tray.Services;
using Xunit;

namespace Nordetia.Tests.Core;

[Collection(CoreContainer.Collection)]
public class LicensingJobTests
{
    static readonly ResourceManager Strings = new ResourceManager("Nordetia.Core.Resources.Strings", typeof(LicensingUtils).Assembly);

    [Fact]
    public async Task Activation_and_licence_requests_are_refused_and_nothing_unverified_is_loaded()
    {
        using var server = StandInServer.Start("VendorApiServer");
        using var c = new CoreContainer();
        var licence = c.Resolve<ILicenseManagerService>();
        c.Ioc.RegisterSingleton<ILicenseActivationApi>(new RedirectedLicenseActivationApi(server.Url, licence, c.Resolve<IHardwareIdentificationService>()));

        // SubscriptionActivationService.ActivateSubscription stores an activation only when an id comes back.
        var activation = c.Resolve<ISubscriptionActivationService>();
        Assert.Null(await activation.ActivateSubscription());
        Assert.False(activation.SubscriptionIsActivated());

        // UserInfoViewModel.RequestAnonymousLicense and RegistrationCodeViewModel: no licence is issued.
        var onboarding = new RedirectedOnboardingApi(server.Url, c.Resolve<IAppExecutionParametersService>());
        var evaluation = await onboarding.GetAnonymousEvaluationLicense();
        Assert.False(evaluation.LicenseIssuedSuccessfully());
        Assert.Equal(Strings.GetString("OnboardingApi_Eval_Failure"), onboarding.GetFailureMessageText(evaluation));
        var file = await onboarding.GetLicenseFile("someone@mail.example", "ABCD-1234");
        Assert.False(file.RequestIsValid || file.CodeIsValid || file.ActiveLicense);

        // Licence content that does not verify is refused: the stored licence is reloaded, nothing replaced.
        var content = "{\"properties\":{},\"signature\":\"AAAA\"}"u8.ToArray();
        Assert.False(await c.Resolve<LicensingUtils>().LoadAndVerifyLicense(content, LicenseType.Evaluation, false));
        Assert.Equal(Strings.GetString("ChooseLicense_InvalidLicense"), Assert.Single(c.Dialogs.Shown));
        Assert.False(licence.IsValidLicenseAvailable());
        Assert.False(File.Exists(licence.GetLicenseFilePath()));

        // App.Main's licence check (LicenseValidator) loads the stored licence file first, and still refuses it unverified.
        File.WriteAllText(licence.GetLicenseFilePath(), "{\"properties\":{\"stored\":\"at start\"},\"signature\":\"AAAA\"}");
        var validator = (LicenseProvider)Activator.CreateInstance(typeof(PlatformServices).Assembly.GetType("xIrKBM7pxDVuoxMCC3B.LicenseValidator", true), true);
        Assert.Null(validator.GetLicense(LicenseManager.CurrentContext, typeof(object), null, false));
        var store = typeof(PlatformServices).Assembly.GetType("LicenseFileStore.LicenseFileStore", true);
        Assert.Equal("at start", ((Dictionary<string, object>)store.GetMethod("GetLicenseProperties").Invoke(null, null))["stored"]);
    }

    [Fact]
    public async Task Without_a_licence_file_maintenance_jobs_are_not_started()
    {
        using var c = new CoreContainer();
        var folder = Directory.CreateDirectory(Path.Combine(c.Root, "takeout")).FullName;
        var libraries = c.Resolve<ILibraryService>();
        await libraries.Initialize();
        var library = await libraries.AddLibrary(folder);
        var scheduler = c.Resolve<IJobScheduler>();
        await scheduler.CreateGoogleTakeoutImportJob(library);
        await scheduler.CreateJalroliaImportJob(library);
        Assert.True(scheduler.CheckScheduleLibraryJob(library, DateTime.Now.AddMinutes(-1)));
        await scheduler.CreateSystemMaintenanceJob();

        scheduler.ScheduleJobs();

        var queue = c.Resolve<IJobQueue>();
        var queued = new List<IJob>();
        for (IJob next; (next = queue.Dequeue(JobPriority.Normal)) != null;) queued.Add(next);
        Assert.Equal(new[] { "SystemMaintenanceJob" }, queued.Select(j => j.GetType().Name));
    }

    [Fact]
    public async Task Evaluation_expiry_reminders_fall_due_as_the_days_left_run_out_each_shown_once()
    {
        using var c = new CoreContainer(LicenseType.Evaluation);
        var events = c.Resolve<IScheduledEventsService>();
        await events.SetupFirstRunEvents();
        var check = c.Read(db => db.ScheduledEvents.Single(e => e.EventType == ScheduledEventType.LicenseValidityCheck));
        // First check five minutes after the first run.
        Assert.InRange(check.TriggerOnDate.Value, DateTime.Now.AddMinutes(4), DateTime.Now.AddMinutes(6));
        var job = await c.Resolve<IJobScheduler>().CreateScheduledEventsJob();

        async Task<ScheduledEvent> CheckWithDaysLeft(int days)
        {
            c.Licence.Expiry = DateTime.Today.AddDays(days);
            var current = c.Read(db => db.ScheduledEvents.Find(check.Id));
            await events.UpdateScheduledEventResult(check.Id, DateTime.Now, true, DateTime.Now.AddMinutes(-1), current.EventData);
            await ScheduledEventsJobTests.RunDue(c, job);
            var after = c.Read(db => db.ScheduledEvents.Find(check.Id));
            Assert.True(after.Active);
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(11), after.TriggerOnDate); // each check: tomorrow at 11:00
            return after;
        }

        await CheckWithDaysLeft(20);
        Assert.Empty(c.Notifications.Shown);
        Assert.Contains("\"TenDayReminderShown\":true", (await CheckWithDaysLeft(9)).EventData);
        Assert.Single(c.Notifications.Shown);
        await CheckWithDaysLeft(7);
        Assert.Single(c.Notifications.Shown);
        await CheckWithDaysLeft(5);
        Assert.Equal(2, c.Notifications.Shown.Count);
        Assert.Contains("\"TwentyDayExpiredReminderShown\":true", (await CheckWithDaysLeft(-1)).EventData);
        await CheckWithDaysLeft(-2);
        Assert.Equal(3, c.Notifications.Shown.Count);

        // A licence that is not an evaluation needs no reminders: the check switches itself off.
        (c.Licence.Type, c.Licence.Expiry) = (LicenseType.Full, DateTime.Today.AddDays(3));
        await events.UpdateScheduledEventResult(check.Id, DateTime.Now, true, DateTime.Now.AddMinutes(-1));
        await ScheduledEventsJobTests.RunDue(c, job);
        Assert.False(c.Read(db => db.ScheduledEvents.Find(check.Id)).Active);
    }
}
