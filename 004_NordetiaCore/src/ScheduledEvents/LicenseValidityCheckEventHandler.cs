/*
 * Reminds holders of evaluation licenses as expiry approaches, and once after it passes,
 * remembering which reminders have already been shown. LicenseValidityReminderState is a set of
 * flags. HandleEvent reads them from the event's EventData JSON, updates them and writes them
 * back, so each reminder appears at most once per stored state. HandleEvent picks the reminder
 * from the evaluation kind (standard or extended) and the days until expiry. Each reminder is
 * shown as a dialog when the main window is active, or otherwise as a notification whose callback
 * opens the license dialog or an external plans page. Runs without a valid license and evaluation
 * runs come back at 11:00 the next day; runs for other license types, or for licenses without an
 * expiry date, deactivate the event.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace Nordetia.Core.ScheduledEvents
{
    /// <summary>
    /// Ability to track which reminders have been shown. "State" for a scheduled event,
    /// will persist through serialization using the event's 'EventData' property
    /// </summary>
    public class LicenseValidityReminderState
    {
        /// <summary>
        /// Set on the first run that finds a standard evaluation with 6 to 10 days left.
        /// </summary>
        public bool TenDayReminderShown { get; set; }
        /// <summary>
        /// Set on the first run that finds a standard evaluation with 0 to 5 days left.
        /// </summary>
        public bool FiveDayReminderShown { get; set; }
        /// <summary>
        /// Set on the first run that finds an extended evaluation with 0 to 10 days left.
        /// </summary>
        public bool TenDayExtendedReminderShown { get; set; }
        /// <summary>
        /// Set on the first run after a standard evaluation has expired. The code only checks that
        /// days until expiry are negative, not how many days have passed.
        /// </summary>
        public bool TwentyDayExpiredReminderShown { get; set; }
        /// <summary>
        /// Works like TwentyDayExpiredReminderShown, but for an extended evaluation that has
        /// expired.
        /// </summary>
        public bool FortyDayExpiredReminderShown { get; set; }
    }

    class LicenseValidityCheckEventHandler: ScheduledEventHandlerBase
    {
        /// <summary>
        /// These three services are resolved once in the constructor. The IoC container must
        /// therefore already hold them when the factory creates this handler.
        /// </summary>
        private readonly IDialogService dialogService;
        private readonly IPlatformServices platformServices;
        private readonly IUserNotificationService userNotificationService;

        public LicenseValidityCheckEventHandler() : base("LicenseValidityCheckEventHandler")
        {
            dialogService = MvvmCross.Mvx.IoCProvider.Resolve<IDialogService>();
            platformServices = MvvmCross.Mvx.IoCProvider.Resolve<IPlatformServices>();
            userNotificationService = MvvmCross.Mvx.IoCProvider.Resolve<IUserNotificationService>();
        }

        public override ScheduledEventType[] HandlesEventTypes =>
            new ScheduledEventType[] {ScheduledEventType.LicenseValidityCheck};

        /// <summary>
        /// Notification callback for standard evaluations. It brings the main window forward first
        /// so the license dialog opens over it.
        /// </summary>
        private async Task ShowLicenseDialog()
        {
            platformServices.ActivateMainWindow();
            await dialogService.ShowLicenseDialog();
        }

        /// <summary>
        /// Notification callback for extended and expired evaluations. It hands the plans page to
        /// the platform's external URL launcher and completes at once.
        /// </summary>
        private Task ShowPlansPage()
        {
            platformServices.LaunchExternalUrl("https://www.photo-tagging.example/plans");
            return Task.CompletedTask;
        }
        /// <summary>
        /// As far as handling an event, a license valid check is pretty straight forward. We need to check what
        /// kind of license the user currently possesses, and prompt the user to upgrade if '10 days or less' until the 
        /// eval license runs out, completely.. 
        /// 
        /// Also note, we determine that a valid license is present differently than the thing is actually valid. 
        /// 
        /// Note: We should only present the user with notifications for a 10 day(for extended 45 day period), and 5 day license window..
        /// </summary>
        /// <param name="scheduledEvent"></param>
        /// <returns></returns>
        protected override Task<ScheduledEventExecutionResult> HandleEvent(ScheduledEvent scheduledEvent)
        {
            var licenseManager = MvvmCross.Mvx.IoCProvider.Resolve<ILicenseManagerService>();
            var result = new ScheduledEventExecutionResult();

            // Without a valid license nothing is shown and the event stays active, with EventData
            // left null. The next run is at 11:00 the next day: a run at 22:30 comes back 12.5
            // hours later, and one at 00:10 about 35 hours later.
            if (!licenseManager.IsValidLicenseAvailable())
            {
                //Valid license is not around..
                result.NextTriggeredOn = DateTime.Today.AddDays(1).AddHours(11);

                return Task.FromResult(result);
            }

            // A fresh state has every flag false. It is kept when EventData is empty or cannot be
            // parsed, so unreadable data lets reminders show again.
            var reminderState = new LicenseValidityReminderState();

            //We don't use all the fields, but we may very well in the future..
            if (!string.IsNullOrEmpty(scheduledEvent.EventData))
            {
                try
                {
                    reminderState = JsonConvert.DeserializeObject<LicenseValidityReminderState>(scheduledEvent.EventData);
                }
                catch (Exception)
                {
                    //Just eat it..
                }
            }

            //We will default to de-activating this scheduled event, if we handle the event. There is no undo..
            result.ShouldDeactivate = true;

            // ShouldDeactivate is already true and no next trigger is set, so returning here
            // switches the event off.
            if (!licenseManager.GetLicenseExpiryDate().HasValue)
            {
                //This license has no expiry date, just exit
                logger.Debug("License has no expiry date!?. Exiting..");

                return Task.FromResult(result);
            }

            // The sign decides the branch below: zero or more means the evaluation is still
            // running, and a negative value means it has expired.
            int daysUntilExpiry = licenseManager.GetDaysUntilExpiry();

            // Licenses of any other type skip this whole block. They return with ShouldDeactivate
            // true, no next trigger and no EventData, so the event is switched off after its first
            // run with such a license.
            if (licenseManager.GetLicenseType() == LicenseType.Evaluation)
            {
                if (daysUntilExpiry >= 0)
                {
                    if (!licenseManager.IsExtendedEvaluationLicense())
                    {
                        // Standard evaluations have two windows: 6 to 10 days gives the ten-day
                        // reminder, 0 to 5 gives the five-day one, and more than 10 gives nothing.
                        // For example, runs with 8, 7 and 5 days left show the ten-day reminder at
                        // 8, nothing at 7 because its flag is already set, and the five-day
                        // reminder at 5.
                        if ((daysUntilExpiry <= 10) && (daysUntilExpiry > 5))
                        {
                            logger.Debug("Anonymous Eval: In 10-6 days before expiry window..");

                            if (!reminderState.TenDayReminderShown)
                            {
                                // The flag is set before anything is shown. If showing throws, the
                                // failure result carries no EventData, so this change is not
                                // written back.
                                reminderState.TenDayReminderShown = true;

                                // With the main window active the reminder is an in-app dialog
                                // linking to the license dialog. Otherwise it is a notification
                                // whose click opens the license dialog through ShowLicenseDialog.
                                if (platformServices.IsMainApplicationWindowActivated())
                                {
                                    var reminderDialogParameters = new LicenseExpiryReminderViewModelParameters
                                    {
                                        BodyText = string.Format(Strings.LicenseReminder_Eval_10DayExpiryNotice_Body, daysUntilExpiry),
                                        LicenseDialogLinkText = Strings.LicenseReminder_UpgradeLinkTitle,
                                        LinkDestinaton = LicenseExpiryReminderLinkDestinaton.LicenseDialog
                                    };

                                    dialogService.ShowLicenseExpiryReminderDialog(reminderDialogParameters);
                                }
                                else
                                {
                                    userNotificationService.ShowNotification(Strings.LicenseReminder_Eval_Title, string.Format(Strings.LicenseReminder_Eval_10DayExpiryNotice_Body, daysUntilExpiry), ShowLicenseDialog);
                                }
                            }
                        }
                        else if (daysUntilExpiry <= 5)
                        {
                            logger.Debug("Anonymous Eval: In 5-0 days before expiry window..");

                            if (!reminderState.FiveDayReminderShown)
                            {
                                reminderState.FiveDayReminderShown = true;

                                if (platformServices.IsMainApplicationWindowActivated())
                                {
                                    var reminderDialogParameters = new LicenseExpiryReminderViewModelParameters
                                    {
                                        BodyText = string.Format(Strings.LicenseReminder_Eval_5DayExpiryNotice_Body, daysUntilExpiry),
                                        LicenseDialogLinkText = Strings.LicenseReminder_UpgradeLinkTitle,
                                        LinkDestinaton = LicenseExpiryReminderLinkDestinaton.LicenseDialog
                                    };

                                    dialogService.ShowLicenseExpiryReminderDialog(reminderDialogParameters);
                                }
                                else
                                {
                                    // This notification uses a separate _Notification body string,
                                    // unlike the dialog above it. The ten-day standard reminder
                                    // uses the same body for both the dialog and the notification.
                                    userNotificationService.ShowNotification(Strings.LicenseReminder_Eval_Title, string.Format(Strings.LicenseReminder_Eval_5DayExpiryNotice_Body_Notification, daysUntilExpiry), ShowLicenseDialog);
                                }
                            }
                        }
                    }
                    else
                    {
                        //Extended evaluation
                        if (daysUntilExpiry <= 10)
                        {
                            // Extended evaluations have a single window covering 0 to 10 days. Its
                            // reminder points to the external plans page rather than the license
                            // dialog.
                            logger.Debug("Extended Eval: In 10-0 days before expiry window..");

                            if (!reminderState.TenDayExtendedReminderShown)
                            {

                                reminderState.TenDayExtendedReminderShown = true;

                                if (platformServices.IsMainApplicationWindowActivated())
                                {
                                    var reminderDialogParameters = new LicenseExpiryReminderViewModelParameters
                                    {
                                        BodyText = string.Format(Strings.LicenseReminder_ExtEval_10DayExpiryNotice_Body, daysUntilExpiry),
                                        LicenseDialogLinkText = Strings.LicenseReminder_LinkText1,
                                        LinkDestinaton = LicenseExpiryReminderLinkDestinaton.TagThatPhotoWebsite
                                    };

                                    dialogService.ShowLicenseExpiryReminderDialog(reminderDialogParameters);
                                }
                                else
                                {
                                    userNotificationService.ShowNotification(Strings.LicenseReminder_Eval_Title, string.Format(Strings.LicenseReminder_ExtEval_10DayExpiryNotice_Body_Notification, daysUntilExpiry), ShowPlansPage);
                                }
                            }
                        }
                    }
                }
                else
                {
                    //License has expired
                    logger.Debug("Eval license expired");

                    // Becomes true only when the expiry reminder for this kind of evaluation has
                    // not been shown before, so the expired notice appears at most once per stored
                    // state.
                    bool notifyUserOfExpiry = false;

                    if (!licenseManager.IsExtendedEvaluationLicense())
                    {
                        //Standard Eval
                        if (!reminderState.TwentyDayExpiredReminderShown)
                        {

                            reminderState.TwentyDayExpiredReminderShown = true;
                            notifyUserOfExpiry = true;
                        }
                    }
                    else
                    {
                        //Extended Eval
                        if (!reminderState.FortyDayExpiredReminderShown)
                        {

                            reminderState.FortyDayExpiredReminderShown = true;
                            notifyUserOfExpiry = true;
                        }
                    }

                    if (notifyUserOfExpiry)
                    {
                        // The dialog shows LicenseReminder_Eval_Expired, while the notification
                        // branch uses the _Notification variant with its own title.
                        var reminderDialogParameters = new LicenseExpiryReminderViewModelParameters
                        {
                            BodyText = Strings.LicenseReminder_Eval_Expired,
                            LicenseDialogLinkText = Strings.LicenseReminder_LinkText1,
                            LinkDestinaton = LicenseExpiryReminderLinkDestinaton.TagThatPhotoWebsite
                        };

                        if (platformServices.IsMainApplicationWindowActivated())
                        {
                            dialogService.ShowLicenseExpiryReminderDialog(reminderDialogParameters);
                        }
                        else
                        {
                            userNotificationService.ShowNotification(Strings.LicenseReminder_Expired_Title, Strings.LicenseReminder_Eval_Expired_Notification, ShowPlansPage);
                        }
                    }
                }

                // This line is reached for every evaluation license, expired or not, so the result
                // asks for a daily run at 11:00 even after every reminder has been shown.
                result.NextTriggeredOn = DateTime.Today.AddDays(1).AddHours(11);

                //Next triggered on has been set, make sure we keep the event active
                result.ShouldDeactivate = false;
                // The state is saved on every evaluation run, including runs that changed no flag.
                result.EventData = JsonConvert.SerializeObject(reminderState);

            }

            return Task.FromResult(result);
        }

        protected override ScheduledEventExecutionResult OnEventFailure(ScheduledEvent scheduledEvent)
        {
            // Retry ten minutes after an exception. This result has no EventData, so the stored
            // reminder state is not updated from it.
            return new ScheduledEventExecutionResult { NextTriggeredOn = DateTime.Now.AddMinutes(10) };
        }
    }
}
