/*
 * Tallies from an import or verification pass: total, successes, failures, a cancellation flag and
 * the target library.
 */
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Import
{
    public class ImageImportResult
    {
        public Library Library { get; set; }

        public int TotalImages { get; set; }

        public int CountSuccess { get; set; }

        public int CountFailure { get; set; }

        public bool IsCancelled { get; set; }
    }
}
