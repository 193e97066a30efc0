/*
 * JSON model of one detected face: a raw box array, an id and a quality score, which
 * FaceDetectionResult.FromDetectedFace converts.
 */
using Nordetia.Repository.Models;
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    public class DetectedFace
    {
        [JsonProperty( "box" )]
        public float[] BoxArray { get; set; }

        [JsonProperty( "id" )]
        public string Id { get; set; }

        [JsonProperty( "quality" )]
        public float Quality { get; set; }
    }
}
