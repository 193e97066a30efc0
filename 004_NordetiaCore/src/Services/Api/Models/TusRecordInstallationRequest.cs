/*
 * Request body recording an installation, sent to URI. It carries the app version, several
 * hardware identifiers, the operating system version and campaign details, all as plain settable
 * strings that stay null unless assigned.
 */
namespace Nordetia.Core.Services.Api.Models
{
    public class TusRecordInstallationRequest
    {
        public const string URI = "https://licensing-api.example/tus/recordInstallation";


        [Newtonsoft.Json.JsonProperty("version")]
        public string Version { get; set; }


        /// <summary>
        /// JSON names are taken exactly from the attributes. The payload therefore mixes camelCase
        /// names for the version and hardware fields with hyphenated names for the campaign fields.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cpuId")]
        public string CpuId { get; set; }


        [Newtonsoft.Json.JsonProperty("biosId")]
        public string BiosId { get; set; }


        [Newtonsoft.Json.JsonProperty("discId")]
        public string DiscId { get; set; }


        [Newtonsoft.Json.JsonProperty("motherboardId")]
        public string MotherboardId { get; set; }


        [Newtonsoft.Json.JsonProperty("graphicsCardId")]
        public string GraphicsCardId { get; set; }


        [Newtonsoft.Json.JsonProperty("macId")]
        public string MacId { get; set; }


        [Newtonsoft.Json.JsonProperty("operatingSystemVersion")]
        public string OperatingSystemVersion { get; set; }


        [Newtonsoft.Json.JsonProperty("campaign")]
        public string Campaign { get; set; }


        [Newtonsoft.Json.JsonProperty("campaign-source")]
        public string CampaignSource { get; set; }


        [Newtonsoft.Json.JsonProperty("campaign-pubid")]
        public string CampaignPubId { get; set; }


        [Newtonsoft.Json.JsonProperty("campaign-templateid")]
        public string CampaignTemplateId { get; set; }


    }
}
