using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Export
{
    /// <summary>
    /// Generates a self-contained HTML report with metadata for a set of photos.
    /// </summary>
    public interface IPhotoHtmlReportService
    {
        /// <summary>
        /// Writes the report for the given files to outputFilePath.
        /// </summary>
        Task GenerateReportAsync(IReadOnlyList<ImageFile> imageFiles, string outputFilePath);
    }
}
