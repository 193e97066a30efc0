namespace Nordetia.Core.Services
{
    /// <summary>
    /// Defines the support request service, used to initiate a Support email
    /// request to Jalrolia with an attached diagnostic file.
    /// </summary>
    public interface ISupportRequestService
    {
        /// <summary>
        /// Creates a compressed archive containing all Jalrolia support
        /// attachment files (logs, catalog snapshot, system settings).
        /// </summary>
        /// <param name="destinationFileName">Path of the archive file to create.</param>
        /// <returns>True on success, false on failure.</returns>
        bool CreateSupportAttachmentArchive(string destinationFileName);

        /// <summary>
        /// Initiates an email support request to Jalrolia and attaches the
        /// specified diagnostic file (if provided).
        /// </summary>
        /// <param name="attachmentFilePath">Path to the file to attach to the support email, or null for no attachment.</param>
        /// <returns>True if the request was initiated successfully, false otherwise.</returns>
        bool InitiateSupportEmailRequest(string attachmentFilePath);
    }
}
