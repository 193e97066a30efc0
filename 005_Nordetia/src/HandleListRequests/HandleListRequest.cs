/*
 * JSON body carrying an array of handles under the "handles" key.
 */
namespace HandleListRequests
{
    using Newtonsoft.Json;

    internal class HandleListRequest
    {
        [JsonProperty("handles")]
        public string[] Handles { get; set; }
    }
}
