namespace Roost.Core.Search;

/// <summary>
/// Passed in to be indexed; has the same fields as NoteSearchUnitRecord, but the two record types
/// are distinct and never convert implicitly.
/// </summary>
public sealed record NoteSearchUnitEntry(
    Guid NoteId,
    string UnitId,
    NoteSearchUnitType UnitType,
    string SearchText);

public sealed record NoteSearchUnitRecord(
    Guid NoteId,
    string UnitId,
    NoteSearchUnitType UnitType,
    string SearchText);

public sealed record NoteSearchRequest(
    string? Query,
    NoteSearchScope Scope,
    NoteSearchSortMode Sort,
    NoteSearchTimeFilter TimeFilter,
    bool IncludeArchived);

/// <summary>
/// Start and Length are positions within the snippet's Text.
/// </summary>
public readonly record struct NoteSearchHighlightSpan(
    int Start,
    int Length);

public sealed record NoteSearchSnippet(
    NoteSearchUnitType Source,
    string UnitId,
    string Text,
    IReadOnlyList<NoteSearchHighlightSpan> Highlights);
