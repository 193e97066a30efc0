/*
 * Body posted to record an installation: the product version, hardware identifiers, operating
 * system version and install campaign fields, each written under its JsonProperty name.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api.Models
{
    public class TusRecordInstallationRequest
    {
        /// <summary>
        /// Address for this request; as a constant it is not serialized.
        /// </summary>
        public const string URI = "https://tus-api.example/tus/recordInstallation";

        [JsonProperty("version")]
        public string Version { get; set; }

        /// <summary>
        /// Wire names use camel-case for these identifiers but hyphens for the campaign fields, so
        /// new names must be copied exactly.
        /// </summary>
        [JsonProperty("cpuId")]
        public string CpuId { get; set; }

        [JsonProperty("biosId")]
        public string BiosId { get; set; }

        [JsonProperty("discId")]
        public string DiscId { get; set; }

        [JsonProperty("motherboardId")]
        public string MotherboardId { get; set; }

        [JsonProperty("graphicsCardId")]
        public string GraphicsCardId { get; set; }

        [JsonProperty("macId")]
        public string MacId { get; set; }

        [JsonProperty("operatingSystemVersion")]
        public string OperatingSystemVersion { get; set; }

        /// <summary>
        /// Same campaign JSON names as LicenseFileRequest.
        /// </summary>
        [JsonProperty("campaign")]
        public string Campaign { get; set; }

        [JsonProperty("campaign-source")]
        public string CampaignSource { get; set; }

        [JsonProperty("campaign-pubid")]
        public string CampaignPubId { get; set; }

        [JsonProperty("campaign-templateid")]
        public string CampaignTemplateId { get; set; }
    }
}
