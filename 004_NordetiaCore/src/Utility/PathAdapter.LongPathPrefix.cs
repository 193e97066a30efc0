using System;

namespace Nordetia.Core.Utility
{
    /// <summary>
    /// Long-path prefix handling of PathAdapter; the rest of the class is in
    /// 005_Nordetia/src/Core/Utility/PathAdapter.cs.
    /// </summary>
    public partial class PathAdapter
    {
        /// <summary>
        /// The Windows extended-length prefix that lets file APIs take paths past MAX_PATH.
        /// </summary>
        public const string LongPathPrefix = @"\\?\";

        /// <summary>
        /// Returns the path without a leading LongPathPrefix; "\\?\UNC\server\share" becomes
        /// "\\server\share". Null, empty and unprefixed paths come back unchanged.
        /// </summary>
        public static string StripLongPathPrefix(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(LongPathPrefix, StringComparison.Ordinal))
            {
                return path;
            }

            if (path.StartsWith(LongPathPrefix + @"UNC\", StringComparison.OrdinalIgnoreCase))
            {
                return @"\\" + path.Substring(LongPathPrefix.Length + 4);
            }

            return path.Substring(LongPathPrefix.Length);
        }
    }
}
