/*
 * Reply to an installation record, with a message and the installation count the service returns.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api.Models
{
    public class TusRecordInstallationResponse
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("installation-count")]
        public int InstallationCount { get; set; }
    }
}
