/*
 * JSON body carrying a user and an optional threshold; a null threshold is omitted from the JSON.
 */
using Newtonsoft.Json;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
    internal class ThresholdRequest
    {
        [JsonProperty( "user" )]
        public string User { get; set; }

        [JsonProperty( "threshold", NullValueHandling = NullValueHandling.Ignore )]
        public float? Threshold { get; set; }
    }
}
