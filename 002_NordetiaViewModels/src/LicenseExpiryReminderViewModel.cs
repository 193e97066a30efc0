/*
 * Shows a license expiry reminder whose body and link text come from the parameters given to
 * Prepare, which must run before those properties are read. Three commands are created lazily on
 * first access and then cached. One closes the reminder, one opens a contact page externally, and
 * one follows the reminder's link. Following the link either opens an external page or navigates
 * to LicenseViewModel, and in both cases closes the reminder afterwards.
 */
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Nordetia.Core.Services.Platform;
namespace Nordetia.ViewModels
{
	public class LicenseExpiryReminderViewModel : MvxViewModel<LicenseExpiryReminderViewModelParameters>
	{
		private LicenseExpiryReminderViewModelParameters parameters;

		private readonly IMvxNavigationService navigationService;

		private readonly IDialogService dialogService;

		private readonly IPlatformServices platformServices;

		private IMvxCommand linkClickedCommand;

		private IMvxCommand closeCommand;

		private IMvxCommand contactUsCommand;

		/// <summary>
		/// Both text properties read the stored parameters directly, with no null check.
		/// </summary>
		public string BodyText => parameters.BodyText;

		public string LicenseDialogLinkText => parameters.LicenseDialogLinkText;

		public IMvxCommand LinkClickedCommand
		{
			get
			{
				IMvxCommand result;
				// Built once and reused on every later read.
				if ((object)linkClickedCommand != null)
				{
					result = linkClickedCommand;
				}
				else
				{
					MvxCommand val = new MvxCommand((System.Action)async delegate
					{
						await LinkClicked();
					});
					result = (linkClickedCommand = (IMvxCommand)(object)val);
				}
				return result;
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
					MvxCommand val = new MvxCommand((System.Action)delegate
					{
						// The Close task is not awaited, so the command returns before the view
						// has closed.
						navigationService.Close((IMvxViewModel)(object)this, default(System.Threading.CancellationToken));
					});
					result = (closeCommand = (IMvxCommand)(object)val);
				}
				return result;
			}
		}

		public IMvxCommand ContactUsCommand
		{
			get
			{
				IMvxCommand result;
				if ((object)contactUsCommand != null)
				{
					result = contactUsCommand;
				}
				else
				{
					MvxCommand val = new MvxCommand((System.Action)delegate
					{
						platformServices.LaunchExternalUrl("https://product.example/contact/");
					});
					result = (contactUsCommand = (IMvxCommand)(object)val);
				}
				return result;
			}
		}

		public LicenseExpiryReminderViewModel(IMvxNavigationService navigationService, IDialogService dialogService, IPlatformServices platformServices)
			: base()
		{
			this.navigationService = navigationService;
			this.dialogService = dialogService;
			this.platformServices = platformServices;
		}

		public override void Prepare(LicenseExpiryReminderViewModelParameters parameter)
		{
			parameters = parameter;
		}

		private async Task LinkClicked()
		{
			// A link of type TagThatPhotoWebsite opens the product web page, and every other link
			// type opens the in-app license screen.
			if (parameters.LinkDestinaton == LicenseExpiryReminderLinkDestinaton.TagThatPhotoWebsite)
			{
				platformServices.LaunchExternalUrl("https://product.example/plans");
			}
			else
			{
				// The license screen is opened, and this call awaited, before the reminder closes.
				await navigationService.Navigate<LicenseViewModel>();
			}
			// Runs after either branch, so the reminder closes after every link click unless
			// navigation throws.
			await navigationService.Close((IMvxViewModel)(object)this, default(System.Threading.CancellationToken));
		}
	}
}
