/*
 * Builds the lookup key for session-only target authority, always scoped to one process instance.
 * Create prefers an identity-backed key from a file locator. If there is no locator, it falls back
 * to a handle-plus-title key, and only when the handle is nonzero; otherwise it returns no key.
 * Identity keys always have a locator and legacy keys never do, so the two kinds never compare
 * equal.
 */
using Roost.Core.Matching;

namespace Roost.Core.FileIdentity;

/// <summary>
/// Prefer the ADR 0005 stable logical identity. Otherwise fall back to the native-handle and normalized-title
/// compatibility tuple when a native handle is available.
/// </summary>
public sealed record TemporaryTargetKey
{
  private TemporaryTargetKey(
      TargetProcessInstance processInstance, string? locator, nint nativeHandle, string? normalizedTitle)
  {
    ProcessInstance = processInstance;
    Locator = locator;
    NativeHandle = nativeHandle;
    NormalizedTitle = normalizedTitle;
  }

  public TargetProcessInstance ProcessInstance { get; }
  public string? Locator { get; }
  public nint NativeHandle { get; }
  public string? NormalizedTitle { get; }
  public bool IsIdentityBacked => Locator is not null;

  public static TemporaryTargetKey ForIdentity(TargetProcessInstance processInstance, string locator)
  {
    ArgumentNullException.ThrowIfNull(processInstance);
    ArgumentException.ThrowIfNullOrWhiteSpace(locator);
    // Trimming makes locators that differ only in surrounding whitespace the same key. The handle
    // and title are fixed at 0 and null, so only the process and locator matter.
    return new TemporaryTargetKey(processInstance, locator.Trim(), 0, null);
  }

  public static TemporaryTargetKey ForLegacy(
      TargetProcessInstance processInstance, nint nativeHandle, string normalizedTitle)
  {
    ArgumentNullException.ThrowIfNull(processInstance);
    // A null title becomes empty, so legacy keys never carry a null title.
    return new TemporaryTargetKey(processInstance, null, nativeHandle, normalizedTitle ?? string.Empty);
  }

  public static TemporaryTargetKey? Create(
      TargetProcessInstance processInstance,
      nint nativeHandle,
      WindowContextCandidate window,
      FileIdentitySnapshot fileObservation)
  {
    ArgumentNullException.ThrowIfNull(processInstance);
    ArgumentNullException.ThrowIfNull(window);
    var locator = TrustworthyLocator(fileObservation);
    if (locator is not null) return ForIdentity(processInstance, locator);
    // A zero handle cannot anchor a legacy key, so null is returned and registry lookups fail.
    return nativeHandle == 0 ? null : ForLegacy(processInstance, nativeHandle, window.NormalizedWindowTitle);
  }

  /// <summary>An opaque, volatile, user-session-scoped locator.</summary>
  public static string? TrustworthyLocator(FileIdentitySnapshot observation)
  {
    if (observation is null) return null;
    // A path wins over file IDs. For example, c:\docs\a.txt becomes path:C:\DOCS\A.TXT, so paths
    // that differ only in case share one locator.
    if (observation.Identity.NormalizedPath.TryGetValue(out var path) && !string.IsNullOrWhiteSpace(path))
      return "path:" + path.ToUpperInvariant();
    if (!observation.Identity.NativeFileId.TryGetValue(out var id)) return null;
    // A file ID with a volume identity yields file:ID@VOLUME, with the volume upper-cased.
    if (observation.Identity.VolumeIdentity.TryGetValue(out var volume) && !string.IsNullOrWhiteSpace(volume))
      return $"file:{id}@{volume.ToUpperInvariant()}";
    // The volume serial is used only when no usable volume identity exists. Without a serial as
    // well, the file cannot be located.
    if (!observation.Identity.NativeVolumeSerialNumber.TryGetValue(out var volumeSerial)) return null;
    return $"file:{id}@{volumeSerial}";
  }

  /// <summary>
  /// Comparison is ordinal, so locators and titles must match exactly once the normalizations above
  /// are applied.
  /// </summary>
  public bool Equals(TemporaryTargetKey? other) =>
      other is not null
      && ProcessInstance == other.ProcessInstance
      && string.Equals(Locator, other.Locator, StringComparison.Ordinal)
      && NativeHandle == other.NativeHandle
      && string.Equals(NormalizedTitle, other.NormalizedTitle, StringComparison.Ordinal);

  public override int GetHashCode() => HashCode.Combine(ProcessInstance, Locator, NativeHandle, NormalizedTitle);
}
