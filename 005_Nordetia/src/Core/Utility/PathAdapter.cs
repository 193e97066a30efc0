/*
 * Holds a file path and supplies a long-path form of it when converted to a string. ToString
 * returns the path unchanged.
 */
namespace Nordetia.Core.Utility
{
    public partial class PathAdapter
    {
        public string OriginalPath { get; set; }

        public PathAdapter(string path)
        {
            OriginalPath = path;
        }

        public override string ToString()
        {
            return OriginalPath;
        }

        public string GetAdjustedPath()
        {
            return GetAdjustedPath(OriginalPath);
        }

        public static string GetAdjustedPath(string originalPath)
        {
            // A 300-character path gets LongPathPrefix added in front, but not a second time.
            // Paths of 259 characters or fewer are returned as they are.
            return originalPath.Length > 259 && !originalPath.StartsWith(LongPathPrefix) ? LongPathPrefix + originalPath : originalPath;
        }

        public static implicit operator string(PathAdapter path)
        { return path.GetAdjustedPath(); }

        public static implicit operator PathAdapter(string path)
        { return new PathAdapter(path); }
    }
}
