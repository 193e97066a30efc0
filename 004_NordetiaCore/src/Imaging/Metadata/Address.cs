namespace Nordetia.Core.Imaging.Metadata
{
    /// <summary>
    /// A postal address as image metadata stores it (IPTC location created/shown): street or
    /// sublocation line, city, region (province or state) and country.
    /// </summary>
    public class Address
    {
        public string AddressLine { get; set; }

        public string City { get; set; }

        public string Region { get; set; }

        public string Country { get; set; }

        /// <summary>
        /// True when no field holds text.
        /// </summary>
        public bool Empty =>
            string.IsNullOrWhiteSpace(AddressLine)
            && string.IsNullOrWhiteSpace(City)
            && string.IsNullOrWhiteSpace(Region)
            && string.IsNullOrWhiteSpace(Country);
    }
}
