/*
 * JSON body asking to merge the listed subjects into one target subject for a user. A null subject
 * list or a null target is omitted.
 */
using Newtonsoft.Json;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
    internal class MergeSubjectsRequest
    {
        [JsonProperty( "user" )]
        public string User { get; set; }

        [JsonProperty( "subjects", NullValueHandling = NullValueHandling.Ignore )]
        public string[] Subjects { get; set; }

        [JsonProperty( "subject", NullValueHandling = NullValueHandling.Ignore )]
        public string ToSubject { get; set; }
    }
}
