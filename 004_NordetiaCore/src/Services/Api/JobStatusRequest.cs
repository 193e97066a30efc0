/*
 * JSON body listing the job handles whose status is being queried.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    internal class JobStatusRequest
    {
        [JsonProperty( "handles" )]
        public string[] Handles { get; set; }
    }
}
