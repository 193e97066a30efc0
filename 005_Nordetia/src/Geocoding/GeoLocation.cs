/*
 * Holds one geocoding result: street, city, region, a full address line and coordinates. All of it
 * is set once in the constructor, since every setter is private.
 */
using System.Collections.Generic;

namespace Geocoding
{
    internal class GeoLocation
    {
        private bool _isLocated;
        private string _street;
        private string _city;
        private string _region;

        public bool GetIsLocated() => _isLocated;
        private void SetIsLocated(bool value) => _isLocated = value;

        public string GetStreet() => _street;
        private void SetStreet(string value) => _street = value;

        public string GetCity() => _city;
        private void SetCity(string value) => _city = value;

        public string GetRegion() => _region;
        private void SetRegion(string value) => _region = value;

        public string AddressLine { get; private set; }
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public GeoLocation(string street, string city, string region,
            string addressLine, double? latitude, double? longitude)
        {
            // Located only when both coordinates are present.
            SetIsLocated(latitude.HasValue && longitude.HasValue);
            SetStreet(street);
            SetCity(city);
            SetRegion(region);
            AddressLine = addressLine;
            // A missing coordinate becomes 0. For example, latitude 59.3 with a null longitude
            // gives Longitude 0 and GetIsLocated false, so check GetIsLocated before using the
            // coordinates.
            this.Latitude = latitude.GetValueOrDefault();
            this.Longitude = longitude.GetValueOrDefault();
        }
    }
}
