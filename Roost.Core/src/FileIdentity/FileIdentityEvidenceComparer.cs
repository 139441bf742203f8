/*
 * Compares two file snapshots field by field into a three-state result per field: Match, Different
 * or Unavailable. A field is Unavailable when either side lacks a value. The four locator fields
 * are path, volume identity, volume serial and native file ID. Flags summarising agreement,
 * conflict and missing evidence are derived from these four only. Recognition metadata is compared
 * separately and only reported.
 */
namespace Roost.Core.FileIdentity;

public static class FileIdentityEvidenceComparer
{
    public static FileIdentityEvidenceComparison Compare(
        FileIdentitySnapshot left,
        FileIdentitySnapshot right,
        IEqualityComparer<string>? pathComparer = null)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        // The caller's comparer applies to the path alone. Volume identity and file name are
        // always compared case-insensitively.
        pathComparer ??= StringComparer.OrdinalIgnoreCase;
        var normalizedPath = CompareValue(
            left.Identity.NormalizedPath,
            right.Identity.NormalizedPath,
            pathComparer);
        var volumeIdentity = CompareValue(
            left.Identity.VolumeIdentity,
            right.Identity.VolumeIdentity,
            StringComparer.OrdinalIgnoreCase);
        var volumeSerial = CompareValue(
            left.Identity.NativeVolumeSerialNumber,
            right.Identity.NativeVolumeSerialNumber,
            EqualityComparer<ulong>.Default);
        var nativeFileId = CompareValue(
            left.Identity.NativeFileId,
            right.Identity.NativeFileId,
            EqualityComparer<NativeFileId>.Default);
        var recognition = new FileRecognitionComparison(
            FileName: CompareValue(
                left.Recognition.FileName,
                right.Recognition.FileName,
                StringComparer.OrdinalIgnoreCase),
            SizeBytes: CompareValue(
                left.Recognition.SizeBytes,
                right.Recognition.SizeBytes,
                EqualityComparer<long>.Default),
            LastWriteTimeUtc: CompareValue(
                left.Recognition.LastWriteTimeUtc,
                right.Recognition.LastWriteTimeUtc,
                EqualityComparer<DateTimeOffset>.Default));

        // Recognition fields (name, size, write time) are kept out of this set, so they never
        // produce a match, a difference or a conflict; they only feed OnlyRecognitionMetadataAvailable.
        var comparisons = new[]
        {
            normalizedPath,
            volumeIdentity,
            volumeSerial,
            nativeFileId
        };

        // Example: path Match, file ID Different, both volume fields Unavailable. This yields
        // hasMatch and hasDifference, so conflicting evidence is reported, along with
        // PathMatchesWithNativeIdChanged and unavailable locator evidence.
        var hasMatch = comparisons.Contains(FileEvidenceComparisonState.Match);
        var hasDifference = comparisons.Contains(FileEvidenceComparisonState.Different);
        var allUnavailable = comparisons.All(static item =>
            item == FileEvidenceComparisonState.Unavailable);

        // The final positional argument passes whether any locator field matched.
        return new FileIdentityEvidenceComparison(
            normalizedPath,
            volumeIdentity,
            volumeSerial,
            nativeFileId,
            recognition,
            PathMatchesWithNativeIdChanged:
                normalizedPath == FileEvidenceComparisonState.Match &&
                nativeFileId == FileEvidenceComparisonState.Different,
            NativeIdMatchesWithPathChanged:
                nativeFileId == FileEvidenceComparisonState.Match &&
                normalizedPath == FileEvidenceComparisonState.Different,
            HasConflictingIdentityEvidence: hasMatch && hasDifference,
            HasUnavailableLocatorEvidence: comparisons.Contains(
                FileEvidenceComparisonState.Unavailable),
            OnlyRecognitionMetadataAvailable:
                allUnavailable &&
                recognition.HasComparableEvidence,
            hasMatch);
    }

    private static FileEvidenceComparisonState CompareValue<T>(
        FileEvidence<T> left,
        FileEvidence<T> right,
        IEqualityComparer<T> comparer)
    {
        // The check short-circuits, so the right value is read only when the left one exists. Both
        // values are compared only when both are present.
        if (!left.TryGetValue(out var leftValue) ||
            !right.TryGetValue(out var rightValue))
        {
            return FileEvidenceComparisonState.Unavailable;
        }

        return comparer.Equals(leftValue, rightValue)
            ? FileEvidenceComparisonState.Match
            : FileEvidenceComparisonState.Different;
    }
}
