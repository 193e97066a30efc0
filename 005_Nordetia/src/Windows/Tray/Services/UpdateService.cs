/*
 * Asks the update API once per instance for the newest client build, keyed by the license
 * subscription id, and caches the version id, version string and installer URL. Both public
 * methods poll first and then read the cache, so whichever is called first triggers the request.
 * There is no locking, so overlapping first calls may each reach the API.
 */
using System;
using System.Threading.Tasks;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Windows.Tray.Services
{
    public class UpdateService : IUpdateService
    {
        private readonly IUpdateApi _updateApi;
        private readonly IPlatformServices _platformServices;
        private readonly ILicenseManagerService _licenseManagerService;
        
        private int _latestVersionId;
        private string _latestVersionString;
        private string _clientInstallerUrl;
        private bool _pollingComplete = false;

        public UpdateService(IUpdateApi updateApi, IPlatformServices platformServices, ILicenseManagerService licenseManagerService)
        {
            _updateApi = updateApi;
            _platformServices = platformServices;
            _licenseManagerService = licenseManagerService;
        }

        private async Task PollUpdateApi()
        {
            // The flag is set only after a non-null result, so a null reply leaves it false and
            // the next call asks again.
            if (_pollingComplete is false)
            {
                var result = await _updateApi.CheckForClientUpdates(_licenseManagerService.GetSubscriptionId());
                
                if (result != null)
                {
                    _latestVersionString = result.LatestVersion;
                    _latestVersionId = result.LatestVersionId;
                    _clientInstallerUrl = result.Url;
                    _pollingComplete = true;
                }
            }
        }

        public async Task<string> GetLatestInstallerUrl()
        {
            await PollUpdateApi();

            return _clientInstallerUrl;
        }
        
        public async Task<bool?> IsUpdateAvailable()
        {
            await PollUpdateApi();

            var versionId = _platformServices.GetApplicationBuildNumber();

            // A cached id of 0 or less, as before any successful poll, gives null for unknown; a
            // latest id of 120 against build 118 gives true.
            return _latestVersionId > 0 ? _latestVersionId > versionId : (bool?)null;
        }
    }
}
