/*
 * Stores notes and their search units in SQLite and answers searches over them. IndexNote turns a
 * note into units with NoteSearchUnitBuilder and rewrites that note's rows in one transaction.
 * Search parses the query and asks FTS5 for candidate notes, filtered by lifecycle, scope and
 * update time. It then reads back every unit of the matching notes, works out which query terms
 * each note contains, and hands each candidate to NoteSearchRanker. Both queries use the same
 * match expression, and the per-note unit lookup depends on them seeing the same rows.
 */
using Microsoft.Data.Sqlite;
using Roost.Core.Models;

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

/// <summary>
/// Read back per note by ReadUnits, in indexing order, and passed to NoteSearchRanker.BuildResult
/// with the rest of the candidate.
/// </summary>
public sealed record NoteSearchUnitRecord(
    Guid NoteId,
    string UnitId,
    NoteSearchUnitType UnitType,
    string SearchText);

/// <summary>
/// A null Query is parsed as an empty string and so returns no results; TimeFilter is turned into
/// an updated-since cutoff measured from the time provider's current time.
/// </summary>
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

/// <summary>
/// SQLite full-text index of notes: one row per note, and an FTS5 table of the units that
/// NoteSearchUnitBuilder builds. The porter tokenizer lines stems up with NoteSearchTextMatcher's
/// light stemming. Trashed notes are never returned, and archived ones only on request.
/// </summary>
public sealed class NoteSearchSqliteIndex : IDisposable
{
    /// <summary>
    /// Opened once in the constructor and used by every method until Dispose.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Only Search reads it, to anchor the time filter cutoffs.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public NoteSearchSqliteIndex(string connectionString, TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _connection = new SqliteConnection(connectionString);
        // The connection opens here, so a bad connection string fails in the constructor rather
        // than on first use.
        _connection.Open();
        using var command = _connection.CreateCommand();
        // Times are stored as UTC ticks, so they compare as numbers.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS search_notes (
                note_id TEXT PRIMARY KEY,
                title TEXT NOT NULL,
                context_id TEXT NULL,
                context_display_name TEXT NULL,
                lifecycle_state INTEGER NOT NULL,
                created_utc INTEGER NOT NULL,
                updated_utc INTEGER NOT NULL);
            CREATE VIRTUAL TABLE IF NOT EXISTS search_units USING fts5(
                note_id UNINDEXED,
                unit_id UNINDEXED,
                unit_type UNINDEXED,
                search_text,
                tokenize = 'porter unicode61');
            """;
        // IF NOT EXISTS lets an existing database be reopened with its data kept; tables that
        // already exist are left as they are.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Replaces the note's row and all of its units in one transaction.
    /// </summary>
    public void IndexNote(RoostNote note, string? contextDisplayName)
    {
        ArgumentNullException.ThrowIfNull(note);
        // Units are built before the transaction begins, so an exception from the builder leaves
        // the stored rows untouched.
        var units = NoteSearchUnitBuilder.Build(note, contextDisplayName);
        using var transaction = _connection.BeginTransaction();
        using (var command = _connection.CreateCommand())
        {
            // FTS5 tables have no key that INSERT OR REPLACE could match, so old units need this
            // explicit delete; the note row is replaced on its primary key instead. Re-indexing
            // therefore leaves only the new rows.
            command.CommandText = """
                DELETE FROM search_units WHERE note_id = $noteId;
                INSERT OR REPLACE INTO search_notes
                    (note_id, title, context_id, context_display_name, lifecycle_state, created_utc, updated_utc)
                VALUES ($noteId, $title, $contextId, $contextDisplayName, $lifecycleState, $createdUtc, $updatedUtc);
                """;
            // "N" gives 32 hex digits with no hyphens, and Guid.Parse in Search and ReadUnits
            // reads that form back; the unit rows must use the same format for the delete and
            // joins to match.
            command.Parameters.AddWithValue("$noteId", note.Id.ToString("N"));
            command.Parameters.AddWithValue("$title", note.Title ?? string.Empty);
            // A missing context is stored as SQL NULL, which both the scope filter and IsAttached
            // test with IS NULL.
            command.Parameters.AddWithValue("$contextId", (object?)note.ContextId?.ToString("N") ?? DBNull.Value);
            command.Parameters.AddWithValue("$contextDisplayName", (object?)contextDisplayName ?? DBNull.Value);
            command.Parameters.AddWithValue("$lifecycleState", (int)note.LifecycleState);
            command.Parameters.AddWithValue("$createdUtc", note.CreatedUtc.UtcTicks);
            command.Parameters.AddWithValue("$updatedUtc", note.UpdatedUtc.UtcTicks);
            command.ExecuteNonQuery();
        }

        foreach (var unit in units)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                INSERT INTO search_units (note_id, unit_id, unit_type, search_text)
                VALUES ($noteId, $unitId, $unitType, $searchText);
                """;
            // The delete above keys on note.Id, so a unit carrying a different NoteId would
            // survive the next re-index of this note.
            command.Parameters.AddWithValue("$noteId", unit.NoteId.ToString("N"));
            command.Parameters.AddWithValue("$unitId", unit.UnitId);
            command.Parameters.AddWithValue("$unitType", (int)unit.UnitType);
            command.Parameters.AddWithValue("$searchText", unit.SearchText);
            command.ExecuteNonQuery();
        }

        // If anything throws before this point, disposing the transaction rolls it back and the
        // note's previous rows stay in place.
        transaction.Commit();
    }

    public IReadOnlyList<NoteSearchResult> Search(NoteSearchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var query = NoteSearchQuery.Parse(request.Query ?? string.Empty);
        // An empty query returns nothing instead of listing every note.
        if (query.IsEmpty)
        {
            return [];
        }

        var now = _timeProvider.GetUtcNow();
        // Cutoffs are relative to now; for example, PastWeek gives now minus seven days, and a
        // note updated exactly at that instant still passes because the SQL uses >=. PastMonth
        // steps back one calendar month, and any other filter gives null, which turns the time
        // condition off.
        DateTimeOffset? updatedSince = request.TimeFilter switch
        {
            NoteSearchTimeFilter.PastDay => now.AddDays(-1),
            NoteSearchTimeFilter.PastWeek => now.AddDays(-7),
            NoteSearchTimeFilter.PastMonth => now.AddMonths(-1),
            _ => null,
        };

        var candidates = new List<(Guid NoteId, string Title, bool IsAttached, string ContextDisplayName, bool IsArchived, DateTimeOffset CreatedUtc, DateTimeOffset UpdatedUtc, double Score)>();
        using (var command = _connection.CreateCommand())
        {
            // A note's score is its best (lowest) unit bm25. bm25 cannot sit inside an aggregate,
            // so the unit hits are materialized first.
            command.CommandText = """
                WITH hits AS MATERIALIZED (
                    SELECT note_id, bm25(search_units) AS unit_score
                    FROM search_units WHERE search_units MATCH $match)
                SELECT n.note_id, n.title, n.context_id, n.context_display_name, n.lifecycle_state,
                       n.created_utc, n.updated_utc, m.score
                FROM (SELECT note_id, MIN(unit_score) AS score FROM hits GROUP BY note_id) AS m
                JOIN search_notes AS n ON n.note_id = m.note_id
                WHERE n.lifecycle_state <> $trashed
                  AND ($includeArchived OR n.lifecycle_state <> $archived)
                  AND ($scope = $allNotes
                       OR ($scope = $attached AND n.context_id IS NOT NULL)
                       OR ($scope = $standalone AND n.context_id IS NULL))
                  AND ($updatedSince IS NULL OR n.updated_utc >= $updatedSince)
                ORDER BY m.score, n.note_id;
                """;
            command.Parameters.AddWithValue("$match", query.CandidateMatchExpression);
            command.Parameters.AddWithValue("$trashed", (int)NoteLifecycleState.Trashed);
            command.Parameters.AddWithValue("$archived", (int)NoteLifecycleState.Archived);
            // The bool is bound as 1 or 0, so true makes the archived exclusion in the SQL pass
            // for every row.
            command.Parameters.AddWithValue("$includeArchived", request.IncludeArchived);
            // A Scope value that equals none of the three bound constants satisfies no branch of
            // the scope condition, so it returns no rows.
            command.Parameters.AddWithValue("$scope", (int)request.Scope);
            command.Parameters.AddWithValue("$allNotes", (int)NoteSearchScope.AllNotes);
            command.Parameters.AddWithValue("$attached", (int)NoteSearchScope.Attached);
            command.Parameters.AddWithValue("$standalone", (int)NoteSearchScope.Standalone);
            // A null cutoff is bound as NULL, which makes the IS NULL test true and keeps every
            // update time.
            command.Parameters.AddWithValue("$updatedSince", (object?)updatedSince?.UtcTicks ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Columns are read by position in SELECT order. A non-null context_id marks the
                // note as attached, a NULL display name becomes empty, and stored ticks are read
                // back as UTC.
                candidates.Add((
                    Guid.Parse(reader.GetString(0)),
                    reader.GetString(1),
                    !reader.IsDBNull(2),
                    reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    reader.GetInt32(4) == (int)NoteLifecycleState.Archived,
                    new DateTimeOffset(reader.GetInt64(5), TimeSpan.Zero),
                    new DateTimeOffset(reader.GetInt64(6), TimeSpan.Zero),
                    reader.GetDouble(7)));
            }
        }

        // This reruns the match to fetch every unit of the matching notes, including units that
        // did not match, so the term check and the ranker see the whole note.
        var unitsByNote = ReadUnits(query.CandidateMatchExpression);
        // Select is deferred, so results are built only when the sort below calls ToArray.
        var results = candidates.Select(candidate =>
        {
            // The indexer throws if a candidate has no units in the second query's result.
            var units = unitsByNote[candidate.NoteId];
            // A term counts as matched if NoteSearchTextMatcher finds it in any unit of the note.
            // The set ignores case, so terms that differ only in case collapse into one entry.
            var matchedTerms = query.Terms
                .Where(term => units.Any(unit => NoteSearchTextMatcher.FindOccurrences(unit.SearchText, term.Term).Count > 0))
                .Select(term => term.Term)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return NoteSearchRanker.BuildResult(
                candidate.NoteId,
                candidate.Title,
                candidate.IsAttached,
                candidate.ContextDisplayName,
                candidate.IsArchived,
                candidate.CreatedUtc,
                candidate.UpdatedUtc,
                query,
                matchedTerms,
                units,
                candidate.Score);
        });

        // LINQ ordering is stable, so ties in date or ranker score keep the SQL order of best bm25
        // first, then note id.
        return request.Sort switch
        {
            NoteSearchSortMode.RecentlyUpdated => results.OrderByDescending(result => result.UpdatedUtc).ToArray(),
            NoteSearchSortMode.RecentlyCreated => results.OrderByDescending(result => result.CreatedUtc).ToArray(),
            _ => results.OrderByDescending(NoteSearchRanker.ComputeScore).ToArray(),
        };
    }

    /// <summary>
    /// Closes the shared connection; the index cannot be used afterwards.
    /// </summary>
    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// Every unit of every note that has a unit matching the expression, in indexing order.
    /// </summary>
    private Dictionary<Guid, List<NoteSearchUnitRecord>> ReadUnits(string matchExpression)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT note_id, unit_id, unit_type, search_text FROM search_units
            WHERE note_id IN (SELECT note_id FROM search_units WHERE search_units MATCH $match)
            ORDER BY rowid;
            """;
        command.Parameters.AddWithValue("$match", matchExpression);
        using var reader = command.ExecuteReader();
        var units = new Dictionary<Guid, List<NoteSearchUnitRecord>>();
        while (reader.Read())
        {
            var noteId = Guid.Parse(reader.GetString(0));
            // The first unit seen for a note creates its list; rowid order keeps each list in the
            // order the units were inserted.
            if (!units.TryGetValue(noteId, out var noteUnits)) units[noteId] = noteUnits = [];
            // The unit type is cast back from the integer IndexNote stored.
            noteUnits.Add(new NoteSearchUnitRecord(noteId, reader.GetString(1), (NoteSearchUnitType)reader.GetInt32(2), reader.GetString(3)));
        }

        return units;
    }
}
