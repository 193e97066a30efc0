/*
 * Adds a ResourceManager string lookup that does not throw.
 */
using System.Resources;

namespace Nordetia.ViewModels
{
    internal static class ResourceExtensions
    {
        public static string GetStringSafe(this ResourceManager res, string name)
        {
            var resx = (string) null;
            try
            {
                resx = res.GetString(name);
                // A null or empty result, or any exception from the lookup, gives a marker text
                // naming the missing key.
                if (string.IsNullOrEmpty(resx))
                    resx = $"MISSING RESOURCE KEY: {name}";
            }
            catch
            {
                resx = $"MISSING RESOURCE KEY: {name}";
            }

            return resx;
        }
    }
}
