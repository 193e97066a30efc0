using System;
using System.IO;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Limits for user-selected support attachments (screenshots, videos, docs up to 10 MB each,
    /// max 3 per ticket) and the extension → diagnosticType/contentType mapping.
    /// </summary>
    public static class SupportUserAttachment
    {
        /// <summary>
        /// 10 * 1024 * 1024 = 10485760.
        /// </summary>
        public const long MaxUserFileBytes = 10485760L; // 10 MiB
        public const int MaxUserFileCount = 3;

        /// <summary>
        /// diagnosticType of the log and catalog archives the app packs itself.
        /// </summary>
        public const string DiagnosticTypeZip = "ZIP";

        /// <summary>
        /// Maps by extension only, ignoring case: png/jpg/jpeg become SCREENSHOT; pdf, mp4 and docx
        /// become FILE. Any other extension, or a null, blank or extension-less path, returns false
        /// with both outputs null.
        /// </summary>
        public static bool TryMapExtension(string path, out string diagnosticType, out string contentType)
        {
            diagnosticType = null;
            contentType = null;
            if (string.IsNullOrWhiteSpace(path)) return false;

            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png":
                    diagnosticType = "SCREENSHOT";
                    contentType = "image/png";
                    return true;
                case ".jpg":
                case ".jpeg":
                    diagnosticType = "SCREENSHOT";
                    contentType = "image/jpeg";
                    return true;
                case ".pdf":
                    diagnosticType = "FILE";
                    contentType = "application/pdf";
                    return true;
                case ".mp4":
                    diagnosticType = "FILE";
                    contentType = "video/mp4";
                    return true;
                case ".docx":
                    diagnosticType = "FILE";
                    contentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                    return true;
                default:
                    return false;
            }
        }
    }
}
