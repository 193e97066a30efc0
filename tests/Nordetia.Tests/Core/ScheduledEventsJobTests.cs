// Job 13: scheduled events and jobs as ApplicationManagerService sets them up: the first-run events
// (IScheduledEventsService.SetupFirstRunEvents), the scheduled-events job and the update-check job (IJobScheduler),
// picked up by JobScheduler.ScheduleJobs and run as the background job manager runs what it dequeues.
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Xunit;

namespace Nordetia.Tests.Core;

[Collection(CoreContainer.Collection)]
public class ScheduledEventsJobTests
{
    /// <summary>Makes the job due, lets the scheduler queue it and runs what it queued for that job.</summary>
    internal static async Task RunDue(CoreContainer c, ScheduledJob job)
    {
        using (var scope = c.Scopes.Create())
        {
            scope.DbContexts.Get<NordetiaDataContext>().ScheduledJobs.Find(job.Id).NextScheduledExecuteTime = DateTime.Now.AddMinutes(-1);
            scope.SaveChanges();
        }
        c.Resolve<IJobScheduler>().ScheduleJobs();
        var queue = c.Resolve<IJobQueue>();
        var queued = new List<IJob>();
        for (IJob next; (next = queue.Dequeue(JobPriority.Normal)) != null;) queued.Add(next);
        var ours = Assert.Single(queued, j => j is IRecurringJob r && r.ScheduledJobId == job.Id);
        await ours.Execute(CancellationToken.None);
    }

    static async Task<List<ScheduledEvent>> MakeFirstRunEventsDue(CoreContainer c)
    {
        var events = c.Resolve<IScheduledEventsService>();
        await events.SetupFirstRunEvents();
        var all = c.Read(db => db.ScheduledEvents.ToList());
        foreach (var e in all)
            await events.UpdateScheduledEventResult(e.Id, e.CreatedOn, true, DateTime.Now.AddMinutes(-1));
        return all;
    }

    static ScheduledEvent Event(CoreContainer c, ScheduledEventType type) => c.Read(db => db.ScheduledEvents.Single(e => e.EventType == type));

    static void Near(DateTime expected, DateTime? actual) =>
        Assert.InRange(actual.Value, expected.AddMinutes(-1), expected.AddMinutes(1));

    [Fact]
    public async Task Due_first_run_events_reach_their_handlers_and_are_rescheduled_as_each_computes()
    {
        using var c = new CoreContainer(); // LicenseManager2 with no licence file: not valid, type None, no expiry
        c.Resolve<ISystemSettingsService>().SetLastSystemBackupParameters(c.Root, DateTime.Now.AddDays(-40));
        c.Resolve<ISystemSettingsService>().SetCloudCatalogBackupEnabled(false);
        Assert.Equal(4, (await MakeFirstRunEventsDue(c)).Count);

        var job = await c.Resolve<IJobScheduler>().CreateScheduledEventsJob();
        await RunDue(c, job);

        // No licence: the activation reminder is shown and comes back in 8 hours; the licence validity check looks
        // again tomorrow at 11:00. An old backup: the reminder is shown and comes back in 12 hours.
        Assert.Equal(2, c.Notifications.Shown.Count);
        Near(DateTime.Now.AddHours(8), Event(c, ScheduledEventType.ActivationReminder).TriggerOnDate);
        Assert.Equal(DateTime.Today.AddDays(1).AddHours(11), Event(c, ScheduledEventType.LicenseValidityCheck).TriggerOnDate);
        Near(DateTime.Now.AddHours(12), Event(c, ScheduledEventType.SystemBackupReminder).TriggerOnDate);
        Near(DateTime.Now.AddHours(12), Event(c, ScheduledEventType.CloudCatalogBackup).TriggerOnDate);
        Assert.All(c.Read(db => db.ScheduledEvents.ToList()), e => Assert.True(e.Active));
        Near(DateTime.Now.AddMinutes(5), c.Read(db => db.ScheduledJobs.Find(job.Id)).NextScheduledExecuteTime);
    }

    [Fact]
    public async Task Backup_reminder_waits_for_a_recent_backup_and_retries_after_a_failure()
    {
        using var c = new CoreContainer(LicenseType.Full);
        var system = c.Resolve<ISystemSettingsService>();
        var lastBackup = DateTime.Today.AddDays(-3).AddHours(9);
        system.SetLastSystemBackupParameters(c.Root, lastBackup);
        await MakeFirstRunEventsDue(c);
        var job = await c.Resolve<IJobScheduler>().CreateScheduledEventsJob();

        await RunDue(c, job);
        Assert.Empty(c.Notifications.Shown); // recent backup; a valid licence needs no activation reminder
        Assert.Equal(lastBackup.AddDays(31), Event(c, ScheduledEventType.SystemBackupReminder).TriggerOnDate);

        // A stored backup time the handler cannot read makes it fail: it tries again in 10 minutes.
        new TestPlatformRegistryService().WriteString(RegistryLocation.CurrentUser, "LastBackupDateTime", "yyyyMMdd:HHmm");
        var reminder = Event(c, ScheduledEventType.SystemBackupReminder);
        await c.Resolve<IScheduledEventsService>().UpdateScheduledEventResult(reminder.Id, DateTime.Now, true, DateTime.Now.AddMinutes(-1));
        try
        {
            await RunDue(c, job);
        }
        finally
        {
            system.SetLastSystemBackupParameters(c.Root, lastBackup); // the registry double is shared by all tests
        }
        Near(DateTime.Now.AddMinutes(10), Event(c, ScheduledEventType.SystemBackupReminder).TriggerOnDate);
    }

    [Fact]
    public async Task Update_check_offers_the_newer_build_the_update_server_publishes()
    {
        using var server = StandInServer.Start("VendorApiServer", "--latest", "3.1.1450");
        using var c = new CoreContainer(LicenseType.Full);
        c.Ioc.RegisterSingleton<IUpdateApi>(new RedirectedUpdateApi(server.Url));
        c.Licence.SubscriptionId = "sub-1";
        var job = await c.Resolve<IJobScheduler>().CreateUpdateCheckJob();
        Near(DateTime.Now.AddDays(1), job.NextScheduledExecuteTime);

        await RunDue(c, job);

        // Build 1450 is newer than the app's build (0: no build number on the entry assembly here): the user is asked,
        // answers Yes, and the installer URL opens.
        Assert.Single(c.Dialogs.Shown);
        Assert.True(await CoreContainer.WaitUntil(() => c.Opened.Length > 0));
        Assert.Equal(server.Url + "/downloads/setup-3.1.1450.exe", Assert.Single(c.Opened));
        Near(DateTime.Now.AddDays(1), c.Read(db => db.ScheduledJobs.Find(job.Id)).NextScheduledExecuteTime);
    }

    [Fact]
    public async Task Update_check_without_a_subscription_id_fails_and_is_retried_in_an_hour()
    {
        using var server = StandInServer.Start("VendorApiServer", "--latest", "3.1.1450");
        using var c = new CoreContainer();
        c.Ioc.RegisterSingleton<IUpdateApi>(new RedirectedUpdateApi(server.Url));
        // No licence, so no subscription id: UpdateApi refuses to sign the request.
        var job = await c.Resolve<IJobScheduler>().CreateUpdateCheckJob();

        await RunDue(c, job);

        Assert.Empty(c.Dialogs.Shown);
        Near(DateTime.Now.AddHours(1), c.Read(db => db.ScheduledJobs.Find(job.Id)).NextScheduledExecuteTime);
    }
}
