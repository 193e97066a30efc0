/*
 * Wraps one file type rule for a library folder tree item, exposing the rule's file type and
 * inclusion flag. Setting the flag writes through to the rule and reports the rule to the parent
 * item.
 */
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels.Dialogs
{
    public class FileTypeRuleViewModel
    {
        private LibraryFolderTreeItemViewModel _parent;

        public Nordetia.Repository.Models.FileTypeRule Rule { get; set; }

        public ImageFileType FileType
        {
            get
            {
                return Rule.FileType;
            }
        }

        public FileTypeRuleViewModel(FileTypeRule rule, LibraryFolderTreeItemViewModel parent)
        {
            Rule = rule;
            _parent = parent;
        }

        public bool IsIncluded
        {
            get
            {
                return Rule.IsIncluded;
            }
            set
            {
                Rule.IsIncluded = value;
                // Each set, even to an unchanged value, reports the rule to the parent again.
                _parent.AddModifiedRule(Rule);
            }
        }



        public override string ToString()
        {
            ImageFileType locale = Rule.FileType;
            string result = locale.ToString();
            return result;
        }
    }

}
