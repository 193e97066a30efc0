/*
 * Json.NET body for license activation, holding the subscription and license ids plus hardware
 * identifiers and OS version under the camelCase names below. URI keeps the activation endpoint
 * address next to the model.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    public class TusActivateLicenseRequest
    {
        public const string URI = "https://tus-api.vendor.example/tus/licenseActivation";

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
