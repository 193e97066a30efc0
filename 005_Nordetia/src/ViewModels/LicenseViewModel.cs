/*
 * Shows the current license state on a screen and offers actions on it. Initialize reads the type
 * text, licensee email, expiry date and expired flag from the license manager once and keeps them
 * in the read-only properties. The two Display flags query the manager again on every read
 * instead. Commands are built lazily and cached. Updating the license opens the registration
 * dialog and, on success, activates a subscription before closing this screen. Extending an
 * evaluation closes this screen and then opens the extension screen.
 */
using NLog;
using System;
using System.Collections.Generic;
using Nordetia.ViewModels.Resources;
using System.Threading.Tasks;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using MvvmCross.Commands;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Entities.Entities;

namespace Nordetia.ViewModels
{
    public class LicenseViewModel : NordetiaViewModel
    {
        /// <summary>
        /// Only used to record subscription activation failures, which are otherwise swallowed.
        /// </summary>
        Logger _logger = LogManager.GetCurrentClassLogger();
        ILicenseManagerService _licenseManagerService;
        IDialogService _dialogService;
        IPlatformServices _platformServices;
        ISubscriptionActivationService _subscriptionActivationService;
        IPeopleService _peopleService;

        IMvxCommand _closeCommand;
        IMvxCommand _updateLicenseFileCommand;
        IMvxCommand _viewLicenseAgreementCommand;
        IMvxCommand _purchaseLicenseCommand;
        IMvxCommand _extendEvalLicenseCommand;

        /// <summary>
        /// This and the three properties below are set only in Initialize, so they hold a snapshot
        /// and do not follow later license changes.
        /// </summary>
        public string LicenseTypeText { get; private set; }

        public string LicenseeEmail { get; private set; }

        public string LicenseExpiryDate { get; private set; }

        public bool LicenseIsExpired { get; private set; }

        /// <summary>
        /// True for every type except Full, so Lite, Free and unrecognised types also offer
        /// purchase.
        /// </summary>
        public bool DisplayPurchaseLicenseAction
        {
            get
            {
                return _licenseManagerService.GetLicenseType() != LicenseType.Full;
            }
        }

        /// <summary>
        /// All three must hold: an evaluation license, not already extended, and no more than 10
        /// days past expiry. For example, -10 days until expiry still shows the action, while -11
        /// hides it.
        /// </summary>
        public bool DisplayExtendEvalLicenseAction
        {
            get
            {
                return
                    _licenseManagerService.GetLicenseType() == LicenseType.Evaluation &&
                    !_licenseManagerService.IsExtendedEvaluationLicense() &&
                    _licenseManagerService.GetDaysUntilExpiry() >= -10
                    ;
            }
        }

        public IMvxCommand CloseCommand
        {
            get
            {
                // The command is created on the first read and the same instance is returned
                // afterwards; the other command properties follow this pattern.
                return _closeCommand = _closeCommand ??
                    new MvxCommand(() => NavigationService.Close(this));
            }
        }

        public IMvxCommand UpdateLicenseFileCommand
        {
            get
            {
                return _updateLicenseFileCommand = _updateLicenseFileCommand ??
                    new MvxCommand(async () => await UpdateLicenseFile());
            }
        }

        public IMvxCommand ViewLicenseAgreementCommand
        {
            get
            {
                return _viewLicenseAgreementCommand = _viewLicenseAgreementCommand ??
                    new MvxCommand(() => OpenLicenseAgreement());
            }
        }

        public IMvxCommand PurchaseLicenseCommand
        {
            get
            {
                return _purchaseLicenseCommand = _purchaseLicenseCommand ??
                    new MvxCommand(() => OpenPurchaseLicensePage());
            }
        }

        public IMvxCommand ExtendEvalLicenseCommand
        {
            get
            {
                return _extendEvalLicenseCommand = _extendEvalLicenseCommand ??
                    new MvxCommand(async () => await ExtendEvalLicenseCommandExec());
            }
        }

        public LicenseViewModel(
            ILicenseManagerService licenseManagerService,
            IDialogService dialogService,
            IPlatformServices platformServices,
            ISubscriptionActivationService subscriptionActivationService,
            IPeopleService peopleService
            )
        {
            _licenseManagerService = licenseManagerService;
            _dialogService = dialogService;
            _platformServices = platformServices;
            _subscriptionActivationService = subscriptionActivationService;
            _peopleService = peopleService; 
        }

        public override Task Initialize()
        {
            LicenseTypeText = GetLicenseTypeText();
            LicenseeEmail = _licenseManagerService.GetLicenseeEmail();
            // A missing expiry date becomes DateTime.MinValue through GetValueOrDefault, so a date
            // string is always produced, formatted in the current culture.
            LicenseExpiryDate = _licenseManagerService.GetLicenseExpiryDate().GetValueOrDefault().ToShortDateString();
            LicenseIsExpired = _licenseManagerService.IsLicenseExpired();

            return Task.CompletedTask;
        }

        private async Task UpdateLicenseFile()
        {
            // Passes true to the registration screen and awaits its bool result; activation and
            // closing happen only when that result is true.
            var regDialog = await NavigationService.Navigate<RegistrationViewModel, bool, bool>(true);
            var regCompleted = regDialog;

            if (regCompleted)
            {
                await ActivateSubscriptions();

                await NavigationService.Close(this);
            }
        }

        private void OpenLicenseAgreement()
        {
            _platformServices.LaunchExternalUrl(Links.LorvelorTaskTrackerEula);
        }

        private void OpenPurchaseLicensePage()
        {
            _platformServices.LaunchExternalUrl(Links.LorvelorTaskTrackerPricing);
        }

        private async Task ActivateSubscriptions()
        {
            // Activation is skipped when a subscription is already active. Any exception is logged
            // and not rethrown, so UpdateLicenseFile still closes this screen after a failed
            // activation.
            if (!_subscriptionActivationService.SubscriptionIsActivated())
            {
                try
                {
                    await _subscriptionActivationService.ActivateSubscription();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error activiting subscription license");
                }
            }
        }

        private async Task ExtendEvalLicenseCommandExec()
        {
            // This screen is closed before the extension screen opens, so the two are not shown
            // together.
            await NavigationService.Close(this);

            await NavigationService.Navigate<ExtendEvalLicenseViewModel>();
        }

        private string GetLicenseTypeText()
        {
            var licenseType = _licenseManagerService.GetLicenseType();

            switch (licenseType)
            {
                case LicenseType.Evaluation:
                    // Evaluation licenses get one of two texts, depending on whether they have
                    // been extended.
                    if (_licenseManagerService.IsExtendedEvaluationLicense())
                        return Strings.LicenseType_ExtendedEval;
                    else
                        return Strings.LicenceType_Eval;

                case LicenseType.Full:
                    return Strings.LicenseType_Full;

                case LicenseType.Lite:
                    return Strings.LicenseType_Lite;

                case LicenseType.Free:
                    return Strings.LicenseType_Free;

                // Any license type not listed above falls back to the unknown text.
                default:
                    return Strings.LicenseType_Unknown;
            }
        }
    }
}
