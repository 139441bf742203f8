/*
 * Holds one session-only authorization: its key, the chosen context resolution, the current native
 * handle, and when it was established and last confirmed. Verified and Rehosted return modified
 * copies through with-expressions. The registry writes those copies back under the same key.
 */
namespace Roost.Core.FileIdentity;

/// <summary>Authority remembered only in the current user session.</summary>
public sealed record TemporaryTargetResolution
{
  public TemporaryTargetResolution(
      TemporaryTargetKey Key,
      ContextSessionResolution Resolution,
      nint NativeHandle,
      DateTimeOffset EstablishedUtc,
      DateTimeOffset LastVerifiedUtc)
  {
    this.Key = Key;
    this.Resolution = Resolution;
    this.NativeHandle = NativeHandle;
    this.EstablishedUtc = EstablishedUtc;
    this.LastVerifiedUtc = LastVerifiedUtc;
  }

  public TemporaryTargetKey Key { get; init; }
  public ContextSessionResolution Resolution { get; init; }
  public nint NativeHandle { get; init; }
  public DateTimeOffset EstablishedUtc { get; init; }
  public DateTimeOffset LastVerifiedUtc { get; init; }
  /// <summary>
  /// This is derived from the key, so it cannot disagree with it.
  /// </summary>
  public TargetProcessInstance ProcessInstance => Key.ProcessInstance;

  /// <summary>
  /// EstablishedUtc keeps the original time. Rehosted returns this unchanged for legacy keys, whose
  /// handle is part of the key, so that path does not advance LastVerifiedUtc.
  /// </summary>
  public TemporaryTargetResolution Verified(DateTimeOffset now) => this with { LastVerifiedUtc = now };

  /// <summary>Refresh the key-owned validity handle without changing the exact process/identity key.</summary>
  public TemporaryTargetResolution Rehosted(nint nativeHandle, DateTimeOffset now) =>
      Key.IsIdentityBacked ? this with { NativeHandle = nativeHandle, LastVerifiedUtc = now } : this;

  public void Deconstruct(
      out TemporaryTargetKey Key,
      out ContextSessionResolution Resolution,
      out nint NativeHandle,
      out DateTimeOffset EstablishedUtc,
      out DateTimeOffset LastVerifiedUtc)
  {
    Key = this.Key;
    Resolution = this.Resolution;
    NativeHandle = this.NativeHandle;
    EstablishedUtc = this.EstablishedUtc;
    LastVerifiedUtc = this.LastVerifiedUtc;
  }
}
