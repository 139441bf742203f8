/*
 * Declares the enumerations that describe what a note search covers and how its results are
 * scoped, sorted and limited in time.
 */
namespace Roost.Core.Search;

public enum NoteSearchUnitType
{
    Title,
    Context,
    BodyBlock,
}

public enum NoteSearchScope
{
    AllNotes,
    Attached,
    Standalone,
}

public enum NoteSearchSortMode
{
    Relevance,
    RecentlyUpdated,
    RecentlyCreated,
}

public enum NoteSearchTimeFilter
{
    AnyTime,
    PastDay,
    PastWeek,
    PastMonth,
}
