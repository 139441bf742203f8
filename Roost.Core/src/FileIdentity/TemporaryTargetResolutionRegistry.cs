using Roost.Core.Matching;

namespace Roost.Core.FileIdentity;

/// <summary>
/// Session-only target authorization. It is deliberately volatile: user-selected authority must
/// never be auto-created by the context store or persisted to the ADR 0009 settings tree.
/// </summary>
public sealed class TemporaryTargetResolutionRegistry
{
  /// <summary>
  /// Count must rise above this value, not merely reach it, before ExceedsDiagnosticThreshold
  /// reports true; 64 entries is still under the threshold.
  /// </summary>
  public const int DiagnosticEntryThreshold = 64;

  /// <summary>
  /// Every read and write of this dictionary happens under _gate, so each public member sees one
  /// consistent state.
  /// </summary>
  private readonly Dictionary<TemporaryTargetKey, TemporaryTargetResolution> _entries = [];
  private readonly object _gate = new();

  /// <summary>Number of currently live session-only authorizations.</summary>
  public int Count { get { lock (_gate) return _entries.Count; } }

  /// <summary>Snapshot of entries for diagnostics.</summary>
  public IReadOnlyList<TemporaryTargetResolution> Entries
  {
    // The copy is taken inside the lock, so callers can enumerate it while other threads change
    // the registry.
    get { lock (_gate) return [.. _entries.Values]; }
  }

  /// <summary>Create or replace authority for the invocation's fresh target observation.</summary>
  public TemporaryTargetResolution Set(
    TemporaryTargetKey key,
    ContextSessionResolution resolution,
    nint nativeHandle,
    DateTimeOffset now)
  {
    ArgumentNullException.ThrowIfNull(key);
    ArgumentNullException.ThrowIfNull(resolution);
    // Both timestamps start at now, so a fresh entry counts as verified at the moment it is
    // established.
    var entry = new TemporaryTargetResolution(key, resolution, nativeHandle, now, now);
    // An existing entry under an equal key is overwritten, which resets its established time.
    lock (_gate) _entries[key] = entry;
    return entry;
  }

  /// <summary>Look up authority for the current fresh target observation.</summary>
  public bool TryGet(
    TargetProcessInstance processInstance,
    nint nativeHandle,
    WindowContextCandidate window,
    FileIdentitySnapshot fileObservation,
    out TemporaryTargetResolution entry)
  {
    entry = null!;
    // The key is built the same way as for Set, so a file identity wins over the handle and title,
    // and with neither available nothing can match.
    var key = TemporaryTargetKey.Create(processInstance, nativeHandle, window, fileObservation);
    if (key is null) return false;
    lock (_gate)
    {
      if (!_entries.TryGetValue(key, out var found)) return false;
      entry = found;
      return true;
    }
  }

  /// <summary>Record that the same key was observed and reconfirmed by a later exchange. For identity-backed authority, an
  /// exchange-time handle observation may replace a previously stale key-bound handle; otherwise only liveness advances.</summary>
  public void MarkVerified(TemporaryTargetKey key, nint observedHandle, DateTimeOffset now)
  {
    ArgumentNullException.ThrowIfNull(key);
    lock (_gate)
    {
      if (!_entries.TryGetValue(key, out var entry)) return;
      // A zero handle or the same handle only moves the verified time forward. A new handle is
      // stored only for identity-backed keys, because Rehosted leaves legacy entries as they are.
      _entries[key] =
          observedHandle != 0 && observedHandle != entry.NativeHandle
              ? entry.Rehosted(observedHandle, now).Verified(now)
              : entry.Verified(now);
    }
  }

  /// <summary>
  /// ADR allows a monotonic legacy target to be redirected only before its first verified use.
  /// Only a title-only entry for the same process instance, handle, and previous title is invalidated.
  /// </summary>
  public IReadOnlyList<TemporaryResolutionPruneRecord> InvalidateSupersededLegacyTargets(
    TargetProcessInstance processInstance, nint nativeHandle, string normalizedTitle)
  {
    ArgumentNullException.ThrowIfNull(processInstance);
    // Legacy keys built by Create never have a zero handle, so a zero handle here cannot match
    // anything.
    if (nativeHandle == 0) return [];

    var pruned = new List<TemporaryResolutionPruneRecord>();
    lock (_gate)
    {
      // The values are copied before the loop because entries are removed while iterating.
      foreach (var entry in _entries.Values.ToArray())
      {
        // Identity-backed entries are never redirected here, and neither are entries from other
        // process instances.
        if (entry.Key.IsIdentityBacked || entry.Key.ProcessInstance != processInstance) continue;
        if (entry.Key.NativeHandle != nativeHandle) continue;
        // An entry whose title matches the current title is kept. Only entries under the same
        // handle with a different title are removed.
        if (string.Equals(entry.Key.NormalizedTitle, normalizedTitle, StringComparison.Ordinal)) continue;

        _entries.Remove(entry.Key);
        pruned.Add(new TemporaryResolutionPruneRecord(
            entry.Key, entry.Resolution.ContextId, TemporaryResolutionPruneReason.LegacyTargetInvalidated));
      }
    }
    return pruned;
  }

  /// <summary>
  /// Remove current session authority when the supplied visible observation no longer matches
  /// the established identity for the same target key.
  /// </summary>
  public IReadOnlyList<TemporaryResolutionPruneRecord> InvalidateChangedIdentity(
    TemporaryTargetKey key,
    FileIdentitySnapshot currentObservation)
  {
    ArgumentNullException.ThrowIfNull(key);
    lock (_gate)
    {
      if (!_entries.TryGetValue(key, out var entry)) return [];
      // If the observations match, nothing is removed and an empty list is returned.
      if (ContextRecoveryPolicy.SameObservation(entry.Resolution.ExpectedFileObservation, currentObservation))
        return [];

      // ADR 0005: changed identity revokes only this entry.
      _entries.Remove(key);
      return [new TemporaryResolutionPruneRecord(
            key, entry.Resolution.ContextId, TemporaryResolutionPruneReason.IdentityChanged)];
    }
  }

  /// <summary>Remove exactly one authorization without replacing the whole session registry.</summary>
  public TemporaryResolutionPruneRecord? ClearTarget(TemporaryTargetKey key)
  {
    ArgumentNullException.ThrowIfNull(key);
    lock (_gate)
    {
      // Removal and lookup happen in one step, so a concurrent clear cannot cause a record to be
      // reported twice.
      if (!_entries.Remove(key, out var entry)) return null;
      return new TemporaryResolutionPruneRecord(
          key, entry.Resolution.ContextId, TemporaryResolutionPruneReason.ExplicitClear);
    }
  }

  /// <summary>
  /// Remove all authority at an explicit lifecycle boundary.
  /// </summary>
  public IReadOnlyList<TemporaryResolutionPruneRecord> Clear(
    TemporaryResolutionPruneReason reason = TemporaryResolutionPruneReason.Shutdown)
  {
    lock (_gate)
    {
      // The records are copied before the dictionary is cleared, so the returned list lists every
      // entry that was removed.
      var pruned = _entries.Values.Select(entry =>
          new TemporaryResolutionPruneRecord(entry.Key, entry.Resolution.ContextId, reason)).ToArray();
      _entries.Clear();
      return pruned;
    }
  }

  /// <summary>Prune closed targets without reinterpreting visibility/occlusion as target absence.</summary>
  public IReadOnlyList<TemporaryResolutionPruneRecord> Prune(ITargetLivenessProbe probe, DateTimeOffset now)
  {
    ArgumentNullException.ThrowIfNull(probe);
    var pruned = new List<TemporaryResolutionPruneRecord>();
    lock (_gate)
    {
      foreach (var entry in _entries.Values.ToArray())
      {
        var state = probe.Probe(entry);
        // Any state other than Alive or Closed leaves the entry untouched. An Alive result also
        // counts as a verification.
        if (state == TargetLivenessState.Alive) _entries[entry.Key] = entry.Verified(now);
        else if (state == TargetLivenessState.Closed)
        {
          _entries.Remove(entry.Key);
          pruned.Add(new TemporaryResolutionPruneRecord(
                entry.Key, entry.Resolution.ContextId, TemporaryResolutionPruneReason.TargetClosed));
        }
      }
    }
    return pruned;
  }

  /// <summary>
  /// Session clear for ADR 0007's process-instance lifecycle: process id alone is not a key.
  /// </summary>
  public IReadOnlyList<TemporaryResolutionPruneRecord> PruneEndedProcessInstances(
    Func<TargetProcessInstance, bool> isAlive)
  {
    ArgumentNullException.ThrowIfNull(isAlive);
    var pruned = new List<TemporaryResolutionPruneRecord>();
    lock (_gate)
    {
      // The instance list is taken as a snapshot up front, so removing entries inside the loop
      // does not disturb the enumeration.
      foreach (var instance in _entries.Values
                   .Select(entry => entry.ProcessInstance)
                   .Distinct()
                   .ToArray())
      {
        // Each instance is probed only once, however many entries it owns.
        if (isAlive(instance)) continue;
        foreach (var entry in _entries.Values
                     .Where(item => item.ProcessInstance == instance)
                     .ToArray())
        {
          _entries.Remove(entry.Key);
          pruned.Add(new TemporaryResolutionPruneRecord(
                entry.Key, entry.Resolution.ContextId,
                TemporaryResolutionPruneReason.ProcessInstanceEnded));
        }
      }
    }
    return pruned;
  }

  /// <summary>True when the number of live entries exceeds the diagnostic threshold.</summary>
  public bool ExceedsDiagnosticThreshold => Count > DiagnosticEntryThreshold;
}
