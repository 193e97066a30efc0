/*
 * JSON model of a recognition threshold setting: a min and a max, the current threshold value and
 * a dynamic flag.
 */
using Nordetia.Repository.Models;
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    public class FaceRecognitionApiThreshold
    {
        [JsonProperty( "min" )]
        public float Min { get; set; }

        [JsonProperty( "max" )]
        public float Max { get; set; }

        [JsonProperty( "threshold" )]
        public float Threshold { get; set; }

        [JsonProperty( "dynamic" )]
        public bool Dynamic { get; set; }
    }
}
