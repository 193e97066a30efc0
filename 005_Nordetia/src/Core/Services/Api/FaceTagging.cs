/*
 * Holds a JSON response that counts face templates per template version, plus face identifiers and
 * a missing count, and turns its raw pairs into typed entries.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    public class FaceTemplateVersionDistribution
    {
        public int TemplateVersion { get; set; }
        public int Count { get; set; }
    }

    public class FaceTemplateDistributionResponse
    {
        [JsonProperty("distribution")]
        public int[][] Distribution { get; set; }

        [JsonProperty("faces")]
        public string[] Faces { get; set; }

        [JsonProperty("missing")]
        public int Missing { get; set; }

        public List<FaceTemplateVersionDistribution> GetFaceTemplateDistributions()
        {

            // Null or empty input gives null rather than an empty list; a pair such as [3, 12]
            // becomes version 3 with count 12.
            return Distribution?.Any() != true ? null :
                Distribution.Select(d => new FaceTemplateVersionDistribution { TemplateVersion = d[0], Count = d[1] }).ToList();

        }
    }
}
