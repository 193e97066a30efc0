/*
 * JSON reply to an enqueue call, made of a job handle and a retry flag.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    internal class EnqueueImageResponse
    {
        [JsonProperty( "handle" )]
        public string Handle { get; set; }

        [JsonProperty( "retry" )]
        public bool Retry { get; set; }
    }
}
