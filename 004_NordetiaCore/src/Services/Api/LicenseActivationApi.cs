/*
 * Activates a license by sending hardware identifiers together with the license id and
 * subscription id as a JSON PUT. It logs the returned activation id on success and returns the
 * reply body either way.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Nordetia.NorriNex.Services;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Licensing;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Wrapper around the /tus/licenseActivation endpoint
    /// </summary>
    public class LicenseActivationApi : BaseApi, ILicenseActivationApi
    {
        private readonly IHardwareIdentificationService hardwareIdentificationService;
        private readonly ILicenseManagerService licenseManagerService;

        /// <summary>
        /// Raises the request timeout to 90 seconds for this endpoint.
        /// </summary>
        protected override TimeSpan RequestTimeout => TimeSpan.FromSeconds( 90 );

        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public LicenseActivationApi( ILicenseManagerService licenseManagerService, IHardwareIdentificationService hardwareIdentificationService )
        {
            this.licenseManagerService = licenseManagerService;
            this.hardwareIdentificationService = hardwareIdentificationService;
        }

        /// <summary>
        /// Reads the hardware identity and the license data afresh on each call; this class keeps
        /// no activation state between calls.
        /// </summary>
        public async Task<TusActivateLicenseResponse> ActivateLicense()
        {
            // Retrieve hardware identity
            var hardwareIdentity = hardwareIdentificationService.GetHardwareIdentity();

            var request = new TusActivateLicenseRequest
            {
                BiosId = hardwareIdentity.BiosId,
                CpuId = hardwareIdentity.CpuId,
                DiscId = hardwareIdentity.DiscId,
                GraphicsCardId = hardwareIdentity.GraphicsCardId,
                MacId = hardwareIdentity.MacId,
                MotherboardId = hardwareIdentity.MotherboardId,
                OperatingSystemVersion = hardwareIdentity.OperatingSystemVersion,

                LicenseId = licenseManagerService.LicenseId,
                SubscriptionId = licenseManagerService.GetSubscriptionId()
            };

            var url = $"https://installs.vendor-backend.example/tus/licenseActivation";
            Init( url );

            var response = await SendRequestAndParseResponse<TusActivateLicenseResponse>( HttpMethod.Put, url, JsonConvert.SerializeObject( request ), "application/json" );
            // Only the activation id is logged, and only on success. A failure produces a single
            // warning with no status code.
            if( response.Success ) logger.Debug( "Activation Id => {0}", response.Body.ActivationId );
            else logger.Warn( "License Activation request was not successful" );

            // Body is returned even when Success is false, so the caller cannot tell a failed
            // request from a successful one by status and has to inspect the body.
            return response.Body;
        }
    }
}
