using MvvmCross;
using System;
using System.Reflection;
using System.Net.Mail;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;


namespace Nordetia.Core.Services
{
    // Service to manager application support functions, such as creating the support email and archive
    public class SupportRequestService : ServiceBase, ISupportRequestService
    {
        // Platform services
        IPlatformServices _platformServices;

        // Create the support attachment archive from system resources
        public bool CreateSupportAttachmentArchive(string destinationFileName)
        {
            Logger.Debug("In CreateSupportAttachmentArchive for file <" + destinationFileName + ">.");
            Logger.Debug("Assembly version: {0}", Assembly.GetExecutingAssembly().GetName().Version);
            // The archive is built from a fixed NordetiaSupport folder under the user's temp path,
            // so everything in it is wiped before and after each run.
            var supportAttachmentArchiveFolder = Path.GetTempPath();
			supportAttachmentArchiveFolder = Path.Combine(supportAttachmentArchiveFolder, "NordetiaSupport");

            // Always delete any existing support attachment archive folder materials
            var supportAttachmentArchiveFolderExists = Directory.Exists(supportAttachmentArchiveFolder);
            // The folder is cleared first so files left by an earlier failed or interrupted run
            // don't end up in the new archive.
            if (supportAttachmentArchiveFolderExists == true)
            {
                Logger.Debug("Deleting support attachment archive files...");
                Directory.Delete(supportAttachmentArchiveFolder, true);
            }

            // Always make sure support attachment archive folder exists
            Directory.CreateDirectory(supportAttachmentArchiveFolder);

            try
            {
                // Delete previous files
                var fileExists = File.Exists(destinationFileName);
                // ZipFile.CreateFromDirectory throws if the destination file already exists, so an
                // old archive has to be removed before the zip step.
                if (fileExists == true)
                {
                    // Clean up
                    IOUtilities.DeleteFile(destinationFileName, 5);
                }

                // Get all files
                try
                {
                    // Each file group has its own try/catch, so a failure to list one group only
                    // skips that group; a single file that still fails after five tries is skipped
                    // without an exception.
                    foreach (var sourceFile in Directory.GetFiles(_platformServices.LocalDataFolder, "*.*"))
                    {
                        var destinationFile = Path.Combine(supportAttachmentArchiveFolder, Path.GetFileName(sourceFile));
                        CopyFile(sourceFile, destinationFile, 5);
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Unhandled exception attempting to copy all support attachment archive data files!");
                }

                // Get recent TXT files (like NORDETIA.log)
                var lastDayDateTimeUtc = DateTime.UtcNow.AddDays(-2.0);
                try
                {
                    // Only text files created in the last two days are taken. A file created 49
                    // hours ago is left out even if it was written to a minute ago, because the
                    // test uses the creation time.
                    foreach (var sourceFile in Directory.GetFiles(_platformServices.LocalDataFolder, "*.txt"))
                    {
                        var fileInfo = new FileInfo(sourceFile);
                        if (fileInfo.CreationTimeUtc > lastDayDateTimeUtc)
                        {
                            var destinationFile = Path.Combine(supportAttachmentArchiveFolder, Path.GetFileName(sourceFile));
                            CopyFile(sourceFile, destinationFile, 5);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Unhandled exception attempting to copy all support attachment archive TXT and XAML files!");
                }

                // Get all XAML (for NORDETIA_LastRun.xaml)
                try
                {
                    // The .xaml files get the same two-day creation-time filter as the .txt files.
                    foreach (var sourceFile in Directory.GetFiles(_platformServices.LocalDataFolder, "*.xaml"))
                    {
                        var fileInfo = new FileInfo(sourceFile);
                        if (fileInfo.CreationTimeUtc > lastDayDateTimeUtc)
                        {
                            var destinationFile = Path.Combine(supportAttachmentArchiveFolder, Path.GetFileName(sourceFile));
                            CopyFile(sourceFile, destinationFile, 5);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Unhandled exception attempting to copy all support attachment archive TXT and XAML files!");
                }

                // Compress support attachment archive folder
                Logger.Debug("Creating support attachment archive <" + destinationFileName);
				// The final false leaves the folder name out of the entries, so the copied files
				// sit at the root of the zip.
				ZipFile.CreateFromDirectory(supportAttachmentArchiveFolder, destinationFileName, CompressionLevel.Optimal, false);
				Logger.Debug("...done.");

                // Success!
                return true;
            }
            catch (Exception exception)
            {
                // On any failure the method returns false instead of throwing; the finally block
                // still removes the staging folder.
                Logger.Error(exception, "Unhandled exception occurred creating support attachment archive!");
                return false;
            }
            finally
            {
                // Cleanup has its own try/catch, so an error here is only logged and doesn't
                // replace the method's return value.
                try
                {
                    Logger.Debug("Deleting support attachment archive files...");

                    // Always delete any existing support attachment archive folder materials
                    var archiveFolderStillExists = Directory.Exists(supportAttachmentArchiveFolder);
                    if (archiveFolderStillExists == true)
                    {
                        Directory.Delete(supportAttachmentArchiveFolder, true);
                    }
                    Logger.Debug("...done.");
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Unhandled exception attempting to delete support attachment archive folder content!");
                }
                Logger.Debug("Leaving CreateSupportAttachmentArchive.");
            }
        }

        // Initiate the end user support email process by creating a draft email, saving, and
        // starting it in the system email application.
        // attachmentFilePath - Path of NordetiaSupport.zip in TEMP directory
        public bool InitiateSupportEmailRequest(string attachmentFilePath)
        {
            Logger.Debug("In InitiateSupportEmailRequest...");

            try
            {
                // Create message object
                var message = new MailMessage();

                // Sender
                message.From = new MailAddress("sales@vendor.example");

                // Recipient(s)
                message.To.Add(new MailAddress("custservice@vendor.example"));

                // Subject
                message.Subject = "NORDETIA/EmployeeXpress Assistance Request";

                // Body
                message.IsBodyHtml = true;
                // The body is HTML, so line breaks have to be written as <BR> tags.
                message.Body = "Describe the problem you are experiencing:<BR><BR>";
                message.Body += "(Please be specific if there is an error message)";

                // Attachment
                message.Attachments.Add(new Attachment(attachmentFilePath));

                // Determine local writeable emailPath
                var emailPath = Path.Combine(_platformServices.LocalDataFolder, "SendEmail.EML");
                // Always delete it first, just in case
                var emailPathExists = File.Exists(emailPath);
                // An old SendEmail.EML is removed first so the mail application never opens an
                // earlier draft.
                if (emailPathExists == true)
                {
                    IOUtilities.DeleteFile(emailPath, 5);
                }

                // Save message
                MailUtility.Save(message, emailPath, true);

                // Start external process
                _platformServices.StartExternalProcess(emailPath, null);

                // Success!
                return true;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Unhandled exception occurred initiating support email request!");
                return false;
            }
        }

        // Copy the specified file to the destination file.
        // Tries a maximum specified number of times before returning a failure (MSOffice had left a file access lock open, of all things!)
        bool CopyFile(string sourceFile, string destinationFile, int maxTries)
        {
            Logger.Debug("In CopyFile for source <" + sourceFile + "> to destination <" + destinationFile + ">...");

            // Any maxTries below 1 is raised to 1, so there is always at least one copy attempt.
            maxTries = Math.Max(1, maxTries);
            // With five tries the method waits up to about 2.5 seconds in total, because it sleeps
            // 500 ms after each failed attempt, including the last one.
            for (var i = 0; i < maxTries; i++)
            {
                try
                {
                    // Overwrite is on, because a file from an earlier group may already have been
                    // copied under the same name.
                    File.Copy(sourceFile, destinationFile, true);
                    Logger.Debug("...got it.");
                    return true;
                }
                catch
                {
                }
                Thread.Sleep(500);
            }

            Logger.Warn("Giving up on copying file!");
            return false;
        }
    }
}
