/*
 * A name-pattern scan rule whose defaults exclude files whose names match Pattern. The
 * folder-taking constructor hands the folder to the ScanRule base, applies the same defaults and
 * records the precedence rank.
 */
namespace Nordetia.Repository.Models
{
    using Nordetia.Repository.Enums;
    
    public class NamePatternRule : ScanRule
    {
        public NamePatternRule()
        {
            this.TargetType = Nordetia.Repository.Enums.ScanRuleTargetType.Files;
            this.Effect = Nordetia.Repository.Enums.ScanRuleEffect.Exclude;
            this.PatternType = Nordetia.Repository.Enums.NamePatternPatternType.Matching;
        }
        /// <summary>
        /// Only this constructor assigns PrecedenceRank. The parameterless one leaves it at the int
        /// default of 0.
        /// </summary>
        public NamePatternRule(LibraryFolder folder, int precedenceRank) : base(folder)
        {
            this.TargetType = Nordetia.Repository.Enums.ScanRuleTargetType.Files;
            this.Effect = Nordetia.Repository.Enums.ScanRuleEffect.Exclude;
            this.PatternType = Nordetia.Repository.Enums.NamePatternPatternType.Matching;
            PrecedenceRank = precedenceRank;
        }

        public string Description { get; set; }
        public string Pattern { get; set; }
        public int PrecedenceRank { get; set; }
        public Nordetia.Repository.Enums.ScanRuleTargetType TargetType { get; set; }
        public Nordetia.Repository.Enums.ScanRuleEffect Effect { get; set; }
        public Nordetia.Repository.Enums.NamePatternPatternType PatternType { get; set; }
    }
}
