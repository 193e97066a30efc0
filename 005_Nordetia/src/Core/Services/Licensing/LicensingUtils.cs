/*
 * Checks a license payload before installing it and reports each outcome to the user through
 * dialogs. LoadAndVerifyLicense first loads the bytes into the license manager, then checks
 * validity and expiry. It calls ReplaceLicense only when both checks pass, and its boolean result
 * tells callers whether that happened.
 */
namespace Nordetia.Core.Services.Licensing
{
    using System;
    using System.Threading.Tasks;

    using App.Resources2;
    using Helpers;
    using Platform;
    using Nordetia.Core.Services.Entities;

    public class LicensingUtils : DataAwareServiceBase
    {
        /// <summary>
        /// Each warning threshold sits below its matching maximum: 90 of 100, and 8 of 10 for the
        /// free variant.
        /// </summary>
        public const ushort PCC_MAX_ALLOWED_ID_PEOPLE = 100;
        public const ushort PCC_WARNING_MSG_MAX_ID_PEOPLE = 90;
        public const ushort PCC_MAX_ALLOWED_ID_PEOPLE_FREE = 10;
        public const ushort PCC_WARNING_MSG_MAX_ID_PEOPLE_FREE = 8;
        readonly ILicenseManagerService _licenseManager;
        readonly IDialogService _dialogService;
        readonly IScheduledEventsService _scheduledEventsService;

        public async Task<bool> LoadAndVerifyLicense(byte[] content, LicenseType licenseType, bool isExtendedEval)
        {
            try
            {
                await Task.Run(() => _licenseManager.LoadLicense(content));

                if (!_licenseManager.IsValidLicenseAvailable())
                {
                    // ReplaceLicense is skipped here, and the parameterless LoadLicense overload
                    // runs before the alert.
                    _licenseManager.LoadLicense();
                    _dialogService.AlertDialog(StringResources.ChooseLicense_InvalidLicense);
                    return false;
                }

                if (_licenseManager.IsLicenseExpired())
                {
                    _licenseManager.LoadLicense();
                    _dialogService.AlertDialog(StringResources.ChooseLicense_LicenseExpired);
                    return false;
                }
                // Only content that passed both checks reaches ReplaceLicense, which runs on a
                // worker thread like the load.
                await Task.Run(() => _licenseManager.ReplaceLicense(content));

                string message = StringResources.ChooseLicense_FreeLicenseCreated;

                // Free keeps the default message, and Evaluation picks ExtendEvalLicenseSuccess or
                // AnonEvalLicenseSuccess from isExtendedEval. Any other type shows LicenseUpdated.
                if (licenseType != LicenseType.Free)
                {
                    message = StringResources.ChooseLicense_LicenseUpdated;
                    if (licenseType == LicenseType.Evaluation)
                    {
                        message = isExtendedEval
                               ? StringResources.ChooseLicense_ExtendEvalLicenseSuccess
                               : StringResources.ChooseLicense_AnonEvalLicenseSuccess;
                    }
                }
                _dialogService.AlertDialog(message);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from loading, checking or replacing end here; the user sees the
                // exception text and the method returns false.
                _dialogService.AlertDialog("Wrong License", ex.Message);
            }

            return false;
        }
    }
}
