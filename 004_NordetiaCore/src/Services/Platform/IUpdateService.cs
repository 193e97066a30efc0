using System.Threading.Tasks;

namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// Service for checking application updates via the backend API.
    /// </summary>
    public interface IUpdateService
    {
        /// <summary>
        /// Checks if an update is available by querying the backend API.
        /// </summary>
        /// <returns>
        /// true if the latest version is greater than the current version;
        /// false if current version is up-to-date;
        /// null if the server cannot be reached.
        /// </returns>
        Task<bool?> IsUpdateAvailable();

        /// <summary>
        /// Returns a download URL for the latest installer in case an update is available
        /// </summary>
        /// <returns>
        /// Task string: download URL for the latest installer.
        /// </returns>
        Task<string> GetLatestInstallerUrl();
    }
}
