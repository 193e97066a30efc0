using System.Linq;

namespace Nordetia.Core.Utility
{
    public static class StringUtilities
    {

        public static string JoinIgnoreEmpty(string separator, string[] values)
        {
            // Skips null and blank entries and trims the rest.
            return string.Join(separator, values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray());
        }

		public static string JoinIgnoreEmpty(string separator, params object[] values)
		{            
            // Values are filtered as their ToString results after trimming, so an object whose
            // text is blank is dropped too.
            return string.Join(separator, values.Where(x => x != null).Select(x =>  x.ToString().Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
        }

        /// <summary>
        /// Compares two optional texts: null, empty and blank all mean "no text" and match each
        /// other; any other text must match exactly (ordinal).
        /// </summary>
        public static bool AreEquivalentOptionalText(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                return string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(second);
            }
            return string.Equals(first, second, StringComparison.Ordinal);
        }
		/// <param name="testString">The string to test against the wildcard string</param>
		/// <param name="pattern">The wildcard search string.  Use cavalcade wildcard (-*-) to search words inside string</param>
		public static bool MatchesWildcardPattern(this string testString, string pattern, bool caseSensitive = false)
        {
			int pIndex = 0;
			int sIndex = 0;
			int startIndex = 0;
			bool afterStar = false;
			if (string.IsNullOrEmpty(pattern))
			{
				return false;
			}
			if (pattern.Contains('*'))
			{
				// Fast path: "*text*" without inner stars is a plain substring test.
				if (pattern.Length > 1 && pattern[0] == '*' && pattern[pattern.Length - 1] == '*')
				{
					var criteria = pattern.Substring(1, pattern.Length - 2);
					if (!criteria.Contains('*'))
					{
						if (!caseSensitive)
						{
							criteria = criteria.ToLower();
						}
						return (caseSensitive ? testString : testString.ToLower()).Contains(criteria);
					}
				}
			}
			
			if (!caseSensitive)
			{
				pattern = pattern.ToLower();
			}

			if (!string.IsNullOrEmpty(testString) && !caseSensitive)
			{
				testString = testString.ToLower();
			}

			while (pIndex < pattern.Length && sIndex < testString.Length)
			{
				var patChar = pattern[pIndex];
				var strChar = testString[sIndex];
				// After a star, skip string characters until one equals the next pattern
				// character; there is no backtracking after that point.
				if (afterStar)
				{
					if (patChar == strChar)
					{
						afterStar = false;
					}
					else
					{
						sIndex++;
					}
				}
				else if (patChar == '*')
				{
					afterStar = true;
					pIndex++;
				}
				else
				{
					if (patChar == strChar)
					{
						pIndex++;
						sIndex++;
					}
					else
					{
						// On a mismatch, restart the pattern one position after where the failed
						// attempt began, so the match can begin anywhere.
						if (startIndex < (testString.Length - 1))
						{
							pIndex = 0;
							startIndex++;
							sIndex = startIndex;
						}
						else
						{
							return false;
						}
					}
				}
			}

			// A trailing star or unmatched pattern left after the string ends makes this false; an
			// unmatched string tail is allowed.
			return (pIndex >= pattern.Length);
        }
    }
}
