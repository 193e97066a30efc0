/*
 * Decides whether files and folders pass a scan's configured rules. Each Test method returns true
 * only when every rule that applies accepts the input, so a single rejecting rule excludes the
 * item whatever the rule order, and an empty rule list accepts everything. File type rules match
 * by type; name pattern rules match by wildcard against files or folders, depending on their
 * target type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nordetia.Core.Utility;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core
{
    public class ScanRuleSet
    {
        public List<ScanRule> Rules { get; }

        /// <summary>
        /// True when any name pattern rule has the Exclude effect, whether it targets files or
        /// folders.
        /// </summary>
        public bool HasFileNameExclusions => Rules.Any(r => r is NamePatternRule && ((NamePatternRule)r).Effect == ScanRuleEffect.Exclude);

        public bool HasFileTypeExclusions => Rules.Any(r => r is FileTypeRule && !((FileTypeRule)r).IsIncluded);

        public ScanRuleSet(List<ScanRule> rules)
        {
            Rules = rules;
        }

        /// <summary>
        /// Test a file type against the rules
        /// </summary>
        /// <param name="fileType"></param>
        /// <returns></returns>
        public bool TestFileType(ImageFileType fileType)
        {
            // All stops at the first rule that rejects; rules for other types, and rules that are
            // not file type rules, pass.
            return Rules.All(r => TestFileType(r, fileType));
        }
        private bool TestFileType(ScanRule rule, ImageFileType fileType)
        {
            // Example: a FileTypeRule for this type with IsIncluded false returns false, so
            // TestFileType rejects the type.
            if (rule is FileTypeRule fileTypeRule && fileTypeRule.FileType == fileType)
            {
                return fileTypeRule.IsIncluded;
            }
            return true;
        }

        /// <summary>
        /// Test a file name against the rules
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool TestFileName(String fileName)
        {
            return Rules.All(r => TestFileName(r, fileName));
        }
        private bool TestFileName(ScanRule rule, String name)
        {
            if (rule is NamePatternRule namePatternRule 
                && namePatternRule.TargetType == ScanRuleTargetType.Files)
            {
                // A Matching rule fires when the name matches its pattern, and the other pattern
                // type fires when it does not; a rule that fires returns whether its effect is
                // Include. Example: a Matching Exclude rule whose pattern matches the name returns
                // false, while a name that does not match falls through to true.
                if (namePatternRule.PatternType == NamePatternPatternType.Matching)
                {
                    if (name.MatchesWildcardPattern(namePatternRule.Pattern))
                        return namePatternRule.Effect == ScanRuleEffect.Include;
                }
                else
                {
                    if (!name.MatchesWildcardPattern(namePatternRule.Pattern))
                        return namePatternRule.Effect == ScanRuleEffect.Include;
                }
            }

            // A rule that does not fire never rejects, so an Include rule cannot override another
            // rule's Exclude.
            return true;
        }

        /// <summary>
        /// Test a folder name against the rules
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public bool TestFolderName(String folderName)
        {
            // Keeps only folder rules before testing; the private check filters the same way
            // again, so the result equals an unfiltered All.
            return Rules.Where(r => r is NamePatternRule && (r as NamePatternRule).TargetType == ScanRuleTargetType.Folders).All(r => TestFolderName(r, folderName));
        }

        private bool TestFolderName(ScanRule rule, String name)
        {
            if (rule is NamePatternRule namePatternRule && namePatternRule.TargetType == ScanRuleTargetType.Folders)
            {
                if (namePatternRule.PatternType == NamePatternPatternType.Matching)
                {
                    if (name.MatchesWildcardPattern(namePatternRule.Pattern))
                        return namePatternRule.Effect == ScanRuleEffect.Include;
                }
                else
                {
                    if (!name.MatchesWildcardPattern(namePatternRule.Pattern))
                        return namePatternRule.Effect == ScanRuleEffect.Include;
                }
            }

            return true;
        }
    }
}
