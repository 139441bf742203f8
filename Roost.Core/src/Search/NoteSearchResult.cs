using System;
using System.Collections.Generic;

namespace Roost.Core.Search;

/// <summary>
/// One note's search hit; MatchedTermCount is at most TotalTermCount.
/// </summary>
public sealed record NoteSearchResult(
    Guid NoteId,
    string Title,
    bool IsAttached,
    string ContextDisplayName,
    bool IsArchived,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    int MatchedTermCount,
    int TotalTermCount,
    bool HasExactPhraseMatch,
    bool HasProximityMatch,
    bool HasTitleMatch,
    bool HasContextMatch,
    double Bm25Score,
    IReadOnlyList<NoteSearchSnippet> Snippets);
