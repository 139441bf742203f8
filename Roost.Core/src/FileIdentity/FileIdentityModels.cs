using System.Buffers;
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace Roost.Core.FileIdentity;

/// <summary>
/// Describes which file identity locators can be used by a specific database and platform.
/// </summary>
/// <remarks>
/// PathEvidence means only that a normalized path can be compared. It is deliberately not described as strong path identity, because rename,
/// move, and case-only changes can make a syntactically equal path denote another file.
/// </remarks>
public sealed record FileSystemCapabilities(
    FileCapabilityState PathEvidence,
    FileCapabilityState NativeFileIdentity,
    FileCapabilityState VolumeIdentity,
    FileCapabilityState Metadata,
    FileCapabilityState LocationReachability);

/// <summary>
/// Stores opaque OS file ID bytes as uppercase hexadecimal.
/// </summary>
/// <remarks>The raw bytes are intentionally immutable. This type makes no attempt to interpret their native shape.</remarks>
public sealed record NativeFileId
{
    /// <summary>Fixed byte length for the stable native file ID shape recorded by Roost.</summary>
    public const int ByteLength = 16;

    /// <summary>Gets the uppercase hexadecimal representation of the opaque native identifier bytes.</summary>
    public string HexValue { get; }

    /// <summary>Creates an immutable hexadecimal native file ID wrapper.</summary>
    public NativeFileId(string hexValue)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hexValue);
        // Exactly 32 hex characters are required, two per byte for the 16-byte shape; for example
        // "0a" repeated 16 times passes and is stored as "0A" repeated 16 times.
        if (hexValue.Length != ByteLength * 2 || !hexValue.All(Uri.IsHexDigit))
            throw new ArgumentException(
                $"A native file ID must contain exactly {ByteLength} bytes of hexadecimal data.",
                nameof(hexValue));

        // Uppercasing makes record equality compare IDs without regard to case, so "ab..." and
        // "AB..." are the same ID.
        HexValue = hexValue.ToUpperInvariant();
    }

    /// <summary>Copies native-id bytes to a fixed immutable shape when the span has exactly <see cref="ByteLength"/> bytes.</summary>
    public static NativeFileId FromBytes(ReadOnlySpan<byte> bytes)
    {
        // Both shorter and longer spans are rejected rather than padded or cut, so only the exact
        // native shape is recorded.
        if (bytes.Length != ByteLength)
            throw new ArgumentException(
                $"A native file ID must contain exactly {ByteLength} bytes.",
                nameof(bytes));

        // Convert.ToHexString produces uppercase text of exactly 32 characters here, so the
        // constructor's checks always pass on this path.
        return new NativeFileId(Convert.ToHexString(bytes));
    }

    /// <summary>Returns a stable diagnostics string that does not reinterpret the opaque value.</summary>
    public override string ToString() => HexValue;
}

/// <summary>
/// Compares recognition evidence that originates from the mutable catalog.
/// </summary>
/// <remarks>
/// These attributes can help suggest Relink only. They are never a sufficient reason to
/// repoint a row, because a new payload can preserve size and timestamp while still being a different item.
/// </remarks>
public sealed record FileRecognitionComparison(
    FileEvidenceComparisonState FileName,
    FileEvidenceComparisonState SizeBytes,
    FileEvidenceComparisonState LastWriteTimeUtc)
{
    /// <summary>True when at least one catalog recognition attribute could be compared.</summary>
    public bool HasComparableEvidence =>
        FileName is not FileEvidenceComparisonState.Unavailable ||
        SizeBytes is not FileEvidenceComparisonState.Unavailable ||
        LastWriteTimeUtc is not FileEvidenceComparisonState.Unavailable;
}

/// <summary>
/// Richer evidence comparison between the locator captured for a logical catalog row and a currently observed file.
/// </summary>
/// <remarks>
/// Path equality intentionally does not imply identity: case, normalization, and casing-only changes can map to a
/// different filesystem object. Native ID equality is the primary identity locator where supported, but a
/// same-path/different-native-ID pair is still different identity evidence. This type deliberately does not make a
/// Relink/Locate decision and does not expose payload bytes.
/// </remarks>
public sealed record FileIdentityEvidenceComparison(
    FileEvidenceComparisonState NormalizedPath,
    FileEvidenceComparisonState VolumeIdentity,
    FileEvidenceComparisonState NativeVolumeSerialNumber,
    FileEvidenceComparisonState NativeFileId,
    FileRecognitionComparison Recognition,
    bool PathMatchesWithNativeIdChanged,
    bool NativeIdMatchesWithPathChanged,
    bool HasConflictingIdentityEvidence,
    bool HasUnavailableLocatorEvidence,
    bool OnlyRecognitionMetadataAvailable,
    bool HasMatchingLocatorFact);
