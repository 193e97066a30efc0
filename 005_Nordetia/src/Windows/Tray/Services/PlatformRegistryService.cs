/*
 * Reads and writes string values under one fixed application subkey, in either the local-machine
 * hive or the current-user hive. Every read opens the subkey read-only through GetRegistryKey and
 * disposes it afterwards; writes create the subkey when it is missing.
 */
using System.Runtime.CompilerServices;

using Microsoft.Win32;

using Nordetia.Core.Services.Platform;

namespace Nordetia.Windows.Tray.Services
{
    public class PlatformRegistryService : IPlatformRegistryService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool KeyExists(RegistryLocation location, string key)
        {
            using (var rk = GetRegistryKey(location))
            {
                if (rk == null)
                {
                    return false;
                }

                return rk.GetValue(key) != null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ReadString(RegistryLocation location, string key)
        {
            using (var rk = GetRegistryKey(location))
            {
                if (rk == null)
                {
                    return string.Empty;
                }

                // A missing value falls back to empty; a value stored with a non-string type makes
                // the cast throw.
                return (string) rk.GetValue(key, string.Empty);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteString(RegistryLocation location, string key, string value)
        {
            // Null or empty values are ignored, so an existing value cannot be cleared through
            // this method.
            if(string.IsNullOrEmpty(value))
            {
                return;
            }

            // Any location other than LocalMachine maps to CurrentUser.
            var registryHive = location == RegistryLocation.LocalMachine
                ? Registry.LocalMachine
                : Registry.CurrentUser;

            // CreateSubKey opens the subkey for writing and creates it if it is missing.
            using (var rk = registryHive.CreateSubKey(ConfigNames.RegistryKey.WindowsTray))
            {
                rk.SetValue(key, value, RegistryValueKind.String);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        RegistryKey GetRegistryKey(RegistryLocation location)
        {
            var registryHive = location == RegistryLocation.LocalMachine
                ? Registry.LocalMachine
                : Registry.CurrentUser;

            // Returns null when the subkey does not exist; callers dispose the returned key.
            return registryHive.OpenSubKey(ConfigNames.RegistryKey.WindowsTray);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlatformRegistryService()
        {
        }
    }
}
