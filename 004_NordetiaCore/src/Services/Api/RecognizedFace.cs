/*
 * JSON model of one recognition outcome, linking a face id to its cluster, suspect and subject ids
 * as plain strings.
 */
using Nordetia.Repository.Models;
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    public class RecognizedFace
    {
        [JsonProperty( "face" )]
        public string FaceId { get; set; }

        [JsonProperty( "cluster" )]
        public string Cluster { get; set; }

        [JsonProperty( "suspect" )]
        public string Suspect { get; set; }

        [JsonProperty( "subject" )]
        public string Subject { get; set; }
    }
}
