/*
 * JSON status of one job: its handle, a status text, a reason and an array of detected faces.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    public class JobStatusResponse
    {
        [JsonProperty( "handle" )]
        public string Handle { get; set; }

        [JsonProperty( "status" )]
        public string Status { get; set; }

        [JsonProperty( "reason" )]
        public string Reason { get; set; }

        [JsonProperty( "faces" )]
        public DetectedFace[] Faces { get; set; }
    }
}
