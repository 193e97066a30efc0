/*
 * Request and reply models for a face template distribution query. The request names a user and an
 * optional target version that is omitted when null, and the reply's nested pairs are turned into
 * typed version and count records.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Nordetia.Repository.Models;
using System.Linq;

namespace Nordetia.Core.Services.Api
{
    internal class FaceTemplateDistributionRequest
    {
        [JsonProperty( "user" )]
        public string User { get; set; }

        [JsonProperty( "target_version", NullValueHandling = NullValueHandling.Ignore )]
        public int? TargetVersion { get; set; }
    }

    public class FaceTemplateVersionDistribution
    {
        public int TemplateVersion { get; set; }
        public int Count { get; set; }
    }

    public class FaceTemplateDistributionResponse
    {
        [JsonProperty( "distribution" )]
        public int[][] Distribution { get; set; }

        [JsonProperty( "faces" )]
        public string[] Faces { get; set; }

        [JsonProperty( "missing" )]
        public int Missing { get; set; }

        public List<FaceTemplateVersionDistribution> GetFaceTemplateDistributions()
        {
            // A null or empty distribution yields null rather than an empty list, so callers must
            // check for null.
            if( Distribution == null || !Distribution.Any() )
            {
                return null;
            }
            else
            {
                var distribution = new List<FaceTemplateVersionDistribution>();
                for( int i = 0; i < Distribution.Length; i++ )
                {
                    // Each inner array is read as [version, count]. For example, [[3, 120], [4,
                    // 5]] gives version 3 with count 120 and version 4 with count 5. An inner
                    // array shorter than two throws.
                    var result = new FaceTemplateVersionDistribution
                    {
                        TemplateVersion = Distribution[ i ][ 0 ],
                        Count = Distribution[ i ][ 1 ]
                    };

                    distribution.Add( result );
                }

                return distribution;
            }
        }
    }
}
