/*
 * Decides whether another identified person may be created under the license's people-count limit,
 * and loads a license from raw bytes while reporting the outcome in alert dialogs. The static
 * check either takes the counts directly or reads all four from a license manager.
 * LoadAndVerifyLicense loads the content, checks validity and then expiry on the manager, and
 * calls ReplaceLicense only when both checks pass. It picks the success message from the license
 * type and returns whether the license was accepted.
 */
using System;
using NLog;
using System.Threading.Tasks;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services.Licensing
{
    public class LicensingUtils : DataAwareServiceBase
    {
        private readonly ILicenseManagerService licenseManagerService;
        private readonly IDialogService dialogService;
        private readonly IScheduledEventsService scheduledEventsService;

        /// <summary>
        /// Limits in number of identified people; the Free pair applies when the license type is
        /// Free. The warning values sit just below the maximum, so the warning band in the license
        /// manager is 90 to 99, or 8 to 9 for Free.
        /// </summary>
        public const ushort PCC_MAX_ALLOWED_ID_PEOPLE           = 100;
        public const ushort PCC_WARNING_MSG_MAX_ID_PEOPLE       = 90;
        public const ushort PCC_MAX_ALLOWED_ID_PEOPLE_FREE      = 10;
        public const ushort PCC_WARNING_MSG_MAX_ID_PEOPLE_FREE  = 8;

        public static bool CanCreateIdentifiedPerson(Boolean hasPeopleCountConstraint, int amountOfIdPeople, uint peopleInCache, uint maxIdPeopleAllowed)
        {
            if (!hasPeopleCountConstraint) return true; // no need to check or the database got built with the SDK
            // Cached people count as already used, and the comparison is strict. With 95 stored
            // and 4 cached against 100, 99 < 100 allows one more; at 96 + 4 = 100 creation is
            // refused.
            return (amountOfIdPeople + peopleInCache) < maxIdPeopleAllowed;
        }

        public static bool CanCreateIdentifiedPerson(ILicenseManagerService licenseManagerService)
        {
            // Reads the inputs at call time, so the result follows whatever counts the manager
            // last refreshed.
            return CanCreateIdentifiedPerson(
                licenseManagerService.HasPeopleCountConstraint(),
                licenseManagerService.AmountOfIdPeople(),
                licenseManagerService.PeopleInCache,
                licenseManagerService.MaxIdPeopleAllowed);
        }

        public LicensingUtils(ILicenseManagerService licenseManagerService, IDialogService dialogService, IScheduledEventsService scheduledEventsService, Zejji.Entity.IDbContextScopeFactory dbContextScopeFactory)
            : base(dbContextScopeFactory, nameof(LicensingUtils))
        {
            this.licenseManagerService = licenseManagerService;
            this.dialogService = dialogService;
            this.scheduledEventsService = scheduledEventsService;
        }

        public async Task<bool> LoadAndVerifyLicense(byte[] content, LicenseType licenseType, bool isExtendedEval)
        {
            bool isValidLicense = false;
            try
            {
                // The load runs on a thread-pool task so the awaiting caller is not blocked, and
                // the validity and expiry checks below read the manager's state after this load.
                await Task.Run(() => licenseManagerService.LoadLicense(content));

                if (!licenseManagerService.IsValidLicenseAvailable())
                {
                    // On both failure branches the parameterless LoadLicense is called before the
                    // alert, and the rejected content is never passed to ReplaceLicense.
                    licenseManagerService.LoadLicense();
                    dialogService.AlertDialog(Strings.ChooseLicense_InvalidLicense);
                }
                else if (licenseManagerService.IsLicenseExpired())
                {
                    licenseManagerService.LoadLicense();
                    dialogService.AlertDialog(Strings.ChooseLicense_LicenseExpired);
                }
                else
                {
                    // Only content that passed both the validity and expiry checks reaches
                    // ReplaceLicense.
                    await Task.Run(() => licenseManagerService.ReplaceLicense(content));
                    // Free keeps this text. Evaluation gets the extended or anonymous evaluation
                    // text depending on isExtendedEval, and every other type gets the updated
                    // text.
                    var message = Strings.ChooseLicense_FreeLicenseCreated;

                    if (licenseType != LicenseType.Free)
                    {
                        message = Strings.ChooseLicense_LicenseUpdated;

                        if (licenseType == LicenseType.Evaluation)
                            message = isExtendedEval ? Strings.ChooseLicense_ExtendEvalLicenseSuccess : Strings.ChooseLicense_AnonEvalLicenseSuccess;
                    }

                    dialogService.AlertDialog(message);
                    isValidLicense = true;
                }
            }
            catch (Exception ex)
            {
                // An exception from loading, checking or replacing is shown to the user instead of
                // being rethrown, and the method then returns false.
                dialogService.AlertDialog($"Unexpected error occurred. Details: {ex.Message}");
            }
            return isValidLicense;
        }
    }
}
