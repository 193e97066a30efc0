/*
 * Writes a MailMessage to a file in .eml format by sending it into a temporary pickup folder and
 * copying the result. It can put an unsent marker header first. It also checks an address with a
 * regex and then a MailAddress round trip.
 */
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;

namespace Nordetia.Core.Utility
{
    public static class MailUtility
    {
        public static void Save(this MailMessage message, string filename, bool addUnsentHeader = true)
        {
            // SmtpClient writes the message as one .eml file into an empty temporary pickup folder;
            // that file is then copied to filename.
            var tempDir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                using (var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = tempDir })
                    client.Send(message);
                using (var filestrm = File.Open(filename, FileMode.Create))
                {
                    if (addUnsentHeader)
                    {
                        // The header goes at the very start of the file, ahead of every header
                        // SmtpClient wrote.
                        var unsentHeader = Encoding.UTF8.GetBytes("X-Unsent: 1" + System.Environment.NewLine);
                        filestrm.Write(unsentHeader, 0, unsentHeader.Length);
                    }
                    // The pickup folder was new and empty, so the only file in it is this message.
                    using (var eml = File.OpenRead(Directory.GetFiles(tempDir)[0]))
                        eml.CopyTo(filestrm);
                }
            }
            finally
            {
                // Deletes the folder and its contents even when sending or copying throws.
                Directory.Delete(tempDir, true);
            }
        }

        public static bool IsValidEmailAddress(this string emailAddress)
        {
            if (string.IsNullOrWhiteSpace(emailAddress) || !emailAddress.Contains("@"))
                return false;
            try
            {
                // The domain must be a bracketed four-number address or dot-separated labels
                // ending in 2 to 8 letters, in any case.
                var regex = new Regex(@"^(?:.+@((?:\[\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\])|(?:[-a-z0-9]+\.)+[a-z]{2,8}))$", RegexOptions.IgnoreCase);
                // The parsed address must equal the input exactly, and a parse exception becomes
                // false in the catch below.
                return regex.IsMatch(emailAddress) ? new MailAddress(emailAddress).Address == emailAddress : false;
            }
            catch
            {
                return false;
            }
        }
    }
}
