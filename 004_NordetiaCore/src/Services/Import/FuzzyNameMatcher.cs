using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Nordetia.Core.Services.Import;

/// <summary>
/// Provides fuzzy name matching capabilities for Google Takeout import.
/// Uses Levenshtein distance and word matching to handle variations in name spelling.
/// </summary>
public static class FuzzyNameMatcher
{
  /// <summary>
  /// Matched against the last word only. They are compared case-insensitively, though names are
  /// already lowercased.
  /// </summary>
  private static readonly HashSet<string> GenerationalSuffixes = new(StringComparer.OrdinalIgnoreCase)
  {
    "sr", "jr", "senior", "junior", "i", "ii", "iii", "iv", "v", "1st", "2nd", "3rd", "4th", "5th"
  };

  /// <summary>
  /// Calculates the Levenshtein distance between two strings.
  /// </summary>
  /// <param name="s1">First string.</param>
  /// <param name="s2">Second string.</param>
  /// <returns>The Levenshtein distance (number of edits needed to transform s1 to s2).</returns>
  private static int LevenshteinDistance(string s1, string s2)
  {
    // Standard full-matrix edit distance with unit cost for insert, delete and substitute. Memory
    // is (len1+1)*(len2+1) ints. For example, "jon" vs "john" gives 1.
    if (string.IsNullOrEmpty(s1))
      return s2?.Length ?? 0;
    if (string.IsNullOrEmpty(s2))
      return s1?.Length ?? 0;

    int[,] matrix = new int[s1.Length + 1, s2.Length + 1];

    for (int i = 0; i <= s1.Length; i++)
      matrix[i, 0] = i;

    for (int j = 0; j <= s2.Length; j++)
      matrix[0, j] = j;

    for (int i = 1; i <= s1.Length; i++)
    {
      for (int j = 1; j <= s2.Length; j++)
      {
        int cost = s2[j - 1] == s1[i - 1] ? 0 : 1;
        matrix[i, j] = Math.Min(
          Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
          matrix[i - 1, j - 1] + cost
        );
      }
    }

    return matrix[s1.Length, s2.Length];
  }

  /// <summary>
  /// Normalizes a name for comparison by removing extra spaces and converting to lowercase.
  /// </summary>
  /// <param name="name">The name to normalize.</param>
  /// <returns>The normalized name.</returns>
  private static string NormalizeName(string name)
  {
    if (string.IsNullOrEmpty(name))
      return string.Empty;

    // Convert to lowercase and trim
    name = name.ToLowerInvariant();
    // Normalize multiple spaces to single space
    name = Regex.Replace(name, @"\s+", " ").Trim();
    // Remove common punctuation
    name = name.Replace(".", "").Replace(",", "").Replace("'", "").Replace("-", " ");

    return name;
  }

  /// <summary>
  /// Unify junior/senior spellings with sr/jr for comparison only (display strings unchanged).
  /// </summary>
  private static string CanonicalSuffix(string suffix)
  {
    if (suffix == "senior")
      return "sr";
    if (suffix == "junior")
      return "jr";
    return suffix;
  }

  /// <summary>
  /// Splits trailing generational suffix from first/last name pair.
  /// </summary>
  private static (string baseName, string? suffix) ExtractGenerationalSuffix(string normalizedName)
  {
    var parts = normalizedName.Split(' ');
    if (parts.Length < 2)
      return (normalizedName, null);

    string last = parts[^1];
    if (!GenerationalSuffixes.Contains(last))
      return (normalizedName, null);

    string baseName = string.Join(" ", parts.Take(parts.Length - 1));
    return (baseName, CanonicalSuffix(last));
  }

  /// <summary>
  /// Require substantial shared coverage of the longer string for a prefix match.
  /// Rejects e.g. Johnathan vs Johnathon (same length) — only one edit, not a prefix-truncation.
  /// </summary>
  private static bool IsSubstantialPrefix(string a, string b)
  {
    // Prefix match needs the shorter word to be at least 3 chars and at least 60% of the longer.
    // For example, "chris" vs "christopher" gives 5/11 = 0.45 and is rejected, while "rob" vs
    // "robe" gives 0.75 and is accepted.
    if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b)
      return false;

    string shorter = a.Length <= b.Length ? a : b;
    string longer = a.Length <= b.Length ? b : a; // on tie: "shorter" is the first token
    if (shorter.Length < 3)
      return false;

    return longer.StartsWith(shorter) && (double)shorter.Length / longer.Length >= 0.6;
  }

  /// <summary>
  /// Calculates a similarity score between two names (0.0 to 1.0).
  /// Higher scores indicate more similar names.
  /// </summary>
  /// <param name="name1">First name.</param>
  /// <param name="name2">Second name.</param>
  /// <returns>Similarity score from 0.0 (completely different) to 1.0 (identical).</returns>
  public static double CalculateSimilarity(string name1, string name2)
  {
    // Both names null or empty count as no match (0.0), not identical.
    if (string.IsNullOrEmpty(name1) || string.IsNullOrEmpty(name2))
      return 0.0;

    string normalized1 = NormalizeName(name1);
    string normalized2 = NormalizeName(name2);

    // Exact match
    if (normalized1 == normalized2)
      return 1.0;

    var (base1, suffix1) = ExtractGenerationalSuffix(normalized1);
    var (base2, suffix2) = ExtractGenerationalSuffix(normalized2);

    // same base, different generational suffix — potential distinct people
    if (suffix1 != null && suffix2 != null)
    {
      if (suffix1 != suffix2)
        return 0.0;
      if (string.Equals(base1, base2, StringComparison.Ordinal))
        return 1.0;
    }

    // The same base where only one side has a suffix also scores 0. For example, "john smith" vs
    // "john smith jr" are treated as different people.
    if ((suffix1 != null) != (suffix2 != null) && string.Equals(base1, base2, StringComparison.Ordinal))
      return 0.0;

    // Calculate Levenshtein distance
    int distance = LevenshteinDistance(normalized1, normalized2);
    int maxLength = Math.Max(normalized1.Length, normalized2.Length);

    if (maxLength == 0)
      return 0.0;

    // Calculate similarity score (inverse of normalized distance)
    double similarity = 1.0 - ((double)distance / maxLength);

    // Bonus: check if the names share a word or a substantial word prefix
    var parts1 = base1.Split(' ');
    var parts2 = base2.Split(' ');

    foreach (var part1 in parts1)
    {
      foreach (var part2 in parts2)
      {
        if (!string.IsNullOrEmpty(part1) && !string.IsNullOrEmpty(part2))
        {
          // Exact word match
          if (part1 == part2)
          {
            // One shared word scores at least 0.85, above the 0.7 default threshold, so any two
            // names sharing a surname match.
            similarity = Math.Max(similarity, 0.85);
          }
          // Prefix match only for substantial shared stems
          else if (IsSubstantialPrefix(part1, part2))
          {
            similarity = Math.Max(similarity, 0.75);
          }
        }
      }
    }

    return similarity;
  }

  /// <summary>
  /// Finds the best match for a name from a list of candidates.
  /// </summary>
  /// <param name="searchName">The name to find a match for.</param>
  /// <param name="candidateNames">List of candidate names to match against.</param>
  /// <param name="minimumSimilarity">Minimum similarity score required (default: 0.7).</param>
  /// <returns>The best matching candidate name, or null if no match meets the minimum similarity.</returns>
  public static string? FindBestMatch(
    string searchName,
    IEnumerable<string> candidateNames,
    double minimumSimilarity = 0.7)
  {
    // Ties keep the first candidate reaching the best score, because the comparison is strictly
    // greater.
    if (string.IsNullOrEmpty(searchName) || candidateNames == null || !candidateNames.Any())
      return null;

    string? bestMatch = null;
    // Subtracting Epsilon does not change any normal threshold value. The separate >= check is
    // what enforces the minimum.
    double bestScore = minimumSimilarity - double.Epsilon; // Ensure we accept matches at exactly minimumSimilarity

    foreach (var candidate in candidateNames)
    {
      double score = CalculateSimilarity(searchName, candidate);

      if (score >= minimumSimilarity && score > bestScore)
      {
        bestScore = score;
        bestMatch = candidate;
      }
    }

    return bestMatch;
  }

  /// <summary>
  /// Finds all matches for a name from a list of candidates.
  /// </summary>
  /// <param name="searchName">The name to find matches for.</param>
  /// <param name="candidateNames">List of candidate names to match against.</param>
  /// <param name="minimumSimilarity">Minimum similarity score required (default: 0.7).</param>
  /// <returns>Dictionary of matching candidate names and their similarity scores.</returns>
  public static Dictionary<string, double> FindAllMatches(
    string searchName,
    IEnumerable<string> candidateNames,
    double minimumSimilarity = 0.7)
  {
    var matches = new Dictionary<string, double>();

    // Unlike FindBestMatch, this returns an empty dictionary rather than null on bad input.
    // Duplicate candidates collapse into one key.
    if (string.IsNullOrEmpty(searchName) || candidateNames == null)
      return matches;

    foreach (var candidate in candidateNames)
    {
      double score = CalculateSimilarity(searchName, candidate);

      if (score >= minimumSimilarity)
      {
        matches[candidate] = score;
      }
    }

    return matches;
  }

  /// <summary>
  /// Maps Google Takeout names to existing person names in the library.
  /// </summary>
  /// <param name="googleNames">Names from Google Takeout metadata.</param>
  /// <param name="existingPeople">Existing person names in the library.</param>
  /// <param name="minimumSimilarity">Minimum similarity score required (default: 0.7).</param>
  /// <returns>Dictionary mapping Google names to existing person names.</returns>
  public static Dictionary<string, string> MapNamesToExistingPeople(
    IEnumerable<string> googleNames,
    IEnumerable<string> existingPeople,
    double minimumSimilarity = 0.7)
  {
    // Keys ignore case, so Google names differing only by case share one entry, and the later one
    // wins. Names with no match above the threshold are left out.
    var mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    if (googleNames == null || existingPeople == null)
      return mapping;

    // Materialized once, because it is enumerated for every Google name.
    var existingPeopleList = existingPeople.ToList();

    foreach (var googleName in googleNames)
    {
      if (string.IsNullOrEmpty(googleName))
        continue;

      // Try exact match first
      var exactMatch = existingPeopleList.FirstOrDefault(p =>
        string.Equals(p, googleName, StringComparison.OrdinalIgnoreCase));

      if (exactMatch != null)
      {
        mapping[googleName] = exactMatch;
        continue;
      }

      // Try fuzzy match
      var fuzzyMatch = FindBestMatch(googleName, existingPeopleList, minimumSimilarity);
      if (fuzzyMatch != null)
      {
        mapping[googleName] = fuzzyMatch;
      }
    }

    return mapping;
  }
}
