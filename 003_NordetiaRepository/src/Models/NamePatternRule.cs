/*
 * Scan rule that matches names against Pattern. It carries target type, effect and match-type
 * settings plus a precedence rank. New rules default to files, exclusion and matching. The folder
 * constructor sets only the folder and rank; Pattern stays null until assigned.
 */
using Nordetia.Repository.Enums;

namespace Nordetia.Repository.Models
{
	public class NamePatternRule : ScanRule
	{
		//[Default = ScanRuleTargetType.Files]
		public ScanRuleTargetType TargetType { get; set; } = ScanRuleTargetType.Files;

		//[Default = ScanRuleEffect.Exclude]
		public ScanRuleEffect Effect { get; set; } = ScanRuleEffect.Exclude;

		//[Default = NamePatternPatternType.Matching]
		public NamePatternPatternType PatternType { get; set; } = NamePatternPatternType.Matching;

		//[Optional]
		public string Description { get; set; }

		public string Pattern { get; set; }
		/// <summary>
		/// Set through the constructor or the setter; nothing here orders rules by it.
		/// </summary>
		public int PrecedenceRank { get; set; }

		public NamePatternRule()
		{
		}

		public NamePatternRule(LibraryFolder folder, int precedenceRank)
			: base(folder)
		{
			PrecedenceRank = precedenceRank;
		}
	}
}
