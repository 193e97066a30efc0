/*
 * JSON body for an image request; any property left null is omitted from the output.
 */
namespace ImageRequests
{
    using Newtonsoft.Json;

    internal class ImageRequest
    {
        [JsonProperty("user", NullValueHandling = NullValueHandling.Ignore)]
        public string UserId { get; set; }

        [JsonProperty("image", NullValueHandling = NullValueHandling.Ignore)]
        public string Image { get; set; }

        [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]
        public string Url { get; set; }

        /// <summary>
        /// Nullable, so an unset rotation is omitted instead of being sent as 0.
        /// </summary>
        [JsonProperty("rotation", NullValueHandling = NullValueHandling.Ignore)]
        public int? Rotation { get; set; }
    }
}
