using System.Threading.Tasks;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Defines the diagnostic package service, used to generate diagnostic
    /// archives that can be sent to Jalrolia Support for troubleshooting.
    /// </summary>
    public interface IDiagnosticPackageService
    {
        /// <summary>
        /// Creates a compressed archive containing the application log files.
        /// </summary>
        /// <param name="destinationFileName">Path of the archive file to create.</param>
        /// <returns>True on success, false on failure.</returns>
        Task<bool> CreateLogsArchive(string destinationFileName);

        /// <summary>
        /// Creates a compressed archive containing a snapshot of the catalog
        /// database and associated diagnostic files (index, settings, version).
        /// </summary>
        /// <param name="destinationFileName">Path of the archive file to create.</param>
        /// <returns>True on success, false on failure.</returns>
        Task<bool> CreateCatalogSnapshotArchive(string destinationFileName);

        /// <summary>
        /// Estimates the total uncompressed size, in bytes, of the application
        /// log files that would be included in a logs diagnostic package.
        /// </summary>
        long EstimateLogsSizeBytes();

        /// <summary>
        /// Estimates the total uncompressed size, in bytes, of the catalog, full the
        /// index, and system settings database files that would be included in a 
        /// catalog snapshot diagnostic package.
        /// </summary>
        long EstimateCatalogSizeBytes();
    }
}
