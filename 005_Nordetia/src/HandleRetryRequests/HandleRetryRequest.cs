/*
 * JSON body pairing one handle with a retry flag, serialized as "handle" and "retry".
 */
namespace HandleRetryRequests
{
    using Newtonsoft.Json;

    internal class HandleRetryRequest
    {
        [JsonProperty("handle")]
        public string Handle { get; set; }

        [JsonProperty("retry")]
        public bool Retry { get; set; }
    }
}
