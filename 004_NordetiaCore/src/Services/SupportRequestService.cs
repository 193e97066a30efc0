/*
 * Turns the logs package into a support email. One call builds the log archive. The other wraps an
 * archive file as an attachment of an HTML message, saves it as an .eml file in the local data
 * folder and hands that file to the platform to open. Failures come back as false with the error
 * logged.
 */
using System.IO;
using System.Net.Mail;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;

namespace Nordetia.Core.Services
{
    public class SupportRequestService : ServiceBase, ISupportRequestService
    {
        private readonly IPlatformServices platformServices;
        private readonly IDiagnosticPackageService diagnosticPackageService;

        public SupportRequestService(IPlatformServices platformServices, IDiagnosticPackageService diagnosticPackageService)
            : base("SupportRequestService")
        {
            this.platformServices = platformServices;
            this.diagnosticPackageService = diagnosticPackageService;
        }

        public bool CreateSupportAttachmentArchive(string destinationFileName)
        {
            // Blocks the calling thread until the thread-pool archive task finishes, so callers
            // get a plain bool.
            return diagnosticPackageService.CreateLogsArchive(destinationFileName).GetAwaiter().GetResult();
        }

        public bool InitiateSupportEmailRequest(string attachmentFilePath)
        {
            Logger.Debug("InitiateSupportEmailRequest() Begin");
            try
            {
                // Any exception from building, saving or launching the message is caught below and
                // turns into a false result.
                var message = new MailMessage();

                // Specify the originating email...
                message.From = new MailAddress("app@snapmark.example");

                // Specify the destination email...
                message.To.Add(new MailAddress("support@snapmark.example"));

                // Specify the subject...
                message.Subject = "Snapmark Support Request";

                // Must allow use of HTML for message...
                message.IsBodyHtml = true;

                // Content of message...
                message.Body = "Attached to this email are the application log files. <br>" +
                               "If you are able, please add some additional explanatory text about your " +
                               "particular issue below the dashed line at the bottom of this email.<br><br>" +
                               "Sincerly, <br>The Snapmark Team<br><br>" +
                               "==================================================================================================";

                // Attach the log file...
                message.Attachments.Add(new Attachment(attachmentFilePath));

                // Save the email to the local data folder...
                var destinationFolderPath = Path.Combine(platformServices.LocalDataFolder, "support_msg.eml");
                // A previous support message at the same fixed path is removed before the new one
                // is saved.
                if (File.Exists(destinationFolderPath))
                    IOUtilities.DeleteFile(destinationFolderPath, 5);

                MailUtility.Save(message, destinationFolderPath, true);

                // Start the default mail program with the email...
                platformServices.StartExternalProcess(destinationFolderPath, null);
                // True only means StartExternalProcess returned without throwing, not that an
                // email was sent.
                return true;
            }
            catch (System.Exception exception)
            {
                Logger.Error(exception, "An unexpected error occurred while initating the SupportEmailRequest");
                return false;
            }
        }
    }
}
