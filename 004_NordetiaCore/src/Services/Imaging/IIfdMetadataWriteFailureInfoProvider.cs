namespace Nordetia.Core.Services.Imaging
{
    /// <summary>
    /// Exposes diagnostic info about the most recent IFD metadata commit failure, if any.
    /// </summary>
    public interface IIfdMetadataWriteFailureInfoProvider
    {
        /// <summary>
        /// Category of the most recent failure, or null when none has been recorded.
        /// </summary>
        string LastWriteFailureCategory { get; }

        /// <summary>
        /// Message of the most recent failure, or null when none has been recorded.
        /// </summary>
        string LastWriteFailureMessage { get; }

        /// <summary>
        /// Clears the recorded failure state.
        /// </summary>
        void ClearLastWriteFailure();
    }
}
