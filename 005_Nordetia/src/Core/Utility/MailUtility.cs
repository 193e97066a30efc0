using System.IO;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Nordetia.Core.Utility
{
    public static class MailUtility
    {
        /// <summary>
        /// Writes the message in MIME format to filename, overwriting any existing file.
        /// </summary>
        public static void Save(this MailMessage message, string filename, bool addUnsentHeader = true)
        {
            using (var filestrm = File.Open(filename, FileMode.Create))
            {
                // An X-Unsent header makes mail clients open the file as a draft for sending
                // instead of as a received message.
                if (addUnsentHeader)
                {
                    var unsentHeader = new BinaryWriter(filestrm);
                    // The BinaryWriter is never flushed or disposed; it writes straight into
                    // filestrm before the message body.
                    unsentHeader.Write(Encoding.UTF8.GetBytes("X-Unsent: 1" + System.Environment.NewLine));
                }
                // MailWriter and MailMessage.Send are non-public framework members reached by
                // reflection; their signatures have to match this runtime or the lookups return
                // null.
                var mailWriterType = typeof(SmtpClient).Assembly.GetType("System.Net.Mail.MailWriter");
                var mailWriterCtor = mailWriterType.GetConstructor(
                    BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new[] { typeof(Stream) },
                    null
                    );
                var mailWriter = mailWriterCtor.Invoke(new object[] { filestrm });
                var sendMethod = typeof(MailMessage).GetMethod(
                    "Send",
                    BindingFlags.NonPublic | BindingFlags.Instance
                    );
                // The three arguments are the writer and two bool flags passed as true.
                sendMethod.Invoke(message, BindingFlags.NonPublic | BindingFlags.Instance, null,
                    new[] { mailWriter, true, true }, null);
                // Close must run before the using block disposes the stream, or buffered content
                // is not written.
                var closeMethod = mailWriter.GetType().GetMethod("Close", BindingFlags.NonPublic | BindingFlags.Instance);
                closeMethod.Invoke(mailWriter, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { }, null);
            }
        }

        public static bool IsValidEmailAddress(this string emailAddress)
        {
            // Cheap checks before building the regex and MailAddress.
            if (string.IsNullOrWhiteSpace(emailAddress) || !emailAddress.Contains("@"))
                return false;
            try
            {
                var regex = new Regex(@"^(?:.+@((?:\[\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\])|(?:[-a-z0-9]+\.)+[a-z]{2,8}))$", RegexOptions.IgnoreCase);
                // Requires a dotted domain with a 2 to 8 letter ending or a bracketed IPv4
                // literal, and MailAddress must parse to exactly the same text, which rejects
                // display-name forms. Any parse exception gives false.
                return regex.IsMatch(emailAddress) ? new MailAddress(emailAddress).Address == emailAddress : false;
            }
            catch
            {
                return false;
            }
        }
    }
}
