namespace Nordetia.Core.Services.Imaging
{
    /// <summary>
    /// Exposes diagnostic info about the most recent image metadata write
    /// operation's IFD commit failure, if any.
    /// <para>
    /// Used by <c>ImageExportManager</c> to surface a user-visible warning
    /// and to write a categorized log line to Targeted.log. The warning
    /// fires once per process so a folder of unsupported RAW files does
    /// not flood the log/UI.
    /// </para>
    /// </summary>
    public interface IImageMetadataWriteFailureInfoProvider
    {
        /// <summary>
        /// Stable category identifier from
        /// <see cref="ImageMetadataWriteFailureCategory"/>, or null when the
        /// most recent commit attempt succeeded or has not yet been recorded.
        /// </summary>
        string LastWriteFailureCategory { get; }

        /// <summary>
        /// Inner write-error message string carried through from
        /// <c>ImageIfdMetadata.WriteErrorString</c>, or null when no failure
        /// has been recorded.
        /// </summary>
        string LastWriteFailureMessage { get; }

        /// <summary>
        /// Clears the recorded failure state. Subsequent
        /// <see cref="IImageMetadataWriter.CommitXMPInPlace"/>
        /// calls will re-evaluate.
        /// </summary>
        void ClearLastWriteFailure();
    }
}
