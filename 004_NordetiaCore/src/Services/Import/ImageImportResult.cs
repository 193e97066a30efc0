/*
 * Totals of one import run: the target library, the image counts and whether it was cancelled.
 */
namespace Nordetia.Core.Services.Import
{
    public class ImageImportResult
    {
        public Nordetia.Repository.Models.Library Library { get; set; } = null!;
        public int TotalImages { get; set; }
        public int CountSuccess { get; set; }
        public int CountFailure { get; set; }
        public bool IsCancelled { get; set; }
    }
}
