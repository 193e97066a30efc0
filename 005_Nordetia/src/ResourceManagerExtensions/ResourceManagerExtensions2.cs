/*
 * Looks up a string resource by key and, when the lookup returns null or empty or throws, returns
 * the key behind LibraryResources.MissingStringResourcePrefix instead, so a missing entry still
 * shows a readable marker.
 */
using System;
using System.Text;
using System.Resources;
using Nordetia.Windows.Tray;

namespace ResourceManagerExtensions
{
    static class ResourceManagerExtensions2
    {
        public static string GetStringOrFallback(this ResourceManager resourceManager, string key)
        {
            string value = null;
            try
            {
                value = resourceManager.GetString(key);
                if (String.IsNullOrEmpty(value))
                {
                    value = LibraryResources.MissingStringResourcePrefix + key;
                }
            }
            catch
            {
                // Any exception from GetString is swallowed and gives the same fallback as an
                // empty value.
                value = LibraryResources.MissingStringResourcePrefix + key;
            }

            return value;
        }
    }
}
