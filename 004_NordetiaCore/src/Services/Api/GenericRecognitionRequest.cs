/*
 * JSON body for recognition calls that names a user plus optional arrays of face, suspect and
 * subject ids. Null arrays are left out, while user is always written.
 */
using Newtonsoft.Json;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
    internal class GenericRecognitionRequest
    {
        [JsonProperty( "user" )]
        public string User { get; set; }

        [JsonProperty( "faces", NullValueHandling = NullValueHandling.Ignore )]
        public string[] FaceIds { get; set; }

        [JsonProperty( "suspects", NullValueHandling = NullValueHandling.Ignore )]
        public string[] Suspects { get; set; }

        [JsonProperty( "subjects", NullValueHandling = NullValueHandling.Ignore )]
        public string[] Subjects { get; set; }
    }
}
