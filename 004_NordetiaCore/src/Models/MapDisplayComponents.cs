using Nordetia.Core.Services.Api;
using Nordetia.Core.Utility;
using System;

namespace Nordetia.Core.Models
{
    /// <summary>
    /// Location data ready for display, built from image address metadata or from a Nominatim
    /// search or reverse-lookup result. Instances are created only through the static factories.
    /// </summary>
    public class MapDisplayComponents
    {
        private static readonly string DELIMITER = ", ";

        public string NormalizedLocation { get; private set; } // nominatim 'display name'. Like Tagthat 'Location'
        public AddressDisplayComponents Address { get; private set; }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>
        /// Lat1/Lat2 and Lon1/Lon2 are copied straight from the Nominatim bounding box, indexes 0
        /// to 3, in that order.
        /// </summary>
        public double BoundingBoxLat1  { get; private set; }
        public double BoundingBoxLat2  { get; private set; }
        public double BoundingBoxLon1  { get; private set; }
        public double BoundingBoxLon2  { get; private set; }

        public double Width { get; private set; }
        public double Height { get; private set; }
        /// <summary>
        /// Callers may change Zoom after construction; every factory leaves it at 10.
        /// </summary>
        public int Zoom { get; set; } = 10; // default to the lowest-res

        private MapDisplayComponents() { /* only constructed by one of the statics below */ }

        public static MapDisplayComponents FromImageAddress(Imaging.Metadata.Address address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            // Latitude and longitude are NaN because a bare address carries no coordinates.
            // Callers must test with double.IsNaN, since NaN never compares equal to anything,
            // including itself. The zero width and height mark that there is no extent either.
            return new MapDisplayComponents
            {
                Latitude = double.NaN,
                Longitude = double.NaN,
                Address = new AddressDisplayComponents
                {
                    City = address.City,
                    AddressLine = address.AddressLine,
                    Country = address.Country,
                    Region = address.Region
                },
                Width = 0,
                Height = 0
            };
        }

        /// <summary>
        /// Assumes item.BoundingBox has at least four entries and that item.Address is non-null;
        /// otherwise this throws.
        /// </summary>
        public static MapDisplayComponents FromNominatimSearchResponseItem(NominatimSearchResponseItem item)
        {
            var mdc = new MapDisplayComponents 
            { 
                Latitude = item.Latitude,
                Longitude = item.Longitude,
                BoundingBoxLat1 = item.BoundingBox[0],
                BoundingBoxLat2 = item.BoundingBox[1],
                BoundingBoxLon1 = item.BoundingBox[2],
                BoundingBoxLon2 = item.BoundingBox[3],

                NormalizedLocation = GetNormalizedLocation(item),
                Address = new AddressDisplayComponents
                {
                    City = item.Address.CoalescedCityName,
                    AddressLine = ParseAddressLine(item.Address),
                    Country = item.Address.Country,
                    Region = item.Address.State
                },
                
                Width = item.BoundingBox[3] - item.BoundingBox[2],
                Height = item.BoundingBox[1] - item.BoundingBox[0]
            };

            return mdc;
        }

        /// <summary>
        /// This function creates a string that appears as the 'Location' in Tagthat web api, which represents a joining of the most
        /// appropriate/relevant location strings from the Nominatim API search response item. Sometimes the value provided in the Nominatim 'display-name'
        /// value contains extraneous information before the desired value, so this creates a more-constant value that can be used to validate
        /// the 'location' has changed from one image to another when seeking map metadata.
        /// </summary>
        /// <returns>
        /// AddressLine, City, Region, and Country joined by a delimiter, with empty components excluded.
        /// </returns>
        public static string GetNormalizedLocation(NominatimSearchResponseItem item)
        {
            // Empty parts are dropped so that no doubled delimiters appear. Because this string is
            // compared between images to detect a location change, changing the parts or their
            // order changes that comparison.
            return StringUtilities.JoinIgnoreEmpty(DELIMITER, new object[] { ParseAddressLine(item.Address), item.Address.CoalescedCityName, item.Address.State, item.Address.Country });
        }

        /// <summary>
        /// Unlike the search factory, this one uses the Nominatim display name as
        /// NormalizedLocation as it stands, with no normalisation.
        /// </summary>
        public static MapDisplayComponents FromNominatimReverseLookupResponse(NominatimReverseLookupResponse item)
        {
            var mdc = new MapDisplayComponents
            {
                Latitude = item.Latitude,
                Longitude = item.Longitude,
                BoundingBoxLat1 = item.BoundingBox[0],
                BoundingBoxLat2 = item.BoundingBox[1],
                BoundingBoxLon1 = item.BoundingBox[2],
                BoundingBoxLon2 = item.BoundingBox[3],

                NormalizedLocation = item.DisplayName,
                Address = new AddressDisplayComponents
                {
                    City = item.Address.CoalescedCityName,
                    AddressLine = ParseAddressLine(item.Address),
                    Country = item.Address.Country,
                    Region = item.Address.State
                },

                Width = item.BoundingBox[3] - item.BoundingBox[2],
                Height = item.BoundingBox[1] - item.BoundingBox[0]
            };

            return mdc;
        }

        // builds the components from known coordinates combined with an address taken from the image
        public static MapDisplayComponents FromImageAddressAndCoordinates(double latitude, double longitude, Imaging.Metadata.Address address)
        {
            // The fixed 0.005 x 0.002 degree extent gives the map a small default area around the
            // known point. Unlike FromImageAddress, a null address is not checked and throws a
            // NullReferenceException.
            return new MapDisplayComponents
            {
                Latitude = latitude,
                Longitude = longitude,
                Address = new AddressDisplayComponents
                {
                    City = address.City,
                    AddressLine = address.AddressLine,
                    Country = address.Country,
                    Region = address.Region
                },
                Width = 0.005,
                Height = 0.002
            };
        }

        // Nominatim built the following address doc with a bunch of fields that are
        // at best, too-granular, at worst only sometimes populated with marginal-quality values
        // so we are going to try to use certain fields while avoiding some others.
        static string ParseAddressLine(NominatimAddress address)
        {
            // mimics the Tagthat website's location string creation approach
            return (string.IsNullOrEmpty(address.HouseNumber) ? string.Empty : address.HouseNumber) + " "
                + (string.IsNullOrEmpty(address.Building) ? string.Empty : address.Building + DELIMITER)
                + (string.IsNullOrEmpty(address.ThemePark) ? string.Empty : address.ThemePark + DELIMITER)
                + (string.IsNullOrEmpty(address.Attraction) ? string.Empty : address.Attraction + DELIMITER)
                + (string.IsNullOrEmpty(address.Zoo) ? string.Empty : address.Zoo + DELIMITER)
                + address.Road;
        }
    }

}
