using System.Threading.Tasks;
using Nordetia.Core.Services.Api;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Results use Nominatim types. Coordinates are decimal degrees, with latitude from -90 to 90
    /// and longitude from -180 to 180. One address query can return several matches.
    /// </summary>
    public interface ILocationApi
    {
        /// <summary>
        /// Converts the given coordinates (lat/long) into a location/address
        /// </summary>
        /// <param name="latitude">Latitude in decimal</param>
        /// <param name="longitude">Longitude in decimal</param>
        /// <returns>NominatimReverseLookupResponse containing address information</returns>
        Task<NominatimReverseLookupResponse> ReverseLookup(double latitude, double longitude);

        /// <summary>
        /// Attempts to convert an address into a geo coordinate or set of geo coordinates
        /// </summary>
        /// <param name="query">The address to convert</param>
        /// <returns>Collection of NominatimSearchResponseItem objects</returns>
        Task<System.Collections.Generic.IList<NominatimSearchResponseItem>> NormalizeAddress(string query);
    }
}
