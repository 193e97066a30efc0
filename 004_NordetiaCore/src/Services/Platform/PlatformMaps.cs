using System.Collections.Generic;
using System.Text;

namespace Nordetia.Core.Services.Platform
{
    public class PlatformMaps
    {
        public PlatformMaps()
        {
        }

        /// <summary>
        /// Keyed by code page number as text, such as "1252". On .NET Core and later the
        /// non-Unicode pages need CodePagesEncodingProvider registered before first use, or
        /// GetEncoding throws during static initialisation. Unlisted pages have no entry.
        /// </summary>
        public static readonly Dictionary<string, Encoding> ShellCodePageToEncodingMap = new Dictionary<string, Encoding>()
        {
            {"65001", Encoding.UTF8},
            {"1252", Encoding.GetEncoding(1252)}, // 1252	ANSI Latin 1; Western European (Windows)
	        {"1250", Encoding.GetEncoding(1250)}, // 1250	ANSI Central European; Central European
            {"1251", Encoding.GetEncoding(1251)}, // 1251	ANSI Cyrillic; Cyrillic
            {"1253", Encoding.GetEncoding(1253)}, // 1253	ANSI Greek; Greek
            {"1254", Encoding.GetEncoding(1254)}, // 1254	ANSI Turkish; Turkish
            {"1255", Encoding.GetEncoding(1255)}, // 1255	ANSI Hebrew; Hebrew
            {"1256", Encoding.GetEncoding(1256)}, // 1256	ANSI Arabic; Arabic
            {"1257", Encoding.GetEncoding(1257)}, // 1257	ANSI Baltic; Baltic
            {"1258", Encoding.GetEncoding(1258)}, // 1258	ANSI/OEM Vietnamese; Vietnamese
            {"874", Encoding.GetEncoding(874)}, // 874	ANSI/OEM Thai; Thai
        };
    }
}
