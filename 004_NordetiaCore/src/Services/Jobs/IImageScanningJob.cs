namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// A scanning job carries the library, the scan kind and the target path the queue needs.
    /// </summary>
    public interface IImageScanningJob : IJob
    {
        /// <summary>
        /// The library to which this job applies
        /// </summary>
        long LibraryId { get; }

        /// <summary>
        /// image scan or directory scan, if true, directory scan, else, image scan
        /// </summary>
        bool IsDirectoryScan { get; }

        /// <summary>
        /// The folder to scan, if null the job will default to the root folder in the library
        /// </summary>
        string Path { get; }
    }
}
