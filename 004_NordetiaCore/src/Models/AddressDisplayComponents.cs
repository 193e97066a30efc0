/*
 * Carries an address split into line, city, region and country strings.
 */
namespace Nordetia.Core.Models;

public class AddressDisplayComponents
{
    public string City { get; set; }

    public string Country { get; set; }

    public string AddressLine { get; set; }

    public string Region { get; set; }
}
