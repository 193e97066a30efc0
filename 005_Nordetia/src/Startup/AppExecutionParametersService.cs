/*
 * Registers or unregisters the running executable for per-user launch at logon, and exposes
 * install campaign values read through the platform registry service. SetRunOnStartup works
 * directly on the current user's Run key, opened writable by GetKey, and adds or removes a value
 * named BelrirelTrayApp. CampaignParameters reads the Campaign, Source, PubId and TemplateId
 * values from LocalMachine, while SetCampaignTag writes under CurrentUser. The three URL and file
 * properties only hold values and are not stored in the registry.
 */
using System;
using Microsoft.Win32;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Platform;

namespace Startup
{
    class AppExecutionParametersService : ServiceBase, IAppExecutionParametersService
    {
        readonly IPlatformRegistryService _platformRegistryService;
        public AppExecutionParametersService(
            
            IPlatformRegistryService platformRegistryService
            ) : base(nameof(AppExecutionParametersService))
        {
            _platformRegistryService = platformRegistryService;
        }

        /// <summary>
        /// Enabling leaves an existing value alone even if it holds another path, and disabling
        /// deletes only when the value exists, so repeating a call with the same argument changes
        /// nothing more.
        /// </summary>
        public void SetRunOnStartup(bool value)
        {
            Logger.Debug("SetRunOnStartup:: ", value);
            using (RegistryKey key = GetKey())
            {
                if (value)
                {
                    if (key.GetValue("BelrirelTrayApp", null) != null)
                    {
                        Logger.Debug("SetRunOnStartup:: registry startup is already set, Skipping");
                        return;
                    }
                    else
                    {
                        // Quoting keeps a path that contains spaces read as a single command when
                        // the Run entry is launched.
                        String filename = string.Format("\"{0}\"", System.Reflection.Assembly.GetEntryAssembly().Location);
                        key.SetValue("BelrirelTrayApp", filename);
                    }
                }
                else
                {
                    // Remove the key
                    if (key.GetValue("BelrirelTrayApp", null) != null)
                    {
                        // The existence check matters because RegistryKey.DeleteValue(string)
                        // throws when the named value is missing.
                        key.DeleteValue("BelrirelTrayApp");
                    }
                }
            }
        }

        RegistryKey GetKey()
        {
            // Passing true opens the key writable, which SetValue and DeleteValue need.
            return Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
        }

        public InstallCampaignParameters CampaignParameters
        {
            get
            {
                // A new object is built on every read, and any key that is absent leaves its field
                // at the default.
                var installCampaignParameters = new InstallCampaignParameters();
                if (_platformRegistryService.KeyExists(RegistryLocation.LocalMachine, InstallCampaignParameters.CampaignKeyName))
                {
                    installCampaignParameters.Campaign = _platformRegistryService.ReadString(RegistryLocation.LocalMachine, InstallCampaignParameters.CampaignKeyName);
                }
                if (_platformRegistryService.KeyExists(RegistryLocation.LocalMachine, InstallCampaignParameters.SourceKeyName))
                {
                    installCampaignParameters.Source = _platformRegistryService.ReadString(RegistryLocation.LocalMachine, InstallCampaignParameters.SourceKeyName);
                }
                if (_platformRegistryService.KeyExists(RegistryLocation.LocalMachine, InstallCampaignParameters.PubIdKeyName))
                {
                    installCampaignParameters.PubId = _platformRegistryService.ReadString(RegistryLocation.LocalMachine, InstallCampaignParameters.PubIdKeyName);
                }
                if (_platformRegistryService.KeyExists(RegistryLocation.LocalMachine, InstallCampaignParameters.TemplateIdKeyName))
                {
                    installCampaignParameters.TemplateId = _platformRegistryService.ReadString(RegistryLocation.LocalMachine, InstallCampaignParameters.TemplateIdKeyName);
                }

                return installCampaignParameters;
            }
        }

        public string DetCvApiUrl { get; set; }
        public string RecPcaApiUrl { get; set; }
        public string PendingPhotoViewerFile { get; set; }

        public void SetCampaignTag(string campaignTag)
        {
            _platformRegistryService.WriteString(RegistryLocation.CurrentUser, InstallCampaignParameters.CampaignKeyName, campaignTag);
        }
    }
}
