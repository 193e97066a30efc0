/*
 * Presents the current license's type, licensee, expiry date and expired state. It offers actions
 * to load a new license file, view the license agreement, buy a license, or request an extended
 * evaluation. Initialize reads the details once into auto-properties. DisplayPurchaseLicenseAction
 * and DisplayExtendEvalLicenseAction instead query the license service on every read. Loading a
 * new file goes through RegistrationViewModel and then makes sure the subscription is activated
 * before this screen closes. Each command is created lazily and cached in its field.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Resources;
namespace Nordetia.ViewModels
{
	public class LicenseViewModel : NordetiaViewModel
	{
		private ILicenseManagerService licenseManagerService;

		private IDialogService dialogService;

		private IPlatformServices platformServices;

		private ISubscriptionActivationService subscriptionActivationService;

		private IPeopleService peopleService;

		private IMvxCommand closeCommand;

		private IMvxCommand updateLicenseFileCommand;

		private IMvxCommand viewLicenseAgreementCommand;

		private IMvxCommand purchaseLicenseCommand;

		private IMvxCommand extendEvalLicenseCommand;

		private Logger logger = LogManager.GetCurrentClassLogger();

		public string LicenseTypeText { get; private set; }

		public string LicenseeEmail { get; private set; }

		public string LicenseExpiryDate { get; private set; }

		public bool LicenseIsExpired { get; private set; }

		/// <summary>
		/// Every license type except Full shows the purchase action, including Unknown and any
		/// other value.
		/// </summary>
		public bool DisplayPurchaseLicenseAction => licenseManagerService.GetLicenseType() != Nordetia.Core.Services.Licensing.LicenseType.Full;

		public bool DisplayExtendEvalLicenseAction
		{
			get
			{
				if (licenseManagerService.GetLicenseType() == Nordetia.Core.Services.Licensing.LicenseType.Evaluation && !licenseManagerService.IsExtendedEvaluationLicense())
				{
					// Only an evaluation that has not been extended qualifies, and only until ten
					// days past expiry. With 12 days left, or at -10, the action shows; at -11 it
					// does not.
					return licenseManagerService.GetDaysUntilExpiry() >= -10;
				}
				return false;
			}
		}

		public IMvxCommand CloseCommand
		{
			get
			{
				IMvxCommand result;
				if ((object)closeCommand != null)
				{
					result = closeCommand;
				}
				else
				{
					MvxCommand val = new MvxCommand((Action)delegate
					{
						// The Close task is not awaited.
						NavigationService.Close((IMvxViewModel)this, default(System.Threading.CancellationToken));
					});
					result = (closeCommand = (IMvxCommand)(object)val);
				}
				return result;
			}
		}

		public IMvxCommand UpdateLicenseFileCommand
		{
			get
			{
				IMvxCommand result;
				if ((object)updateLicenseFileCommand != null)
				{
					result = updateLicenseFileCommand;
				}
				else
				{
					MvxCommand val = new MvxCommand((Action)async delegate
					{
						await OnUpdateLicenseFile();
					});
					result = (updateLicenseFileCommand = (IMvxCommand)(object)val);
				}
				return result;
			}
		}

		public IMvxCommand ViewLicenseAgreementCommand
		{
			get
			{
				IMvxCommand result;
				if ((object)viewLicenseAgreementCommand != null)
				{
					result = viewLicenseAgreementCommand;
				}
				else
				{
					MvxCommand val = new MvxCommand((Action)delegate
					{
						OnViewOnlineLicenseAgreement();
					});
					result = (viewLicenseAgreementCommand = (IMvxCommand)(object)val);
				}
				return result;
			}
		}

		public IMvxCommand PurchaseLicenseCommand
		{
			get
			{
				IMvxCommand result;
				if ((object)purchaseLicenseCommand != null)
				{
					result = purchaseLicenseCommand;
				}
				else
				{
					MvxCommand val = new MvxCommand((Action)delegate
					{
						OnPurchaseLicense();
					});
					result = (purchaseLicenseCommand = (IMvxCommand)(object)val);
				}
				return result;
			}
		}

		public IMvxCommand ExtendEvalLicenseCommand
		{
			get
			{
				IMvxCommand result;
				if ((object)extendEvalLicenseCommand != null)
				{
					result = extendEvalLicenseCommand;
				}
				else
				{
					MvxCommand val = new MvxCommand((Action)async delegate
					{
						await OnUpgradeEvalLicense();
					});
					result = (extendEvalLicenseCommand = (IMvxCommand)(object)val);
				}
				return result;
			}
		}

		public LicenseViewModel(ILicenseManagerService licenseManagerService, IDialogService dialogService, IPlatformServices platformServices, ISubscriptionActivationService subscriptionActivationService, IPeopleService peopleService)
			: base()
		{
			this.licenseManagerService = licenseManagerService;
			this.dialogService = dialogService;
			this.platformServices = platformServices;
			this.subscriptionActivationService = subscriptionActivationService;
			this.peopleService = peopleService;
		}

		public override Task Initialize()
		{
			// If any of the four reads fails, all four fall back to neutral values, overwriting
			// any already set in the try.
			try
			{
				LicenseTypeText = GetLicenceTypeText();
				LicenseeEmail = licenseManagerService.GetLicenseeEmail();
				// GetValueOrDefault turns a missing expiry date into DateTime.MinValue, so a null
				// date produces that value's short string rather than an exception.
				LicenseExpiryDate = licenseManagerService.GetLicenseExpiryDate().GetValueOrDefault().ToShortDateString();
				LicenseIsExpired = licenseManagerService.IsLicenseExpired();
			}
			catch (Exception exception)
			{
				logger.Error(exception, "Failed to read license details for the licensing window");
				LicenseTypeText = global::Nordetia.ViewModels.Resources.Strings.LicenseType_Unknown;
				LicenseeEmail = string.Empty;
				LicenseExpiryDate = string.Empty;
				LicenseIsExpired = false;
			}
			return Task.CompletedTask;
		}

		private async Task OnUpdateLicenseFile()
		{
			// RegistrationViewModel is opened with true and returns a bool. Only a true result
			// activates the subscription and closes this screen; false leaves it open.
			if (await NavigationService.Navigate<RegistrationViewModel, bool, bool>(true))
			{
				// Activation is awaited before closing. Its errors are logged, not thrown, so the
				// close still happens.
				await EnsureActivated();
				await NavigationService.Close((IMvxViewModel)this, default(System.Threading.CancellationToken));
			}
		}

		private void OnViewOnlineLicenseAgreement()
		{
			platformServices.LaunchExternalUrl("https://product.example/end-user-license-agreement/");
		}

		private void OnPurchaseLicense()
		{
			platformServices.LaunchExternalUrl("https://product.example/plans");
		}

		private async Task OnUpgradeEvalLicense()
		{
			// Waits for this screen to close before opening the extension dialog.
			await NavigationService.Close((IMvxViewModel)this, default(System.Threading.CancellationToken));
			await NavigationService.Navigate<ExtendEvalLicenseViewModel>();
		}

		private async Task EnsureActivated()
		{
			// Activation is attempted only when the service reports that the subscription is not
			// already active.
			if (!subscriptionActivationService.SubscriptionIsActivated())
			{
				try
				{
					await subscriptionActivationService.ActivateSubscription();
				}
				catch (Exception ex)
				{
					logger.Error(ex, "Unexpected error attempting to activate license!");
				}
			}
		}

		private string GetLicenceTypeText()
		{
			switch (licenseManagerService.GetLicenseType())
			{
			case Nordetia.Core.Services.Licensing.LicenseType.Evaluation:
				// An evaluation license gets a different label depending on whether it has already
				// been extended.
				if (licenseManagerService.IsExtendedEvaluationLicense())
				{
					return global::Nordetia.ViewModels.Resources.Strings.LicenseType_ExtendedEval;
				}
				return global::Nordetia.ViewModels.Resources.Strings.LicenceType_Eval;
			case Nordetia.Core.Services.Licensing.LicenseType.Full:
				return global::Nordetia.ViewModels.Resources.Strings.LicenseType_Full;
			case Nordetia.Core.Services.Licensing.LicenseType.Lite:
				return global::Nordetia.ViewModels.Resources.Strings.LicenseType_Lite;
			case Nordetia.Core.Services.Licensing.LicenseType.Free:
				return global::Nordetia.ViewModels.Resources.Strings.LicenseType_Free;
			// Any other value is labelled unknown, the same text Initialize uses when reading the
			// license fails.
			default:
				return global::Nordetia.ViewModels.Resources.Strings.LicenseType_Unknown;
			}
		}
	}
}
