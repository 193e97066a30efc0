/*
 * JSON body naming a user and an optional timeout; the timeout is left out of the JSON when null.
 */
using Newtonsoft.Json;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
    internal class WaitForChangesRequest
    {
        [JsonProperty( "user" )]
        public string User { get; set; }

        [JsonProperty( "timeout", NullValueHandling = NullValueHandling.Ignore )]
        public int? Timeout { get; set; }
    }
}
