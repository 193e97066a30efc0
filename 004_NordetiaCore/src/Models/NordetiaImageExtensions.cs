/*
 * Formats an image's stored address as one comma-separated line, running from address line to
 * country.
 */
using Nordetia.Core.Utility;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models;

public static class NordetiaImageExtensions
{
    private static readonly string ADDRESS_DELIMITER = ", ";

    public static string ToFormattedLocation(this NordetiaImage o)
    {
        return StringUtilities.JoinIgnoreEmpty(ADDRESS_DELIMITER, o.AddressLine, o.AddressCity, o.AddressRegion, o.AddressCountry);
    }
}
