/*
 * A scan rule on a library folder that marks one image file type as included or excluded.
 */
using Nordetia.Repository.Enums;

namespace Nordetia.Repository.Models
{
    public class FileTypeRule : ScanRule
    {
        public ImageFileType FileType { get; set; }
        public bool IsIncluded { get; set; }

        public FileTypeRule()
        {

        }

        public FileTypeRule(LibraryFolder folder, ImageFileType fileType, bool isIncluded) : base(folder)
        {
            FileType = fileType;
            IsIncluded = isIncluded;
        }

        /// <summary>
        /// The text shows only the file type, so include and exclude rules for the same type print
        /// the same.
        /// </summary>
        public override string ToString()
        {
            return FileType.ToString();
        }
    }
}
