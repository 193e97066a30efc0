/*
 * Decides whether a scanned item passes a list of user rules. File types, file names and folder
 * names are each checked separately, and an item passes only when every rule that applies to it
 * allows it. Rules that do not apply pass by default, so an empty rule list accepts everything.
 */
using System.Collections.Generic;
using System.Linq;
using Nordetia.Core.Utility;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core
{
    public class ScanRuleSet
    {
        private readonly List<ScanRule> _rules;

        public List<ScanRule> Rules => _rules;
        /// <summary>
        /// True when at least one file or folder name rule excludes on a match.
        /// </summary>
        public bool HasFileNameExclusions => Rules.Any(a => a is NamePatternRule r && r.Effect == ScanRuleEffect.Exclude);
        public bool HasFileTypeExclusions => Rules.Any(a => a is FileTypeRule r && !r.IsIncluded);

        public ScanRuleSet(List<ScanRule> rules)
        {
            _rules = rules;
        }

        public bool TestFileType(ImageFileType fileType)
        {
            // A file type with no rule of its own passes, and so does every type when the list is
            // empty.
            return Rules.All(a => TestFileType(a, fileType));
        }

        private bool TestFileType(ScanRule rule, ImageFileType fileType)
        {
            if (rule is FileTypeRule r 
                && r.FileType == fileType)
            {
                // For example, a rule for this type with IsIncluded false rejects the type.
                return r.IsIncluded;
            }

            return true;
        }

        public bool TestFileName(string fileName)
        {
            // An item is rejected as soon as any rule returns false.
            return Rules.All(a => TestFileName(a, fileName));
        }

        /// <summary>
        /// A rule fires when its pattern matches or, for the other pattern type, does not match. A
        /// firing Include rule passes the item and a firing Exclude rule rejects it, so only
        /// Exclude rules can reject. E.g. Exclude with Matching "*.tmp" rejects "a.tmp" and passes
        /// "a.jpg".
        /// </summary>
        private bool TestFileName(ScanRule rule, string fileName)
        {
            if (rule is NamePatternRule r 
                && r.TargetType == ScanRuleTargetType.Files)
            {
                if (r.PatternType == NamePatternPatternType.Matching)
                {
                    if (fileName.MatchesWildcardPattern(r.Pattern))
                    {
                        return r.Effect == ScanRuleEffect.Include;
                    }
                }
                else
                {
                    if (!fileName.MatchesWildcardPattern(r.Pattern))
                    {
                        return r.Effect == ScanRuleEffect.Include;
                    }
                }
            }

            return true;
        }

        public bool TestFolderName(string folderName)
        {
            // Only folder name rules are considered. The per-rule check then applies the same test
            // as for file names.
            return Rules.Where(a => a is NamePatternRule r && r.TargetType == ScanRuleTargetType.Folders).All(a => TestFolderName(a, folderName));
        }

        private bool TestFolderName(ScanRule rule, string folderName)
        {
            if (rule is NamePatternRule r
                && r.TargetType == ScanRuleTargetType.Folders)
            {
                if (r.PatternType == NamePatternPatternType.Matching)
                {
                    if (folderName.MatchesWildcardPattern(r.Pattern))
                    {
                        return r.Effect == ScanRuleEffect.Include;
                    }
                }
                else
                {
                    if (!folderName.MatchesWildcardPattern(r.Pattern))
                    {
                        return r.Effect == ScanRuleEffect.Include;
                    }
                }
            }

            return true;
        }
    }
}
