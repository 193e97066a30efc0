/*
 * Records an installation by sending the app version, hardware identifiers and optional campaign
 * details as a JSON PUT, then logs the outcome and returns the parsed reply body.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Nordetia.NorriNex.Services;
using Nordetia.Core.Services.Api.Models;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Wrapper around the /tus/recordInstallation endpoint
    /// </summary>
    public class InstallationRecordApi : BaseApi, IInstallationRecordApi
    {
        private IHardwareIdentificationService hardwareIdentificationService;

        /// <summary>
        /// Raises the request timeout to 90 seconds for this endpoint.
        /// </summary>
        protected override TimeSpan RequestTimeout => TimeSpan.FromSeconds( 90 );

        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public InstallationRecordApi( IHardwareIdentificationService hardwareIdentificationService )
        {
            this.hardwareIdentificationService = hardwareIdentificationService;
        }

        /// <summary>
        /// Reads the current hardware identity on every call and keeps no result between calls. A
        /// null campaignParameters leaves all four campaign fields null.
        /// </summary>
        public async Task<TusRecordInstallationResponse> RecordInstallation( string version, InstallCampaignParameters campaignParameters )
        {
            var hardwareIdentity = hardwareIdentificationService.GetHardwareIdentity();

            var request = new TusRecordInstallationRequest
            {
                Version = version,
                
                // HardwareIdentity
                BiosId = hardwareIdentity.BiosId,
                CpuId = hardwareIdentity.CpuId,
                DiscId = hardwareIdentity.DiscId,
                GraphicsCardId = hardwareIdentity.GraphicsCardId,
                MacId = hardwareIdentity.MacId,
                MotherboardId = hardwareIdentity.MotherboardId,
                OperatingSystemVersion = hardwareIdentity.OperatingSystemVersion,

                // InstallCampaignParameters
                Campaign = campaignParameters?.Campaign,
                CampaignSource = campaignParameters?.Source,
                CampaignPubId = campaignParameters?.PubId,
                CampaignTemplateId = campaignParameters?.TemplateId
            };

            var url = $"https://installs.vendor-backend.example/tus/recordInstallation";
            Init( url );

            // Sends the serialized request with a PUT and the JSON content type, and awaits the
            // parsed reply.
            var response = await SendRequestAndParseResponse<TusRecordInstallationResponse>( HttpMethod.Put, url, JsonConvert.SerializeObject( request ), "application/json" );
            if( response.Success )
            {
                // Reply details are logged at debug level only on success. A failure logs a single
                // warning that carries no status code or message.
                logger.Debug( "Installation Count => {0}", response.Body.InstallationCount );
                logger.Debug( "Message => {0}", response.Body.Message );
            }
            else
            {
                logger.Warn( "Record installation request was not successful" );
            }

            // Body is returned even when Success is false, so callers do not see the status code
            // and must judge the body on their own.
            return response.Body;
        }
    }
}
