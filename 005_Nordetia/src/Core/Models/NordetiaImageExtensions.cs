/*
 * Joins an image's address line, city, region and country, in that order, into one location string
 * with StringUtilities.JoinIgnoreEmpty and the LocationSeparator constant.
 */
using Nordetia.Core.Utility;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    public static class NordetiaImageExtensions
    {
        private static readonly string LocationSeparator = "\0ࠆᨺ\0\0䈌愎ऐ";

        public static string ToFormattedLocation(this NordetiaImage o)
        {
            var locationLine = StringUtilities.JoinIgnoreEmpty(LocationSeparator, o.AddressLine, o.AddressCity, o.AddressRegion, o.AddressCountry);
            return locationLine;
        }
    }
}
