/*
 * Maps shell code-page display names to .NET Encoding objects in a static table that is built
 * once, on first use of the class.
 */
namespace Nordetia.Core.Services.Platform
{
    using System.Collections.Generic;
    using System.Text;

    public class PlatformMaps
    {
        public static readonly Dictionary<string, Encoding> ShellCodePageToEncodingMap
            = new Dictionary<string, Encoding>
                  {
                      { "UTF-8", Encoding.UTF8 },
                      { "ISO-8859-1 Latin I", Encoding.GetEncoding(1252) },
                      { "ISO-8859-2 Central European", Encoding.GetEncoding(1250) },
                      { "ISO-8859-5 Cyrillic", Encoding.GetEncoding(1251) },
                      { "ISO-8859-7 Greek", Encoding.GetEncoding(1253) },
                      { "ISO-8859-9 Turkish", Encoding.GetEncoding(1254) },
                      { "ISO-8859-8 Hebrew", Encoding.GetEncoding(1255) },
                      { "ISO-8859-6 Arabic", Encoding.GetEncoding(1256) },
                      { "ISO-8859-4 Baltic", Encoding.GetEncoding(1257) },
                      { "ISO-8859-11 Thai", Encoding.GetEncoding(874) },
                      { "Windows-1252", Encoding.GetEncoding(1252) },
                  };
    }
}
