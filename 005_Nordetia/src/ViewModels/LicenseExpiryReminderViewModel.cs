using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Nordetia.Core.Services.Platform;

namespace Nordetia.ViewModels
{
	public class LicenseExpiryReminderViewModel : MvxViewModel<LicenseExpiryReminderViewModelParameters>
	{
		LicenseExpiryReminderViewModelParameters _parameters;
		private readonly IMvxNavigationService _navigationService;
		private readonly IDialogService _dialogService;
		private readonly IPlatformServices _platformServices;

		/// <summary>
		/// Body
		/// </summary>
		public string BodyText => _parameters.BodyText;

		/// <summary>
		/// Link
		/// </summary>
		public string LicenseDialogLinkText => _parameters.LicenseDialogLinkText;

		private IMvxCommand _linkClickedCommand;
		/// <summary>
		/// Command triggered when link is clicked.
		/// </summary>
		public IMvxCommand LinkClickedCommand => _linkClickedCommand
	  ?? (_linkClickedCommand = new MvxCommand(async () =>
			{
				await LinkClickedResponse();
			}));

		private IMvxCommand _closeCommand;
		/// <summary>
		/// Command triggered Close button is pressed
		/// </summary>
		public IMvxCommand CloseCommand => _closeCommand
	  ?? (_closeCommand = new MvxCommand(() => {
		  _navigationService.Close(this);
	  }));

		private IMvxCommand _contactUsCommand;
		/// <summary>
		/// Command triggered when the contact link is clicked.
		/// </summary>
		public IMvxCommand ContactUsCommand => _contactUsCommand
		  ?? (_contactUsCommand = new MvxCommand(() =>
		  {
			  // Opens the support page and leaves the reminder open.
			  ContactUsClicked();
		  }));

		public LicenseExpiryReminderViewModel(IMvxNavigationService navigationService,
				IDialogService dialogService, IPlatformServices platformServices)
		{
			_navigationService = navigationService;
			_dialogService = dialogService;
			_platformServices = platformServices;
		}

		/// <summary>
		/// The parameter is the only source for BodyText, LicenseDialogLinkText and the link
		/// target; these properties and the link command throw if used before Prepare or after a
		/// null parameter.
		/// </summary>
		public override void Prepare(LicenseExpiryReminderViewModelParameters parameter)
		{
			_parameters = parameter;
		}

		/// <summary>
		/// Response to the command
		/// </summary>
		async Task LinkClickedResponse()
		{
			// Any destination other than TagThatPhotoWebsite opens the licence screen instead.
			if (_parameters.LinkDestinaton == LicenseExpiryReminderLinkDestinaton.TagThatPhotoWebsite)
			{
				_platformServices.LaunchExternalUrl(TagThatPhotoExternalLinks.TAG_THAT_PHOTO_DEFAULT_URL);
			}
			else
			{
				await _navigationService.Navigate<LicenseViewModel>();
			}
			// Closes only after the link action: on the licence branch it runs once Navigate to
			// LicenseViewModel completes, so the reminder stays up until then. The website branch
			// does not wait for the browser.
			await _navigationService.Close(this);
		}

		/// <summary>
		/// Respond to the contact link being clicked
		/// </summary>
		void ContactUsClicked()
		{
			_platformServices.LaunchExternalUrl(TagThatPhotoExternalLinks.NORDETIA_SUPPORT_URL);
		}
	}
}
