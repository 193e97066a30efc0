/*
 * Abstract base for rules attached to a library folder. It holds the folder link and how far the
 * rule propagates, starting at ThisFolderAndSubFolders. The folder constructor sets only the
 * navigation, so FolderId stays 0 until set.
 */
using Nordetia.Repository.Enums;

namespace Nordetia.Repository.Models
{
	public abstract class ScanRule
	{
		public int Id { get; set; }

		public LibraryFolder Folder { get; set; }
		public int FolderId { get; set; }

		//[Default = ScanRulePropagation.ThisFolderAndSubFolders]
		public ScanRulePropagation Propagation { get; set; } = ScanRulePropagation.ThisFolderAndSubFolders;

		public ScanRule()
		{
		}

		public ScanRule(LibraryFolder folder)
		{
			Folder = folder;
		}
	}
}
