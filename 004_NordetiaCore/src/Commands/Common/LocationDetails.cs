/*
 * Captures an image's address parts and GPS coordinates in one immutable value, with a flag
 * telling whether any of them carries data.
 */
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common
{
    /// <summary>
    /// Presence probe for the optional location fields tracked on a
    /// <see cref="NordetiaImage"/>. Reports <see cref="Present"/>
    /// whenever <em>any</em> part (coordinates or any address component) has content.
    /// </summary>
    internal class LocationDetails
    {
        public bool Present { get; private set; }
        public string Country { get; private set; }
        public string Region { get; private set; }
        public string City { get; private set; }
        public string AddressLine { get; private set; }
        public double? Latitude { get; private set; }
        public double? Longitude { get; private set; }

        /// <summary>
        /// A null image yields all-null fields through the other constructor, so Present is false
        /// instead of the call throwing.
        /// </summary>
        public LocationDetails(NordetiaImage image)
            : this(image == null ? null : image.AddressCountry, image == null ? null : image.AddressRegion,
                image == null ? null : image.AddressCity, image == null ? null : image.AddressLine,
                image == null ? null : image.GpsLatLocation, image == null ? null : image.GpsLonLocation)
        {
        }

        public LocationDetails(string country, string region, string city, string addressLine, double? latitude, double? longitude)
        {
            // Whitespace-only text counts as absent, while a coordinate counts as soon as it has a
            // value, even 0.0. City "  " with everything else null gives false, but latitude 0
            // alone gives true.
            Present = latitude.HasValue || longitude.HasValue ||
                !string.IsNullOrWhiteSpace(country) || !string.IsNullOrWhiteSpace(region) ||
                !string.IsNullOrWhiteSpace(city) || !string.IsNullOrWhiteSpace(addressLine);
            Country = country;
            Region = region;
            City = city;
            AddressLine = addressLine;
            Latitude = latitude;
            Longitude = longitude;
        }
    }
}
