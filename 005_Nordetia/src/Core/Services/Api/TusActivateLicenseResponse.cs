/*
 * Maps a JSON "activationId" field onto a string property via Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    public class TusActivateLicenseResponse
    {
        [JsonProperty(PropertyName = "activationId")]
        public string ActivationId { get; set; }
    }
}
