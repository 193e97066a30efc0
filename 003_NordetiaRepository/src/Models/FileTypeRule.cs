/*
 * Scan rule on a library folder that includes or excludes one image file type. ToString shows that
 * type. The parameterless constructor leaves FileType at its default value and IsIncluded false.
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

		public FileTypeRule(LibraryFolder folder, ImageFileType fileType, bool isIncluded)
			: base(folder)
		{
			FileType = fileType;
			IsIncluded = isIncluded;
		}

		public override string ToString()
		{
			return FileType.ToString();
		}
	}
}
