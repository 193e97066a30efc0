/*
 * JSON body naming a user, a set of face ids and a subject. Newtonsoft leaves faces or subject out
 * when null, but always writes user.
 */
using Newtonsoft.Json;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
    internal class AddFacesRequest
    {
        [JsonProperty( "user" )]
        public string User { get; set; }

        [JsonProperty( "faces", NullValueHandling = NullValueHandling.Ignore )]
        public string[] FaceIds { get; set; }

        [JsonProperty( "subject", NullValueHandling = NullValueHandling.Ignore )]
        public string Subject { get; set; }
    }
}
