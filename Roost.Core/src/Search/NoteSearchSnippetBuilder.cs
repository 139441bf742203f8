/*
 * Builds up to four preview snippets of a note for a query. Phrases, then terms, are used as
 * anchors, and each anchor yields at most one snippet: its first occurrence in the first unit that
 * contains it, with units ordered title, context, then the rest. A snippet is a window around that
 * match, widened to whitespace, with "..." on each side that was cut. Its highlights mark every
 * occurrence of any term or phrase inside the window.
 */
namespace Roost.Core.Search;

public static class NoteSearchSnippetBuilder
{
    private const int MaxSnippets = 4;
    private const int WindowRadius = 60;
    private const int BoundarySearchMargin = 24;

    public static IReadOnlyList<NoteSearchSnippet> Build(NoteSearchQuery query, IReadOnlyList<NoteSearchUnitRecord> units)
    {
        // OrderBy is stable, so units of the same type keep their input order.
        var orderedUnits = units
            .OrderBy(unit => unit.UnitType switch
            {
                NoteSearchUnitType.Title => 0,
                NoteSearchUnitType.Context => 1,
                _ => 2
            })
            .ToList();
        var snippets = new List<NoteSearchSnippet>();
        var anchors = query.Phrases.Select(phrase => phrase.Phrase)
            .Concat(query.Terms.Select(term => term.Term));

        foreach (var anchor in anchors)
        {
            // Anchors with no match do not use up any of the four slots.
            if (snippets.Count >= MaxSnippets)
            {
                break;
            }

            var snippet = FindSnippetForAnchor(anchor, orderedUnits, query);
            if (snippet is not null)
            {
                snippets.Add(snippet);
            }
        }

        return snippets;
    }

    private static NoteSearchSnippet? FindSnippetForAnchor(
        string anchor,
        IReadOnlyList<NoteSearchUnitRecord> units,
        NoteSearchQuery query)
    {
        foreach (var unit in units)
        {
            var occurrences = NoteSearchTextMatcher.FindOccurrences(unit.SearchText, anchor);
            if (occurrences.Count == 0)
            {
                continue;
            }

            var (matchStart, matchLength) = occurrences[0];
            return BuildSnippet(unit, matchStart, matchLength, query);
        }

        return null;
    }

    private static NoteSearchSnippet BuildSnippet(
        NoteSearchUnitRecord unit,
        int matchStart,
        int matchLength,
        NoteSearchQuery query)
    {
        var text = unit.SearchText;
        // For example, a 5-character match at 100 in 400 characters gives a window from 40 to 165
        // before widening.
        var start = Math.Max(0, matchStart - WindowRadius);
        var end = Math.Min(text.Length, matchStart + matchLength + WindowRadius);

        var leftBoundaryLimit = Math.Max(0, start - BoundarySearchMargin);
        // Each edge moves outward until it meets whitespace, for at most 24 more characters; if
        // there is none, the edge stays at the limit, mid-word.
        while (start > leftBoundaryLimit && !char.IsWhiteSpace(text[start]))
        {
            start--;
        }

        var rightBoundaryLimit = Math.Min(text.Length, end + BoundarySearchMargin);
        while (end < rightBoundaryLimit && !char.IsWhiteSpace(text[end]))
        {
            end++;
        }

        // Trim drops whitespace the edges landed on, while the ellipses depend on the untrimmed
        // edges.
        var window = text[start..end].Trim();
        var prefix = start > 0 ? "..." : string.Empty;
        var suffix = end < text.Length ? "..." : string.Empty;
        var snippetText = prefix + window + suffix;

        var highlights = new List<NoteSearchHighlightSpan>();
        var anchors = query.Terms.Select(item => item.Term)
            .Concat(query.Phrases.Select(item => item.Phrase));

        foreach (var anchor in anchors)
        {
            // Highlights are searched again in the trimmed window, so matches cut by its edge are
            // not marked. Offsets are shifted by the prefix to index into the snippet text.
            foreach (var (anchorStart, anchorLength) in NoteSearchTextMatcher.FindOccurrences(window, anchor))
            {
                highlights.Add(new NoteSearchHighlightSpan(
                    Start: anchorStart + prefix.Length,
                    Length: anchorLength));
            }
        }

        return new NoteSearchSnippet(
            Source: unit.UnitType,
            UnitId: unit.UnitId,
            Text: snippetText,
            Highlights: highlights.OrderBy(span => span.Start).ToArray());
    }
}
