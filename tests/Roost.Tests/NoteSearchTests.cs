/*
 * Runs NoteSearchSqliteIndex against an in-memory SQLite database with a clock fixed at Now, so
 * note ages and time filters give the same results on every run. Each test indexes notes with
 * IndexNote, whose second argument is the context display name or null for a standalone note, then
 * queries through Search, which packs scope, sort, time filter and the archived switch into a
 * NoteSearchRequest. xUnit creates a new instance per test, so every test starts with an empty
 * index, released by Dispose.
 */
using Roost.Core.Models;
using Roost.Core.Search;

namespace Roost.Tests;

public sealed class NoteSearchTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 6, 30, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The in-memory database belongs to this instance only, and FixedClock makes the index's
    /// current time equal Now.
    /// </summary>
    private readonly NoteSearchSqliteIndex _index = new("Data Source=:memory:", new FixedClock());

    public void Dispose() => _index.Dispose();

    /// <summary>
    /// UpdatedUtc is daysOld days before Now and CreatedUtc one day earlier; daysOld 3 gives
    /// updated Now minus 3 days and created Now minus 4.
    /// </summary>
    private static RoostNote Note(string title, string text, int daysOld = 0, Guid? contextId = null, NoteLifecycleState state = NoteLifecycleState.Active) => new()
    {
        Title = title,
        Text = text,
        ContextId = contextId,
        LifecycleState = state,
        CreatedUtc = Now.AddDays(-daysOld - 1),
        UpdatedUtc = Now.AddDays(-daysOld),
    };

    /// <summary>
    /// Keeps the parsed markdown both as plain Text and as serialized FormattedContent; the snippet
    /// assertions below show matches reported per body block of such a note.
    /// </summary>
    private static RoostNote RichNote(string title, string markdown)
    {
        var document = MarkdownDocumentCodec.Parse(markdown);
        var note = Note(title, RichTextDocumentCodec.ToPlainText(document));
        note.ContentFormat = NoteContentFormat.RichText;
        note.FormattedContent = RichTextDocumentCodec.Serialize(document);
        return note;
    }

    private IReadOnlyList<NoteSearchResult> Search(string? query, NoteSearchScope scope = NoteSearchScope.AllNotes, NoteSearchSortMode sort = NoteSearchSortMode.Relevance, NoteSearchTimeFilter time = NoteSearchTimeFilter.AnyTime, bool archived = false) =>
        _index.Search(new NoteSearchRequest(query, scope, sort, time, archived));

    private static string[] Titles(IEnumerable<NoteSearchResult> results) => results.Select(result => result.Title).ToArray();

    [Fact]
    public void NotesAreFoundInRankedOrderWithSnippets()
    {
        var garden = RichNote("Garden", "# Spring\n\nPlant the tomato seedlings after the last frost.\n\n- water daily");
        var shopping = Note("Shopping", "Buy tomatoes and basil.");
        var planning = Note("Weekly planning", "Nothing about plants here.", contextId: Guid.NewGuid());
        // Only the attached planning note gets a context display name.
        foreach (var note in new[] { garden, shopping, planning }) _index.IndexNote(note, note.ContextId is null ? null : "Tomato project");
        _index.IndexNote(Note("Unrelated", "Car service on Friday."), null);

        // Garden ranks first with the word and the phrase in its text, Weekly planning next
        // through its context name alone, and Shopping last through 'tomatoes', so a longer word
        // starting with the term also matches.
        var results = Search("tomato \"last frost\"");

        Assert.Equal(["Garden", "Weekly planning", "Shopping"], Titles(results));
        var best = results[0];
        Assert.Equal((3, 3, true, false), (best.MatchedTermCount, best.TotalTermCount, best.HasExactPhraseMatch, best.IsAttached));
        Assert.True(best.HasProximityMatch);
        var snippet = best.Snippets[0];
        Assert.Equal("Plant the tomato seedlings after the last frost.", snippet.Text);
        Assert.Equal(NoteSearchUnitType.BodyBlock, snippet.Source);
        // The highlights include each word and the phrase span covering two of them, so spans can
        // overlap.
        Assert.Equal(["tomato", "last", "last frost", "frost"], snippet.Highlights.Select(span => snippet.Text.Substring(span.Start, span.Length)));
        Assert.True(results[1].HasContextMatch);
        Assert.Equal("Tomato project", results[1].ContextDisplayName);
        Assert.Equal("tomatoes", shoppingHighlight(results[2]));

        // Returns the text of the first highlight in the first snippet.
        static string shoppingHighlight(NoteSearchResult result) =>
            result.Snippets[0].Text.Substring(result.Snippets[0].Highlights[0].Start, result.Snippets[0].Highlights[0].Length);
    }

    [Fact]
    public void ReindexingANoteReplacesItsUnits()
    {
        // The same note instance, hence the same Id, is indexed twice; the second call replaces
        // the first text, so the old word finds nothing.
        var note = Note("Draft", "The first version mentions giraffes.");
        _index.IndexNote(note, null);
        note.Text = "The second version mentions zebras.";
        _index.IndexNote(note, null);

        Assert.Empty(Search("giraffes"));
        Assert.Equal(note.Id, Search("zebras").Single().NoteId);
    }

    [Fact]
    public void TrashedNotesNeverComeBackAndArchivedOnesOnRequest()
    {
        _index.IndexNote(Note("Active", "budget"), null);
        _index.IndexNote(Note("Archived", "budget", state: NoteLifecycleState.Archived), null);
        _index.IndexNote(Note("Trashed", "budget", state: NoteLifecycleState.Trashed), null);

        // Trashed notes stay out even with archived requested; archived ones appear only with it,
        // after the active note and flagged IsArchived.
        var withArchived = Search("budget", archived: true);

        Assert.Equal(["Active"], Titles(Search("budget")));
        Assert.Equal(["Active", "Archived"], Titles(withArchived));
        Assert.True(withArchived[1].IsArchived);
    }

    [Fact]
    public void ScopeTimeAndSortNarrowAndOrderTheResults()
    {
        var context = Guid.NewGuid();
        // Update ages are 20, 3, 0 and 2 days, creation ages 21, 4, 1 and 90. The time filters go
        // by updates, so the note created 90 days ago but updated 2 days ago is within the past
        // week; relevance puts the note with 'meeting' twice first.
        _index.IndexNote(Note("Old attached", "meeting", daysOld: 20, contextId: context), "Acme");
        _index.IndexNote(Note("Recent standalone", "meeting meeting", daysOld: 3), null);
        _index.IndexNote(Note("Today", "meeting", daysOld: 0), null);
        var created = Note("Created first", "meeting", daysOld: 2);
        created.CreatedUtc = Now.AddDays(-90);
        _index.IndexNote(created, null);

        Assert.Equal(["Old attached"], Titles(Search("meeting", NoteSearchScope.Attached)));
        Assert.Equal(3, Search("meeting", NoteSearchScope.Standalone).Count);
        Assert.Equal(["Today"], Titles(Search("meeting", time: NoteSearchTimeFilter.PastDay)));
        Assert.Equal(3, Search("meeting", time: NoteSearchTimeFilter.PastWeek).Count);
        Assert.Equal(4, Search("meeting", time: NoteSearchTimeFilter.PastMonth).Count);
        Assert.Equal(["Today", "Created first", "Recent standalone", "Old attached"], Titles(Search("meeting", sort: NoteSearchSortMode.RecentlyUpdated)));
        Assert.Equal(["Today", "Recent standalone", "Old attached", "Created first"], Titles(Search("meeting", sort: NoteSearchSortMode.RecentlyCreated)));
        Assert.Equal("Recent standalone", Search("meeting")[0].Title);
    }

    /// <summary>
    /// Only spaces, or quotes around only spaces, leave no term, so nothing is returned.
    /// </summary>
    [Theory]
    [InlineData("   ")]
    [InlineData("\"  \"")]
    public void AnEmptyQueryFindsNothing(string query)
    {
        _index.IndexNote(Note("Any", "text"), null);

        Assert.Empty(Search(query));
    }

    [Fact]
    public void AQuoteInsideAWordIsSearchedAsText()
    {
        // A quote inside a word does not start a phrase; the word is searched as plain text and
        // found.
        _index.IndexNote(Note("Quote", "He said don\"t wait."), null);

        var results = Search("don\"t");

        Assert.Equal("Quote", Assert.Single(results).Title);
    }

    /// <summary>
    /// Returns Now for every GetUtcNow call.
    /// </summary>
    private sealed class FixedClock : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
