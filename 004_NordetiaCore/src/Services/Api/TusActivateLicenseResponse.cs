/*
 * Json.NET model for the activation id returned by the license activation endpoint.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    public class TusActivateLicenseResponse
    {
        [JsonProperty("activationId")]
        public string ActivationId { get; set; }
    }
}
