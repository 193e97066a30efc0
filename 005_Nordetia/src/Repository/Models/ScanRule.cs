/*
 * Base for rules attached to a library folder. Each rule carries a propagation setting.
 */
using Nordetia.Repository.Enums;

namespace Nordetia.Repository.Models
{
    public abstract class ScanRule
    {
        public int Id { get; set; }

        public LibraryFolder Folder { get; set; }
        public int FolderId { get; set; }
        public ScanRulePropagation Propagation { get; set; }

        public ScanRule()
        {
            // Both constructors set this default scope; the folder constructor sets Folder but not
            // FolderId.
            Propagation = ScanRulePropagation.ThisFolderAndSubFolders;
        }

        public ScanRule(LibraryFolder folder)
        {
            Propagation = ScanRulePropagation.ThisFolderAndSubFolders;
            Folder = folder;
        }
    }
}
