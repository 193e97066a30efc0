/*
 * Wraps a FileTypeRule for one folder tree item, reading and writing its inclusion flag straight
 * through to the rule and reporting each write to the parent.
 */
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels.Dialogs
{
    public class FileTypeRuleViewModel
    {
        private LibraryFolderTreeItemViewModel parent;

        public FileTypeRule Rule { get; set; }

        public ImageFileType FileType => Rule.FileType;

        public FileTypeRuleViewModel(FileTypeRule rule, LibraryFolderTreeItemViewModel parent)
        {
            this.Rule = rule;
            this.parent = parent;
        }

        public bool IsIncluded
        {
            get => Rule.IsIncluded;
            set
            {
                Rule.IsIncluded = value;

                // This runs on every set, even when the value is unchanged, so the parent is told
                // about the rule each time.
                parent.AddModifiedRule(Rule);
            }
        }

        public override string ToString()
        {
            return Rule.FileType.ToString();
        }
    }
}
