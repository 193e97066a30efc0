/*
 * JSON body for queueing an image, with a user id, an image string or a URL, and an optional
 * rotation. Every member that is null is left out of the serialized JSON, so unset fields are
 * absent.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    internal class EnqueueImageRequest
    {
        [JsonProperty( "user", NullValueHandling = NullValueHandling.Ignore )]
        public string UserId { get; set; }

        [JsonProperty( "image", NullValueHandling = NullValueHandling.Ignore )]
        public string Image { get; set; }

        [JsonProperty( "url", NullValueHandling = NullValueHandling.Ignore )]
        public string Url { get; set; }

        [JsonProperty( "rotation", NullValueHandling = NullValueHandling.Ignore )]
        public int? Rotation { get; set; }
    }
}
