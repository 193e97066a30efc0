/*
 * Reads, writes and checks string values by key in the current-user or local-machine location
 * chosen through RegistryLocation.
 */
namespace Nordetia.Core.Services.Platform
{
    public enum RegistryLocation
    {
        CurrentUser, LocalMachine
    }

    public interface IPlatformRegistryService
    {
        void WriteString(RegistryLocation location, string key, string value);
        string ReadString(RegistryLocation location, string key);
        bool KeyExists(RegistryLocation location, string key);
    }
}
