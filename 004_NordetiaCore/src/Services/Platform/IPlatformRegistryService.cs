/*
 * Reads, writes and checks for string keys, each call scoped to either the current-user or the
 * local-machine RegistryLocation.
 */
namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// Platform-specific registry operations.
    /// </summary>
    public interface IPlatformRegistryService
    {
        void WriteString(RegistryLocation location, string key, string value);
        string ReadString(RegistryLocation location, string key);
        bool KeyExists(RegistryLocation location, string key);
    }
}
