/*
 * Holds low-level settings read from or written as JSON: an optional thread count and SIMD flag,
 * plus nested detection and recognition settings under snake_case keys.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Sdk
{
    public class LowLevelConfigModel
    {
        [JsonProperty("num_threads")]
        public int? NumThreads { get; set; }

        [JsonProperty("use_simd")]
        public bool? UseSimd { get; set; }

        [JsonProperty("detection")]
        public LowLevelConfigDetectionModel Detection { get; set; }

        [JsonProperty("recognition")]
        public LowLevelConfigRecognitionModel Recognition { get; set; }
    }
}
