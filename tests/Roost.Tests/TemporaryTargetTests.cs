/*
 * Tests for a registry that remembers which saved context was resolved for a target in a running
 * process. Each target is keyed by process instance plus a locator: a file path, else a file id on
 * a volume, else a window handle with its normalized title. The tests store entries with Set and
 * look them up with TryGet, then refresh them with MarkVerified. They also remove entries by
 * explicit clear, by legacy-title or file-identity change, by a liveness probe, or when a process
 * instance ends. Each removal returns prune records that carry a reason and the context id.
 */
using Roost.Core.FileIdentity;
using Roost.Core.Matching;

namespace Roost.Tests;

public class TemporaryTargetTests
{
    /// <summary>
    /// A fixed instant, so the established and verified timestamps can be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
    private static readonly TargetProcessInstance Editor = new(42, Start.AddHours(-1));
    /// <summary>
    /// The third argument is the normalized, upper-cased title that legacy keys use.
    /// </summary>
    private static readonly WindowContextCandidate Window = new("notepad.exe", "plan.txt - Notepad", "PLAN.TXT - NOTEPAD");

    /// <summary>
    /// Every session gets a fresh context id, so records can be traced back to the session that
    /// made them.
    /// </summary>
    private static ContextSessionResolution Session(FileIdentitySnapshot observation) =>
        new(Guid.NewGuid(), Window, observation);

    [Fact]
    public void AnAuthorityIsFoundByTheSameFileAndCleared()
    {
        var registry = new TemporaryTargetResolutionRegistry();
        var observation = Snapshots.File(@"C:\work\plan.txt", '1');
        var key = TemporaryTargetKey.Create(Editor, 100, Window, observation)!;
        var session = Session(observation);

        registry.Set(key, session, 100, Start);
        // The lookup still succeeds with another handle (200), another normalized title and a path
        // that differs only in case, because a path key ignores the handle and title and compares
        // paths upper-cased.
        var found = registry.TryGet(Editor, 200, Window with { NormalizedWindowTitle = "OTHER" }, Snapshots.File(@"c:\WORK\plan.txt", '1'), out var entry);
        registry.MarkVerified(key, 300, Start.AddMinutes(5));
        var verified = registry.Entries.Single();
        // Clearing returns a record for the removed entry; a second clear finds nothing and
        // returns null.
        var cleared = registry.ClearTarget(key);

        Assert.Equal(@"path:C:\WORK\PLAN.TXT", key.Locator);
        Assert.True(found);
        Assert.Same(session, entry.Resolution);
        Assert.Equal(300, verified.NativeHandle);
        Assert.Equal(Start.AddMinutes(5), verified.LastVerifiedUtc);
        Assert.Equal(Start, verified.EstablishedUtc);
        Assert.Equal(TemporaryResolutionPruneReason.ExplicitClear, cleared!.Reason);
        Assert.Equal(session.ContextId, cleared.ContextId);
        Assert.Equal(0, registry.Count);
        Assert.Null(registry.ClearTarget(key));
    }

    [Fact]
    public void KeysPreferThePathThenTheFileIdThenTheWindowHandle()
    {
        var idOnly = Snapshots.File(null, '1');
        var nothing = Snapshots.File(null, null, null);

        // With no path, the locator falls back to the file id plus the upper-cased volume.
        Assert.Equal($"file:{Snapshots.Id('1')}@{Snapshots.VolumeA.ToUpperInvariant()}", TemporaryTargetKey.TrustworthyLocator(idOnly));
        Assert.Null(TemporaryTargetKey.TrustworthyLocator(Snapshots.File(null, '1', null)));
        // With neither path nor file id, Create builds the same legacy key as ForLegacy with
        // handle 7 and the normalized title; with handle 0 it gives no key at all.
        Assert.Equal(TemporaryTargetKey.ForLegacy(Editor, 7, "PLAN.TXT - NOTEPAD"), TemporaryTargetKey.Create(Editor, 7, Window, nothing));
        Assert.Null(TemporaryTargetKey.Create(Editor, 0, Window, nothing));
    }

    [Fact]
    public void LegacyAndChangedTargetsAreInvalidated()
    {
        var registry = new TemporaryTargetResolutionRegistry();
        var nothing = Snapshots.File(null, null, null);
        var observation = Snapshots.File(@"C:\work\plan.txt", '1');
        var oldTitle = TemporaryTargetKey.ForLegacy(Editor, 7, "OLD");
        var sameTitle = TemporaryTargetKey.ForLegacy(Editor, 7, "NEW");
        var otherHandle = TemporaryTargetKey.ForLegacy(Editor, 8, "OLD");
        var identity = TemporaryTargetKey.ForIdentity(Editor, TemporaryTargetKey.TrustworthyLocator(observation)!);
        foreach (var key in new[] { oldTitle, sameTitle, otherHandle }) registry.Set(key, Session(nothing), key.NativeHandle, Start);
        registry.Set(identity, Session(observation), 7, Start);

        // Only oldTitle is dropped: it shares handle 7 but has a title other than "NEW".
        // otherHandle (handle 8) and sameTitle stay.
        var superseded = registry.InvalidateSupersededLegacyTargets(Editor, 7, "NEW");
        var unchanged = registry.InvalidateChangedIdentity(identity, Snapshots.File(@"C:\work\plan.txt", '1'));
        var changed = registry.InvalidateChangedIdentity(identity, Snapshots.File(@"C:\work\plan.txt", '2'));

        Assert.Equal(oldTitle, Assert.Single(superseded).Key);
        Assert.Equal(TemporaryResolutionPruneReason.LegacyTargetInvalidated, superseded[0].Reason);
        Assert.Empty(unchanged);
        Assert.Equal(TemporaryResolutionPruneReason.IdentityChanged, Assert.Single(changed).Reason);
        Assert.Equal(2, registry.Count);
        Assert.All(registry.Clear(), record => Assert.Equal(TemporaryResolutionPruneReason.Shutdown, record.Reason));
        Assert.Equal(0, registry.Count);
    }

    [Fact]
    public void ClosedTargetsAndEndedProcessesArePruned()
    {
        var registry = new TemporaryTargetResolutionRegistry();
        var nothing = Snapshots.File(null, null, null);
        var ended = new TargetProcessInstance(42, Start);
        var alive = TemporaryTargetKey.ForLegacy(Editor, 1, "A");
        var closed = TemporaryTargetKey.ForLegacy(Editor, 2, "B");
        var unknown = TemporaryTargetKey.ForLegacy(Editor, 3, "C");
        var ofEnded = TemporaryTargetKey.ForLegacy(ended, 1, "A");
        foreach (var key in new[] { alive, closed, unknown, ofEnded }) registry.Set(key, Session(nothing), key.NativeHandle, Start);
        // Handle 1 is Alive, which also covers ofEnded. Handle 2 is Closed and handle 3 is
        // Unknown.
        var probe = new HandleProbe(new() { [1] = TargetLivenessState.Alive, [2] = TargetLivenessState.Closed, [3] = TargetLivenessState.Unknown });

        var closedRecords = registry.Prune(probe, Start.AddMinutes(1));
        // The predicate returns true for instances still running, so only the entry of the
        // later-started instance 42 is removed.
        var endedRecords = registry.PruneEndedProcessInstances(instance => instance != ended);

        Assert.Equal(closed, Assert.Single(closedRecords).Key);
        Assert.Equal(TemporaryResolutionPruneReason.TargetClosed, closedRecords[0].Reason);
        Assert.Equal(ofEnded, Assert.Single(endedRecords).Key);
        Assert.Equal(TemporaryResolutionPruneReason.ProcessInstanceEnded, endedRecords[0].Reason);
        Assert.Equal(Start.AddMinutes(1), registry.Entries.Single(entry => entry.Key == alive).LastVerifiedUtc);
        Assert.Equal(Start, registry.Entries.Single(entry => entry.Key == unknown).LastVerifiedUtc);
    }

    /// <summary>The registry's caller hands in a probe; this one answers by window handle.</summary>
    private sealed class HandleProbe(Dictionary<nint, TargetLivenessState> states) : ITargetLivenessProbe
    {
        /// <summary>
        /// The indexer throws on a handle missing from the map; every stored key uses handle 1, 2
        /// or 3.
        /// </summary>
        public TargetLivenessState Probe(TemporaryTargetResolution entry) => states[entry.NativeHandle];
    }
}
