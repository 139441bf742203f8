/*
 * Condenses one note's search units into result flags, then folds those flags into a single
 * ranking number. BuildResult checks the units for a verbatim phrase, a unit that holds every
 * term, and hits in title or context units, and it also builds the snippets. ComputeScore reads
 * only the finished result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Roost.Core.Search;

public static class NoteSearchRanker
{
    private const double ArchivePenalty = 10_000.0;

    public static NoteSearchResult BuildResult(
        Guid noteId,
        string title,
        bool isAttached,
        string contextDisplayName,
        bool isArchived,
        DateTimeOffset createdUtc,
        DateTimeOffset updatedUtc,
        NoteSearchQuery query,
        IReadOnlySet<string> matchedTerms,
        IReadOnlyList<NoteSearchUnitRecord> units,
        double bm25Score)
    {
        var hasExactPhraseMatch = query.Phrases.Count > 0
            && query.Phrases.Any(phrase => units.Any(unit =>
                NoteSearchTextMatcher.FindOccurrences(unit.SearchText, phrase.Phrase).Count > 0));
        IReadOnlyList<string> distinctTerms = query.Terms.Select(term => term.Term).ToArray();
        // Proximity needs at least two distinct terms, all present in one unit. Terms spread
        // across different units do not count.
        var hasProximityMatch = distinctTerms.Count > 1
            && units.Any(unit => NoteSearchTextMatcher.ContainsAllTerms(unit.SearchText, distinctTerms));
        var hasTitleMatch = units.Any(unit => unit.UnitType == NoteSearchUnitType.Title && QueryMatchesText(query, unit.SearchText));
        var hasContextMatch = units.Any(unit => unit.UnitType == NoteSearchUnitType.Context && QueryMatchesText(query, unit.SearchText));

        return new NoteSearchResult(
            noteId,
            title,
            isAttached,
            contextDisplayName,
            isArchived,
            createdUtc,
            updatedUtc,
            matchedTerms.Count,
            query.Terms.Count,
            hasExactPhraseMatch,
            hasProximityMatch,
            hasTitleMatch,
            hasContextMatch,
            bm25Score,
            NoteSearchSnippetBuilder.Build(query, units));
    }

    /// <summary>
    /// Weights fall in powers of ten, so each matched term outweighs every flag below it. The
    /// archive penalty of 10,000 outweighs the title and context bonuses combined.
    /// </summary>
    public static double ComputeScore(NoteSearchResult result)
    {
        var score = result.MatchedTermCount * 10_000_000.0;
        if (result.HasExactPhraseMatch)
        {
            score += 1_000_000.0;
        }

        if (result.HasProximityMatch)
        {
            score += 100_000.0;
        }

        if (result.IsArchived)
        {
            score -= ArchivePenalty;
        }

        if (result.HasTitleMatch)
        {
            score += 1_000.0;
        }

        if (result.HasContextMatch)
        {
            score += 100.0;
        }

        // Bm25Score is subtracted, so a lower value raises the score. With 2 matched terms, a
        // phrase hit, a title hit and Bm25Score -3.5, the score is 20,000,000 + 1,000,000 + 1,000
        // + 3.5 = 21,001,003.5.
        score += -result.Bm25Score;

        return score;
    }

    private static bool QueryMatchesText(NoteSearchQuery query, string text)
        => query.Terms.Any(term => NoteSearchTextMatcher.FindOccurrences(text, term.Term).Count > 0)
            || query.Phrases.Any(phrase => NoteSearchTextMatcher.FindOccurrences(text, phrase.Phrase).Count > 0);
}
