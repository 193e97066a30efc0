/*
 * Records and checks license activation in the current-user registry. ActivateSubscription asks
 * the activation API for an id and stores it as ActivationId. It also stores an MD5 digest of the
 * subscription id plus that activation id as ConfirmedActivationId. SubscriptionIsActivated later
 * reads both values back, recomputes the digest and reports activation only when it matches the
 * stored one, so the subscription id must be the same at both times.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using NLog;

using Nordetia.Core;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Windows.Tray.Services
{
    public class SubscriptionActivationService : ISubscriptionActivationService
    {
        private readonly ILogger logger;
        private readonly ILicenseActivationApi activationApi;
        private readonly IPlatformRegistryService systemRegistryService;
        private readonly ILicenseManagerService licenseManagerService;
        public SubscriptionActivationService(ILicenseActivationApi activationApi, IPlatformRegistryService systemRegistryService, ILicenseManagerService licenseManagerService)
        {
            this.logger = LogManager.GetCurrentClassLogger();
            this.activationApi = activationApi;
            this.systemRegistryService = systemRegistryService;
            this.licenseManagerService = licenseManagerService;
        }

        public async Task<string> ActivateSubscription()
        {
            // Returns the API's activation id, or null when the API returns no activation; nothing
            // is written to the registry unless the id is non-empty.
            var activation = await activationApi.ActivateLicense();
            var activationId = activation?.ActivationId;

            if (!string.IsNullOrEmpty(activationId))
            {
                systemRegistryService.WriteString(RegistryLocation.CurrentUser, "ActivationId", activationId);

                var checksum = CreateChecksum(activationId);
                systemRegistryService.WriteString(RegistryLocation.CurrentUser, "ConfirmedActivationId", CreateChecksum(activationId));
            }

            return activation?.ActivationId;
        }

        string CreateChecksum(string activationId)
        {
            using (var md5 = MD5.Create())
            {
                // The subscription id is placed before the activation id ahead of hashing, so the
                // digest ties the activation to the current subscription; FormatAsHexString then
                // renders the hash bytes as text.
                var data = md5.ComputeHash(Encoding.UTF8.GetBytes(licenseManagerService.GetSubscriptionId() + activationId));
                return data.FormatAsHexString();
            }
        }

        public bool SubscriptionIsActivated()
        {
            var matchingActivationIds = systemRegistryService.ReadString(RegistryLocation.CurrentUser, "ActivationId");
            var confirmedActivationId = systemRegistryService.ReadString(RegistryLocation.CurrentUser, "ConfirmedActivationId");

            // An empty ActivationId, whether it was never written or the subkey is missing, ends
            // the check as not activated.
            if (string.IsNullOrEmpty(matchingActivationIds))
            {
                logger.Warn($"Checking activation 'ActivationId' has not been set in registry. Returning not activated.");
                return false;
            }

            var checksum = CreateChecksum(matchingActivationIds);

            // Compares the recomputed and stored strings character by character; a missing
            // ConfirmedActivationId reads back as empty.
            if (Enumerable.SequenceEqual(checksum, confirmedActivationId))
            {
                logger.Debug("SubscriptionActivationService.SubscriptionIsActivated - Matching ActivationIds are found to be equal. Returning: true");
                return true;
            }

            logger.Debug("SubscriptionActivationService.SubscriptionIsActivated - Calculated ActivationIds DO-NOT equal. Returning activated equals: false");
            return false;
        }
    }
}
