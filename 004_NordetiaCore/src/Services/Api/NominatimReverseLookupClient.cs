/*
 * Reverse geocoding against the public Nominatim service. NominatimReverseLookupRequest turns a
 * latitude and longitude into an encoded query URL through the shared GET builder, and the
 * response and address classes map the JSON that comes back. NominatimAddress also offers
 * CoalescedCityName, which combines suburb, town and city with a comma separator.
 */
using System;
using Newtonsoft.Json;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using Nordetia.Core.Utility;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Builder class for reverse geocoding/address lookup https://nominatim.org/release-docs/latest/api/Reverse/
    /// </summary>
    public class NominatimReverseLookupRequest : HttpGetRequestBuilderBase
    {
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The base has no trailing '?', so the base constructor appends one before any parameters.
        /// </summary>
        private static readonly string BASE_URI = "https://nominatim.openstreetmap.org/reverse";

        public string Format { get; set; } = "json";

        /// <summary>
        /// Zoom defaults to 18 and is sent as the last parameter on every BuildUrl.
        /// </summary>
        public int Zoom { get; set; } = 18;

        public NominatimReverseLookupRequest() : base( BASE_URI )
        {
        }

        /// <summary>
        /// Both coordinates must be set before GetEncodedUrl; if either is null, BuildUrl throws
        /// ArgumentException.
        /// </summary>
        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        /// <summary>
        /// Parameters are added in the order lat, lon, format, zoom. For example, latitude 52.52
        /// and longitude 13.405 with the defaults give
        /// lat=52.52&amp;lon=13.405&amp;format=json&amp;zoom=18.
        /// </summary>
        protected override void BuildUrl()
        {
            if( Latitude != null && Longitude != null )
            {
                // Invariant formatting keeps a dot as the decimal separator. Under a culture such
                // as German, 52.52 would otherwise render as 52,52 and reach the server with a
                // comma.
                AddParameter( "lat", Latitude.Value.ToString( System.Globalization.NumberFormatInfo.InvariantInfo ) );
                AddParameter( "lon", Longitude.Value.ToString( System.Globalization.NumberFormatInfo.InvariantInfo ) );
            }
            else
            {
                // Thrown before any parameter is added, so the builder is left unchanged.
                throw new ArgumentException( "Latitude and Longitude are required for this request" );
            }

            AddParameter( "format", Format );
            AddParameter( "zoom", Zoom );
        }
    }

    /// <summary>
    /// Reverse Lookup response model https://nominatim.org/release-docs/latest/api/Reverse/
    /// </summary>
    public class NominatimReverseLookupResponse
    {
        [JsonProperty( "boundingbox", NullValueHandling = NullValueHandling.Ignore )]
        public System.Collections.Generic.IList<double> BoundingBox { get; set; }

        [JsonProperty( "osm_type", NullValueHandling = NullValueHandling.Ignore )]
        public string OsmType { get; set; }

        [JsonProperty( "osm_id", NullValueHandling = NullValueHandling.Ignore )]
        public string OsmId { get; set; }

        /// <summary>
        /// A JSON null or an absent lat or lon is ignored on read, which leaves 0, the same as a
        /// real zero coordinate.
        /// </summary>
        [JsonProperty( "lat", NullValueHandling = NullValueHandling.Ignore )]
        public double Latitude { get; set; }

        [JsonProperty( "lon", NullValueHandling = NullValueHandling.Ignore )]
        public double Longitude { get; set; }

        [JsonProperty( "display_name", NullValueHandling = NullValueHandling.Ignore )]
        public string DisplayName { get; set; }

        [JsonProperty( "place_id", NullValueHandling = NullValueHandling.Ignore )]
        public string PlaceId { get; set; }

        [JsonProperty( "address", NullValueHandling = NullValueHandling.Ignore )]
        public NominatimAddress Address { get; set; }

        public override string ToString()
        {
            // A null bounding box prints as <null>; otherwise the values are comma-joined, for
            // example 52.1,52.2,13.3,13.4.
            var boundingBoxString = BoundingBox == null ? "<null>" : string.Join( ",", BoundingBox );

            // Address is formatted through its own ToString, which NominatimAddress does not
            // override, so the type name appears rather than its fields.
            return string.Format(
                "[ boundingbox => [{0}], osm_type => {1}, osm_id => {2}, latitude => {3}, longitude => {4}, display_name => {5}, place_id => {6}, address => {7} ]",
                boundingBoxString,
                OsmType,
                OsmId,
                Latitude,
                Longitude,
                DisplayName,
                PlaceId,
                Address );
        }
    }

    /// <summary>
    /// Payload model for NominatimReverseLookupResponse
    /// </summary>
    public class NominatimAddress
    {
        /// <summary>
        /// Each address part is optional and stays null when its key is absent or null in the JSON.
        /// </summary>
        [JsonProperty( "house_number", NullValueHandling = NullValueHandling.Ignore )]
        public string HouseNumber { get; set; }

        [JsonProperty( "road", NullValueHandling = NullValueHandling.Ignore )]
        public string Road { get; set; }

        [JsonProperty( "neighbourhood", NullValueHandling = NullValueHandling.Ignore )]
        public string Neighbourhood { get; set; }

        [JsonProperty( "city_district", NullValueHandling = NullValueHandling.Ignore )]
        public string CityDistrict { get; set; }

        [JsonProperty( "suburb", NullValueHandling = NullValueHandling.Ignore )]
        public string Suburb { get; set; }

        [JsonProperty( "city", NullValueHandling = NullValueHandling.Ignore )]
        public string City { get; set; }

        [JsonProperty( "town", NullValueHandling = NullValueHandling.Ignore )]
        public string Town { get; set; }

        [JsonProperty( "state", NullValueHandling = NullValueHandling.Ignore )]
        public string State { get; set; }

        [JsonProperty( "postcode", NullValueHandling = NullValueHandling.Ignore )]
        public string PostalCode { get; set; }

        [JsonProperty( "country", NullValueHandling = NullValueHandling.Ignore )]
        public string Country { get; set; }

        [JsonProperty( "country_code", NullValueHandling = NullValueHandling.Ignore )]
        public string CountryCode { get; set; }

        /// <summary>
        /// Landmark keys (theme park, attraction, building and zoo) are mapped alongside the postal
        /// parts of the address.
        /// </summary>
        [JsonProperty( "theme_park", NullValueHandling = NullValueHandling.Ignore )]
        public string ThemePark { get; set; }

        [JsonProperty( "attraction", NullValueHandling = NullValueHandling.Ignore )]
        public string Attraction { get; set; }

        [JsonProperty( "building", NullValueHandling = NullValueHandling.Ignore )]
        public string Building { get; set; }

        [JsonProperty( "zoo", NullValueHandling = NullValueHandling.Ignore )]
        public string Zoo { get; set; }

        // no serializable but useful to get a City name
        [JsonIgnore]
        public string CoalescedCityName => StringUtilities.JoinIgnoreEmpty( ", ", Suburb, Town, City );
    }
}
