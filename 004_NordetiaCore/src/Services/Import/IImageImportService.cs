using System;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Import
{
    /// <summary>
    /// Service for importing images from various sources into a library
    /// </summary>
    public interface IImageImportService
    {
        /// <summary>
        /// Raised after an imported image has been persisted.
        /// </summary>
        event EventHandler ImageImported;
        /// <summary>
        /// Import all images from a provider into a library
        /// </summary>
        /// <param name="library">Target library</param>
        /// <param name="provider">Import provider (Jalrolia, Google Takeout, etc.)</param>
        /// <param name="token">Cancellation token to abort import.</param>
        Task<ImageImportResult> ExecuteImport(Library library, IImageImportProvider provider, CancellationToken token);

        /// <summary>
        /// Verify the import counts for a given provider
        /// </summary>
        /// <param name="libraryPath">Path to the library root</param>
        /// <param name="provider">The Import Provider being used for this import</param>
        ImageImportResult VerifyImport(string libraryPath, IImageImportProvider provider);
    }
}
