/*
 * Newtonsoft.Json shapes for a job status reply, holding the job handle, a status string, a reason
 * and detected faces with box, identifier and quality.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    public class JobStatusResponse
    {
        [JsonProperty("handle")] public string Handle { get; set; }
        /// <summary>
        /// Only DONE makes ImageFaceDetectionResult read Faces.
        /// </summary>
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("reason")] public string Reason { get; set; }
        [JsonProperty("faces")] public DetectedFace[] Faces { get; set; }
    }

    public class DetectedFace
    {
        /// <summary>
        /// Indices 0 to 4 become center x, center y, width, height and rotation.
        /// </summary>
        [JsonProperty("box")] public float[] BoxArray { get; set; }
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("quality")] public float Quality { get; set; }
    }
}
