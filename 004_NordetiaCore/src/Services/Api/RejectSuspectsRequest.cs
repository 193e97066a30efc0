/*
 * JSON body for rejecting suspect matches: a user, a subject and the face ids to reject. A null
 * subject or a null face list is left out.
 */
using Newtonsoft.Json;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
    internal class RejectSuspectsRequest
    {
        [JsonProperty( "user" )]
        public string User { get; set; }

        [JsonProperty( "subject", NullValueHandling = NullValueHandling.Ignore )]
        public string Subject { get; set; }

        [JsonProperty( "faces", NullValueHandling = NullValueHandling.Ignore )]
        public string[] FaceIds { get; set; }
    }
}
