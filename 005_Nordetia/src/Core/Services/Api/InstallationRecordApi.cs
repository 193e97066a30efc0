/*
 * Reports an installation to a remote service. It gathers hardware identifiers and optional
 * campaign data, serializes them as JSON and sends them as a PUT through the BaseApi helpers. Init
 * is called with the same relative path before the request is sent. It then logs the outcome and
 * returns the parsed body.
 */
namespace Nordetia.Core.Services.Api
{
    using System;
    using System.Net.Http;
    using System.Threading.Tasks;
    using ARFaceLocate.Services;
    using Newtonsoft.Json;
    using NLog;
    using Platform;

    public class InstallationRecordApi : BaseApi, IInstallationRecordApi
    {
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IHardwareIdentificationService _hardwareIdentificationService;

        public InstallationRecordApi(IHardwareIdentificationService hardwareIdentificationService)
        {
            _hardwareIdentificationService = hardwareIdentificationService;
        }

        /// <summary>
        /// Allows up to 90 seconds per request in place of the BaseApi value.
        /// </summary>
        protected override TimeSpan RequestTimeout => TimeSpan.FromSeconds(90);

        public async Task<Models.TusRecordInstallationResponse> RecordInstallation(string version, InstallCampaignParameters campaignParameters)
        {
            var hardwareIdentity = _hardwareIdentificationService.GetHardwareIdentity();

            // Campaign fields use null-conditional access, so a null campaignParameters sends them
            // as null instead of throwing.
            var tusRequest = new Models.TusRecordInstallationRequest()
            {
                Version = version,
                BiosId = hardwareIdentity.BiosId,
                CpuId = hardwareIdentity.CpuId,
                DiscId = hardwareIdentity.DiscId,
                GraphicsCardId = hardwareIdentity.GraphicsCardId,
                MacId = hardwareIdentity.MacId,
                MotherboardId = hardwareIdentity.MotherboardId,
                OperatingSystemVersion = hardwareIdentity.OperatingSystemVersion,
                Campaign = campaignParameters?.Campaign,
                CampaignSource = campaignParameters?.Source,
                CampaignPubId = campaignParameters?.PubId,
                CampaignTemplateId = campaignParameters?.TemplateId
            };

            string urlWithoutBase = "InstallationRecord";

            // Prepares the base with the relative path before the request goes out.
            Init(urlWithoutBase);

            var tusResponse = await SendRequestAndParseResponse<Models.TusRecordInstallationResponse>(
                HttpMethod.Put,
                urlWithoutBase,
                JsonConvert.SerializeObject(tusRequest),
                CONTENT_TYPE_JSON);
            
            // Anything but status 200 is only logged as a warning; no exception is raised here.
            if (tusResponse.Success)
            {
                // Body is read only after a 200 status.
                _logger.Debug(">> Installation Count: {0}", tusResponse.Body.InstallationCount);
                _logger.Debug(">> Message: {0}", tusResponse.Body.Message);
            }
            else
            {
                _logger.Warn("Failed to record installation");
            }

            // The body is returned whether or not the call succeeded, so callers never see the
            // status code. On failure, what the body holds depends on SendRequestAndParseResponse.
            return tusResponse.Body;
        }
    }
}
