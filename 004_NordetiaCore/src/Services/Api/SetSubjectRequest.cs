/*
 * JSON body for assigning faces or subjects to a target subject for a user. Every optional member,
 * including the nullable delete_empty flag, is dropped from the JSON when null, so unset means
 * absent rather than false.
 */
using Newtonsoft.Json;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
    internal class SetSubjectRequest
    {
        [JsonProperty( "user" )]
        public string User { get; set; }

        [JsonProperty( "faces", NullValueHandling = NullValueHandling.Ignore )]
        public string[] FaceIds { get; set; }

        [JsonProperty( "subjects", NullValueHandling = NullValueHandling.Ignore )]
        public string[] Subjects { get; set; }

        [JsonProperty( "delete_empty", NullValueHandling = NullValueHandling.Ignore )]
        public bool? DeleteEmpty { get; set; }

        [JsonProperty( "subject", NullValueHandling = NullValueHandling.Ignore )]
        public string ToSubject { get; set; }
    }
}
