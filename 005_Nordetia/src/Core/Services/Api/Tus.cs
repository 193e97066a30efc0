/*
 * Defines the update-check request and response and the license activation body; the update
 * response must carry all three of its fields, and the activation body sends subscription and
 * license identifiers with hardware and operating system identifiers.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    public class TusCheckForClientUpdateRequest : HttpGetRequestBuilderBase
    {
        protected override void BuildUrl()
        {
        }
    }

    public class TusCheckForClientUpdateResponse
    {
        /// <summary>
        /// Required.Always makes Json.NET throw during deserialization if this key, or either of
        /// the two below, is absent or null.
        /// </summary>
        [JsonProperty("latestVersion", Required = Required.Always)]
        public string LatestVersion { get; set; }

        [JsonProperty("latestVersionId", Required = Required.Always)]
        public int LatestVersionId { get; set; }

        [JsonProperty("url", Required = Required.Always)]
        public string Url { get; set; }
    }

    public class TusActivateLicenseRequest
    {
        public const string URI = "https://tus-api.example/tus/licenseActivation";

        /// <summary>
        /// None of these properties ignore nulls, so under default serializer settings any unset
        /// identifier is written as JSON null rather than left out.
        /// </summary>
        [JsonProperty("subscriptionId")]
        public string SubscriptionId { get; set; }

        [JsonProperty("licenseId")]
        public string LicenseId { get; set; }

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
    }

}
