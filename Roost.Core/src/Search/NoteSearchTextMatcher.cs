/*
 * Finds case-insensitive occurrences of a search term in text as (start, length) pairs. A term
 * without inner whitespace matches whole words, either exactly or after both sides pass through a
 * light suffix stripper. A term with inner whitespace matches as a substring bounded by
 * non-alphanumeric characters or the ends of the text. ContainsAllTerms applies this to each term
 * in turn.
 */
using System.Text.RegularExpressions;

namespace Roost.Core.Search;

public static class NoteSearchTextMatcher
{
    /// <summary>
    /// A word is a run of Unicode letters, digits and apostrophes, so "don't" is one word and
    /// "e-mail" is two.
    /// </summary>
    private static readonly Regex WordPattern = new(@"[\p{L}\p{N}']+", RegexOptions.Compiled);

    public static IReadOnlyList<(int Start, int Length)> FindOccurrences(string text, string term)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(term))
        {
            return Array.Empty<(int, int)>();
        }

        // Trimming keeps outer spaces from making a single word look like a phrase.
        var normalizedTerm = term.Trim();
        var hasPhraseSpace = normalizedTerm.Any(char.IsWhiteSpace);
        if (!hasPhraseSpace)
        {
            return FindWordOccurrences(text, normalizedTerm);
        }

        return FindPhraseOccurrences(text, normalizedTerm);
    }

    private static IReadOnlyList<(int Start, int Length)> FindWordOccurrences(string text, string term)
    {
        var lightStem = StripLightSuffix(term);
        var results = new List<(int, int)>();
        foreach (Match match in WordPattern.Matches(text))
        {
            var word = match.Value;
            // For example, the term "walked" strips to "walk" and so matches "walks" and "walking"
            // as well.
            if (string.Equals(word, term, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(StripLightSuffix(word), lightStem, StringComparison.OrdinalIgnoreCase))
            {
                results.Add((match.Index, match.Length));
            }
        }

        return results;
    }

    private static IReadOnlyList<(int Start, int Length)> FindPhraseOccurrences(string text, string phrase)
    {
        var results = new List<(int, int)>();
        var searchStart = 0;
        // The search moves forward by one character, so overlapping matches are found too. Inner
        // spaces must match exactly, so "new york" does not match "new  york" with two spaces.
        while (searchStart <= text.Length - phrase.Length)
        {
            var found = text.IndexOf(phrase, searchStart, StringComparison.OrdinalIgnoreCase);
            if (found < 0)
            {
                break;
            }

            // Here only letters and digits block a boundary, so an apostrophe next to the phrase
            // still counts as one, unlike in word matching.
            var leftBoundary = found == 0 || !char.IsLetterOrDigit(text[found - 1]);
            var rightIndex = found + phrase.Length;
            var rightBoundary = rightIndex >= text.Length || !char.IsLetterOrDigit(text[rightIndex]);
            if (leftBoundary && rightBoundary)
            {
                results.Add((found, phrase.Length));
            }

            searchStart = found + 1;
        }

        return results;
    }

    /// <summary>
    /// An empty term list gives false, and any blank term also gives false because it has no
    /// occurrences.
    /// </summary>
    public static bool ContainsAllTerms(string text, IReadOnlyList<string> terms)
    {
        if (terms.Count == 0)
        {
            return false;
        }

        foreach (var term in terms)
        {
            if (FindOccurrences(text, term).Count == 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The rules are tried in order and the first match wins; the length checks keep short words
    /// whole. For example, "boxes" becomes "box", "quickly" becomes "quick", while "sing", "bus"
    /// and "class" stay as they are. The result is always lowercase.
    /// </summary>
    private static string StripLightSuffix(string word)
    {
        var lower = word.ToLowerInvariant();
        if (lower.Length > 5 && lower.EndsWith("ing", StringComparison.Ordinal))
        {
            return lower[..^3];
        }

        if (lower.Length > 4 && lower.EndsWith("ed", StringComparison.Ordinal))
        {
            return lower[..^2];
        }

        if (lower.Length > 4 && lower.EndsWith("es", StringComparison.Ordinal))
        {
            return lower[..^2];
        }

        if (lower.Length > 4 && lower.EndsWith("ly", StringComparison.Ordinal))
        {
            return lower[..^2];
        }

        if (lower.Length > 3 && lower.EndsWith('s') && !lower.EndsWith("ss", StringComparison.Ordinal))
        {
            return lower[..^1];
        }

        return lower;
    }
}
