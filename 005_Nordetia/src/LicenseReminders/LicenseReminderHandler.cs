/*
 * Runs the license validity check and shows evaluation-license expiry reminders, each at most
 * once. Reminder flags travel between runs in the event's EventData as a serialized
 * LicenseValidityReminderState: read at the start, updated as reminders appear, and written back
 * into the result. A reminder is shown as an in-app dialog when the main window is active, and
 * otherwise as a notification whose action opens the license dialog or the website. Runs without a
 * valid license, and evaluation licenses, are rescheduled for 11:00 the next day; any other valid
 * license ends the event.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ScheduledEventHandlers;
using EventScheduling;
using MvvmCross;
using Newtonsoft.Json;
using App.Resources2;
using Nordetia.Core.ScheduledEvents;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace LicenseReminders
{
    class LicenseReminderHandler : ScheduledEventHandlerBase
    {
        /// <summary>
        /// Shared by RunEventAsync and the two notification callbacks: the dialog service shows
        /// in-app reminders, and the platform services check or activate the window and launch the
        /// website.
        /// </summary>
        readonly IDialogService dialogService;
        readonly IPlatformServices platformServices;
        readonly IUserNotificationService userNotificationService;
        public override ScheduledEventType[] SupportedEventTypes()
        {
            return new ScheduledEventType[]
            {
                ScheduledEventType.LicenseValidityCheck
            };
        }

        /// <summary>
        /// Notification callback for evaluation reminders; it activates the main window first, then
        /// awaits the license dialog.
        /// </summary>
        private async Task ShowLicenseDialogAsync()
        {
            platformServices.ActivateMainWindow();
            await dialogService.ShowLicenseDialog();
        }

        /// <summary>
        /// Notification callback for extended-evaluation and expired reminders; it opens the
        /// website and completes at once.
        /// </summary>
        private Task OpenWebsite()
        {
            platformServices.LaunchExternalUrl(TagThatPhoto.Common.Constants.WebsiteUrl_WithAffiliateId);
            return Task.CompletedTask;
        }

        protected override Task<ScheduledEventResult> RunEventAsync(ScheduledEvent scheduledEvent)
        {
            var licenseManager = Mvx.IoCProvider.Resolve<ILicenseManagerService>();

            var result = new ScheduledEventResult();

            var noValidLicense = !licenseManager.IsValidLicenseAvailable();

            if (noValidLicense)
            {
                // Without a valid license no reminder is shown and the event stays incomplete; a
                // run at 15:00 on one day asks for 11:00 the next.
                result.SetRunAt(DateTime.Today.AddDays(1).AddHours(11));
            }
            else
            {
                // Starts with all flags false; an empty EventData, as on a first run, keeps this
                // default.
                LicenseValidityReminderState state = new LicenseValidityReminderState();

                if (!string.IsNullOrEmpty(scheduledEvent.EventData))
                {
                    try
                    {
                        // Any deserialization exception is swallowed, leaving the default state,
                        // so malformed data means reminders may be shown again.
                        state = JsonConvert.DeserializeObject<LicenseValidityReminderState>(scheduledEvent.EventData);
                    }
                    catch
                    {
                    }
                }

                // Marked completed up front so that the early return for a missing expiry date,
                // and any non-evaluation license, end the event without a re-run time or saved
                // state.
                result.SetCompleted(true);

                var expiryDate = licenseManager.GetLicenseExpiryDate();

                if (!expiryDate.HasValue)
                {
                    Logger.Debug(TagThatPhoto.Common.Strings.DebugTrace_LicenseExpiry_NoExpiryDateFound);
                    return Task.FromResult(result);
                }

                var daysUntilExpiry = licenseManager.GetDaysUntilExpiry();

                // Only evaluation licenses get reminders; other types fall through to return the
                // completed result.
                if (licenseManager.GetLicenseType() == LicenseType.Evaluation)
                {
                    if (daysUntilExpiry >= 0)
                    {
                        if (!licenseManager.IsExtendedEvaluationLicense())
                        {
                            // For a standard evaluation the windows do not overlap: 7 days left
                            // takes the ten-day branch, 3 days the five-day branch, and 12 days
                            // neither.
                            if (daysUntilExpiry <= 10 && daysUntilExpiry > 5)
                            {
                                Logger.Debug(TagThatPhoto.Common.Strings.DebugTrace_LicenseExpiry_Eval_Within10Days);
                                if (!state.TenDayReminderShown)
                                {
                                    // Setting the flag before showing means the reminder counts as
                                    // shown whether it appears as a dialog or a notification.
                                    state.TenDayReminderShown = true;
                                    // An active main window gets an in-app dialog linking to the
                                    // license dialog; otherwise a notification whose action opens
                                    // it.
                                    if (platformServices.IsMainApplicationWindowActivated())
                                    {
                                        var reminderParameters = new LicenseExpiryReminderViewModelParameters
                                        {
                                            BodyText = string.Format(StringResources.LicenseReminder_Eval_10DayExpiryNotice_Body, daysUntilExpiry),
                                            LicenseDialogLinkText = StringResources.LicenseReminder_UpgradeLinkTitle,
                                            LinkDestinaton = LicenseExpiryReminderLinkDestinaton.LicenseDialog
                                        };
                                        dialogService.ShowLicenseExpiryReminderDialog(reminderParameters);
                                    }
                                    else
                                        userNotificationService.ShowNotification(StringResources.LicenseReminder_Eval_Title,
                                        string.Format(StringResources.LicenseReminder_Eval_10DayExpiryNotice_Body, daysUntilExpiry),
                                        ShowLicenseDialogAsync);
                                }
                            }
                            else if (daysUntilExpiry <= 5)
                            {
                                // Covers 5 down to 0 days, since negative values go to the expired
                                // branch; unlike the ten-day case, the notification uses a
                                // separate body string from the dialog.
                                Logger.Debug(TagThatPhoto.Common.Strings.DebugTrace_LicenseExpiry_Eval_Within5Days);
                                if (!state.FiveDayReminderShown)
                                {
                                    state.FiveDayReminderShown = true;
                                    if (platformServices.IsMainApplicationWindowActivated())
                                    {
                                        var reminderParameters = new LicenseExpiryReminderViewModelParameters
                                        {
                                            BodyText = string.Format(StringResources.LicenseReminder_Eval_5DayExpiryNotice_Body, daysUntilExpiry),
                                            LicenseDialogLinkText = StringResources.LicenseReminder_UpgradeLinkTitle,
                                            LinkDestinaton = LicenseExpiryReminderLinkDestinaton.LicenseDialog
                                        };
                                        dialogService.ShowLicenseExpiryReminderDialog(reminderParameters);
                                    }
                                    else
                                    userNotificationService.ShowNotification(StringResources.LicenseReminder_Eval_Title,
                                        string.Format(StringResources.LicenseReminder_Eval_5DayExpiryNotice_Body_Notification, daysUntilExpiry),
                                        ShowLicenseDialogAsync);
                                }
                            }
                        }
                        else
                        {
                            // Extended evaluations have a single reminder from 10 days down to 0,
                            // linking to the website instead of the license dialog.
                            if (daysUntilExpiry <= 10)
                            {
                                Logger.Debug(TagThatPhoto.Common.Strings.DebugTrace_LicenseExpiry_EvalExt_Within10Days);
                                if (!state.TenDayExtendedReminderShown)
                                {
                                    state.TenDayExtendedReminderShown = true;
                                    if (platformServices.IsMainApplicationWindowActivated())
                                    {
                                        var reminderParameters = new LicenseExpiryReminderViewModelParameters
                                        {
                                            BodyText = string.Format(StringResources.LicenseReminder_ExtEval_10DayExpiryNotice_Body, daysUntilExpiry),
                                            LicenseDialogLinkText = StringResources.LicenseReminder_LinkText1,
                                            LinkDestinaton = LicenseExpiryReminderLinkDestinaton.TagThatPhotoWebsite
                                        };
                                        dialogService.ShowLicenseExpiryReminderDialog(reminderParameters);
                                    }
                                    else
                                    userNotificationService.ShowNotification(StringResources.LicenseReminder_Eval_Title,
                                        string.Format(StringResources.LicenseReminder_ExtEval_10DayExpiryNotice_Body_Notification, daysUntilExpiry),
                                        OpenWebsite);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Once expired, one reminder is shown on the first run after expiry
                        // regardless of how many days have passed; which flag guards it depends on
                        // whether the evaluation was extended.
                        Logger.Debug(TagThatPhoto.Common.Strings.DebugTrace_LicenseExpiry_Eval_HasExpired);
                        var showReminder = false;
                        if (!licenseManager.IsExtendedEvaluationLicense())
                        {
                            if (!state.TwentyDayExpiredReminderShown)
                            {
                                state.TwentyDayExpiredReminderShown = true;
                                showReminder = true;
                            }
                        }
                        else
                        {
                            if (!state.FortyDayExpiredReminderShown)
                            {
                                state.FortyDayExpiredReminderShown = true;
                                showReminder = true;
                            }
                        }
                        // Both expired cases share the same texts and website link; only the
                        // guarding flag differs.
                        if (showReminder)
                        {
                            if (platformServices.IsMainApplicationWindowActivated())
                            {
                                var reminderParameters = new LicenseExpiryReminderViewModelParameters
                                {
                                    BodyText = StringResources.LicenseReminder_Eval_Expired,
                                    LicenseDialogLinkText = StringResources.LicenseReminder_LinkText1,
                                    LinkDestinaton = LicenseExpiryReminderLinkDestinaton.TagThatPhotoWebsite
                                };
                                dialogService.ShowLicenseExpiryReminderDialog(reminderParameters);
                            }
                            else
                            userNotificationService.ShowNotification(StringResources.LicenseReminder_Expired_Title,
                                StringResources.LicenseReminder_Eval_Expired_Notification,
                                OpenWebsite);
                        }
                    }

                    // Every evaluation run, reminder or not, reschedules for 11:00 tomorrow,
                    // clears completion and saves the updated flags so the next run sees them.
                    result.SetRunAt(DateTime.Today.AddDays(1).AddHours(11));
                    result.SetCompleted(false);
                    result.EventData = JsonConvert.SerializeObject(state);
                }
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Retry results carry only a run time ten minutes from now, without completion or saved
        /// state, so the flags in EventData are not carried in this result.
        /// </summary>
        protected override ScheduledEventResult CreateRetryResult(ScheduledEvent scheduledEvent)
        {
            var retryResult = new ScheduledEventResult();
            retryResult.SetRunAt(DateTime.Now.AddMinutes(10));
            return retryResult;
        }
    }
}
