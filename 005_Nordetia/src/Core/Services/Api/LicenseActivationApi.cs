/*
 * Activates the current license on a remote service. It combines hardware identifiers with the
 * license and subscription IDs from the license manager and sends them as a JSON PUT through the
 * BaseApi helpers. Init is called with the relative path before sending. It then logs the outcome
 * and returns the parsed body.
 */
namespace Nordetia.Core.Services.Api
{
    using ARFaceLocate.Services;
    using Licensing;
    using NLog;
    using Platform;
    using System;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Newtonsoft.Json;

    public class LicenseActivationApi : BaseApi, ILicenseActivationApi
    {
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IHardwareIdentificationService _hardwareIdentificationService;
        private readonly ILicenseManagerService _licenseManagerService;

        public LicenseActivationApi(
            ILicenseManagerService licenseManagerService,
            IHardwareIdentificationService hardwareIdentificationService)
        {
            _licenseManagerService = licenseManagerService;
            _hardwareIdentificationService = hardwareIdentificationService;
        }

        /// <summary>
        /// Allows up to 90 seconds per request in place of the BaseApi value.
        /// </summary>
        protected override TimeSpan RequestTimeout => TimeSpan.FromSeconds(90);

        public async Task<TusActivateLicenseResponse> ActivateLicense()
        {
            var hardwareIdentity = _hardwareIdentificationService.GetHardwareIdentity();

            // Uses the same hardware fields as installation recording, plus LicenseId and the
            // result of GetSubscriptionId, which is read once per call.
            var tusRequest = new TusActivateLicenseRequest
            {
                BiosId = hardwareIdentity.BiosId,
                CpuId = hardwareIdentity.CpuId,
                DiscId = hardwareIdentity.DiscId,
                GraphicsCardId = hardwareIdentity.GraphicsCardId,
                MacId = hardwareIdentity.MacId,
                MotherboardId = hardwareIdentity.MotherboardId,
                OperatingSystemVersion = hardwareIdentity.OperatingSystemVersion,
                LicenseId = _licenseManagerService.LicenseId,
                SubscriptionId = _licenseManagerService.GetSubscriptionId()
            };

            var urlWithoutBase = "LicenseActivation";

            // Prepares the base with the relative path before the request goes out.
            Init(urlWithoutBase);

            var tusResponse = await SendRequestAndParseResponse<TusActivateLicenseResponse>(
                HttpMethod.Put,
                urlWithoutBase,
                JsonConvert.SerializeObject(tusRequest),
                CONTENT_TYPE_JSON);
            
            // Anything but status 200 is only logged as a warning; no exception is raised here.
            if (tusResponse.Success)
            {
                // ActivationId is read only after a 200 status.
                _logger.Debug("Activated product Mobile v2 with the activation ID \"{0}\"", tusResponse.Body.ActivationId);
            }
            else
            {
                _logger.Warn("Failed to activate license");
            }

            // The body is returned whether or not activation succeeded, so callers cannot see the
            // status code.
            return tusResponse.Body;
        }
    }
}
