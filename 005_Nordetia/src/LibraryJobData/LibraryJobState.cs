/*
 * Holds the per-job state that the library scan job reads to find its library.
 */
namespace LibraryJobData
{
    internal class LibraryJobState
    {
        /// <summary>
        /// If no library has this id, the scan job logs a warning and stops.
        /// </summary>
        public long LibraryId { get; set; }
    }
}
