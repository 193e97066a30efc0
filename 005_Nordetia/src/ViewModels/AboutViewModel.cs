using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    public class AboutViewModel : MvxViewModel
    {
        private readonly ILicenseManagerService _licenseManagerService;
        private readonly IPlatformServices _platformServices;
        private readonly IFaceLocateSdkManager _faceLocateSdkManager;

        public string CopyrightLabel { get; private set; }

        public string Version { get; private set; }

        public string VerIDSdkVersion { get; private set; }

        public string LicenseType { get; private set; }

        public ICommand LoadWebsiteCommand { get; private set; }

        public AboutViewModel(ILicenseManagerService licenseManagerService, IPlatformServices platformServices, IFaceLocateSdkManager faceLocateSdkManager)
        {
            _licenseManagerService = licenseManagerService;
            _platformServices = platformServices;
            _faceLocateSdkManager = faceLocateSdkManager;
            // The command is created once in the constructor, so bindings keep the same instance
            // for the life of the view model.
            LoadWebsiteCommand = new MvxCommand(LoadWebsite);
        }

        public override Task Initialize()
        {
            // The year is read from today's date when Initialize runs, so the label reflects when
            // the screen was opened.
            CopyrightLabel = string.Format(Strings.About_CopyrightLabel, DateTime.Today.Year);
            Version = string.Format(Strings.About_VersionLabel,
                Assembly.GetEntryAssembly().GetName().Version);
            VerIDSdkVersion = string.Format(Strings.About_VerIDSdkVersionLabel, _faceLocateSdkManager.GetSdkVersion());
            Nordetia.Core.Services.Licensing.LicenseType _licenseType = _licenseManagerService.GetLicenseType();
            // Full, Lite and Free licences show the licensee's email. Any other type falls to the
            // evaluation branch, which shows the expiry date in the current culture's short date
            // format.
            if ((_licenseType == Nordetia.Core.Services.Licensing.LicenseType.Full) || (_licenseType == Nordetia.Core.Services.Licensing.LicenseType.Lite) ||
                (_licenseType == Nordetia.Core.Services.Licensing.LicenseType.Free))
            {
                LicenseType =
                    string.Format(Strings.About_LicensedTo, _licenseManagerService.GetLicenseeEmail());
            }
            else
            {
                LicenseType = string.Format(Strings.About_LicenseType_Evaluation,
                    _licenseManagerService.GetLicenseExpiryDate().Value.ToShortDateString());
            }

            return base.Initialize();
        }

        private void LoadWebsite()
        {
            _platformServices.LaunchExternalUrl(Strings.About_WebsiteUrl);
        }
    }
}
