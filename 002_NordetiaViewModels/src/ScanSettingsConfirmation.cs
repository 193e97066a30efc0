using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Enums;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    // create class helper to generate dialog messge with specific content and return the results of the dialog(OK or Cancel)
    internal static class ScanSettingsConfirmation
    {
        /// <summary>
        /// Shows the current default scan settings in one confirmation dialog and returns true only
        /// when the result is DialogResult.OK.
        /// </summary>
        public static bool Confirm(IDialogService dialogService, ISettingsService settingsService)
        {
            var settings = settingsService.GetSettings();

            // Only mode 1 reads as scanning existing faces; any other value is described as adding
            // all.
            var scanMode = settings.DefaultFaceScanMode == (int)FaceScanMode.ExistingFacesOnly ? Strings.ScanSettingsConfirm_FacesExisting : Strings.ScanSettingsConfirm_FacesAddAll;
            // Formats the throttling factor against a fixed scale of 10 for the speed text.
            var speedDescription = string.Format(Strings.ScanSettingsConfirm_Speed, settings.CpuThrottlingFactor, SettingsViewModel.CpuMax);
            var minimumFaceSizeDescription = string.Format(Strings.Settings_MinFaceWidthPixelsFormat, settings.MinFaceWidthSetting);

            var message = string.Format(Strings.ScanSettingsConfirm_Message,
                scanMode,
                speedDescription,
                minimumFaceSizeDescription
            );
            var dialogResult = dialogService.ConfirmDialogOkCancel(message, Strings.ScanSettingsConfirm_Title);

            // Any result other than OK, such as closing the dialog, counts as a refusal.
            return (dialogResult == DialogResult.OK);
        }
    }
}
