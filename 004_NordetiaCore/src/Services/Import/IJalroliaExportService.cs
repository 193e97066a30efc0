using System.Threading;

namespace Nordetia.Core.Services.Import
{
    /// <summary>
    /// Service for creating and managing Jalrolia export XML files within libraries.
    /// Jalrolia is a legacy image viewer application.
    /// </summary>
    public interface IJalroliaExportService
    {
        /// <summary>
        /// Creates an export XML file for the specified library root path.
        /// </summary>
        /// <param name="rootPath">The library root directory path</param>
        void CreateExportXMLFile(string rootPath);

        /// <summary>
        /// Creates an export XML file for the specified library root path with cancellation support.
        /// </summary>
        /// <param name="rootPath">The library root directory path</param>
        /// <param name="token">Cancellation token to abort the export</param>
        void CreateExportXMLFile(string rootPath, CancellationToken token);

        /// <summary>
        /// Deletes the library XML file if it exists at the specified path.
        /// </summary>
        /// <param name="rootPath">The library root directory path</param>
        /// <returns>True if file was deleted successfully, false if file didn't exist or error occurred</returns>
        bool DeleteLibraryXmlFile(string rootPath);
    }
}
