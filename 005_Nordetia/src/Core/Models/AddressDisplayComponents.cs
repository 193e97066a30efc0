/*
 * Holds an address split into city, country, address line and region strings for display.
 */
namespace Nordetia.Core.Models
{
    public class AddressDisplayComponents
    {
        public string City { get; set; }
        public string Country { get; set; }
        public string AddressLine { get; set; }
        public string Region { get; set; }
    }
}
