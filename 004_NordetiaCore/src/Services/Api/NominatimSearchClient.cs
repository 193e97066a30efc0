/*
 * Forward geocoding against Nominatim. NominatimSearchRequest turns a free-text query into an
 * encoded search URL through the shared GET builder, and NominatimSearchResponseItem maps one
 * entry of the returned results.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Builder class for forward geocoding/search https://nominatim.org/release-docs/latest/api/Search/
    /// </summary>
    public class NominatimSearchRequest : HttpGetRequestBuilderBase
    {
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private static readonly string BASE_URI = "https://nominatim.openstreetmap.org/search.php";

        public string Format { get; set; } = "json";

        /// <summary>
        /// Limit 1 asks for at most one result and DeDupe 1 turns on duplicate removal; both are
        /// sent as integers.
        /// </summary>
        public int Limit { get; set; } = 1;

        public int DeDupe { get; set; } = 1;

        public NominatimSearchRequest() : base( BASE_URI )
        {
        }

        public string Query { get; set; }

        /// <summary>
        /// AddressDetails defaults to 0 and is always sent; setting it to 1 asks for the address
        /// object.
        /// </summary>
        public int AddressDetails { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// For example, the query "New York" with the defaults builds
        /// q=New+York&amp;format=json&amp;limit=1&amp;dedupe=1&amp;addressdetails=0, because spaces
        /// are encoded as '+'.
        /// </summary>
        protected override void BuildUrl()
        {
            // A null or empty query throws before any parameter is added, leaving the builder
            // untouched. A query made only of whitespace passes this check.
            if( string.IsNullOrEmpty( Query ) )
            {
                throw new ArgumentException( "Query parameter required for this request" );
            }

            AddParameter( "q", Query );
            AddParameter( "format", Format );
            AddParameter( "limit", Limit );
            AddParameter( "dedupe", DeDupe );
            AddParameter( "addressdetails", AddressDetails );
        }
    }

    /// <summary>
    /// Response model from Nominatim Search response
    /// https://nominatim.org/release-docs/latest/api/Search/
    /// </summary>
    [JsonObject]
    public class NominatimSearchResponseItem
    {
        [JsonProperty( "boundingbox", NullValueHandling = NullValueHandling.Ignore )]
        public System.Collections.Generic.IList<double> BoundingBox { get; set; }

        [JsonProperty( "osm_type", NullValueHandling = NullValueHandling.Ignore )]
        public string OsmType { get; set; }

        [JsonProperty( "osm_id", NullValueHandling = NullValueHandling.Ignore )]
        public string OsmId { get; set; }

        /// <summary>
        /// A JSON null or an absent coordinate leaves 0 here.
        /// </summary>
        [JsonProperty( "lat", NullValueHandling = NullValueHandling.Ignore )]
        public double Latitude { get; set; }

        [JsonProperty( "lon", NullValueHandling = NullValueHandling.Ignore )]
        public double Longitude { get; set; }

        [JsonProperty( "display_name", NullValueHandling = NullValueHandling.Ignore )]
        public string DisplayName { get; set; }

        [JsonProperty( "place_id", NullValueHandling = NullValueHandling.Ignore )]
        public string PlaceId { get; set; }

        [JsonProperty( "class", NullValueHandling = NullValueHandling.Ignore )]
        public string Class { get; set; }

        [JsonProperty( "type", NullValueHandling = NullValueHandling.Ignore )]
        public string Type { get; set; }

        /// <summary>
        /// Address stays null unless the reply includes an address object.
        /// </summary>
        [JsonProperty( "address", NullValueHandling = NullValueHandling.Ignore )]
        public NominatimAddress Address { get; set; }
    }
}
