/*
 * Update-check response. Required.Always makes Json.NET throw during deserialization if
 * latestVersion, latestVersionId or url is missing or null.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    public class TusCheckForClientUpdateResponse
    {
        [JsonProperty("latestVersion", Required = Required.Always)]
        public string LatestVersion { get; set; }

        [JsonProperty("latestVersionId", Required = Required.Always)]
        public int LatestVersionId { get; set; }

        [JsonProperty("url", Required = Required.Always)]
        public string Url { get; set; }
    }
}
