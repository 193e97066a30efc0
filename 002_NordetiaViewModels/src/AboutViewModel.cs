/*
 * Builds the text for an about screen and provides two commands that open external web pages
 * through the platform services. The constructor stores the injected license, platform and SDK
 * services and creates both commands. Initialize then fills the four label properties once from
 * resource format strings. These are plain auto-properties with private setters that raise no
 * change notifications, so a view bound before Initialize runs would not see the values.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Resources;
namespace Nordetia.ViewModels
{
	public class AboutViewModel : MvxViewModel
	{
		private readonly Nordetia.Core.Services.Licensing.ILicenseManagerService licenseManagerService;

		private readonly Nordetia.Core.Services.Platform.IPlatformServices platformServices;

		private readonly Nordetia.Core.Services.Platform.IFaceLocateSdkManager faceLocateSdkManager;

		public string CopyrightLabel { get; private set; }

		public string Version { get; private set; }

		public string VerIDSdkVersion { get; private set; }

		public string LicenseType { get; private set; }

		public ICommand LoadWebsiteCommand { get; private set; }

		public ICommand LoadMegWebsiteCommand { get; private set; }

		public AboutViewModel(Nordetia.Core.Services.Licensing.ILicenseManagerService licenseManagerService, Nordetia.Core.Services.Platform.IPlatformServices platformServices, Nordetia.Core.Services.Platform.IFaceLocateSdkManager faceLocateSdkManager)
		{
			this.licenseManagerService = licenseManagerService;
			this.platformServices = platformServices;
			this.faceLocateSdkManager = faceLocateSdkManager;
			LoadWebsiteCommand = new MvxCommand(delegate
			{
				LoadNordetiaWebsite();
			});
			LoadMegWebsiteCommand = new MvxCommand(delegate
			{
				LoadMegWebsite();
			});
		}

		public override Task Initialize()
		{
			// The year comes from the local clock each time Initialize runs.
			CopyrightLabel = string.Format(global::Nordetia.ViewModels.Resources.Strings.About_CopyrightLabel, DateTime.Today.Year);
			// The version shown is the entry assembly's version, meaning the running application,
			// not this view-model library.
			Version = string.Format(global::Nordetia.ViewModels.Resources.Strings.About_VersionLabel, Assembly.GetEntryAssembly().GetName().Version);
			VerIDSdkVersion = string.Format(global::Nordetia.ViewModels.Resources.Strings.About_VerIDSdkVersionLabel, faceLocateSdkManager.GetSdkVersion());
			Nordetia.Core.Services.Licensing.LicenseType licenseType = licenseManagerService.GetLicenseType();
			// Full, Lite and Free licenses show the licensee's e-mail. Every other license type
			// falls to the evaluation branch, which shows the expiry date instead.
			if (licenseType == Nordetia.Core.Services.Licensing.LicenseType.Full || licenseType == Nordetia.Core.Services.Licensing.LicenseType.Lite || licenseType == Nordetia.Core.Services.Licensing.LicenseType.Free)
			{
				LicenseType = string.Format(global::Nordetia.ViewModels.Resources.Strings.About_LicensedTo, licenseManagerService.GetLicenseeEmail());
			}
			else
			{
				// This branch relies on GetLicenseExpiryDate returning a date. Value throws
				// InvalidOperationException when it is null, and Initialize does not catch it.
				LicenseType = string.Format(global::Nordetia.ViewModels.Resources.Strings.About_LicenseType_Evaluation, licenseManagerService.GetLicenseExpiryDate().Value.ToShortDateString());
			}
			return base.Initialize();
		}

		private void LoadNordetiaWebsite()
		{
			platformServices.LaunchExternalUrl("https://product.example");
		}

		private void LoadMegWebsite()
		{
			platformServices.LaunchExternalUrl("https://www.vendor.example/");
		}
	}
}
