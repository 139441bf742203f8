/*
 * Builds FileIdentitySnapshot values from a few knobs: path, a one-character id, volume,
 * existence, reachability and the state given to fields left out. Each locator field left null and
 * its capability take the same missingState, so one argument turns an absent field into
 * unavailable, unsupported or failed across the snapshot. Recognition and acquisition metadata get
 * fixed values, so two snapshots differ only in what the callers pass.
 */
using Roost.Core.FileIdentity;

namespace Roost.Tests;

/// <summary>Builds file identity snapshots as an acquisition would record them.</summary>
internal static class Snapshots
{
    /// <summary>
    /// Two distinct volume paths; File uses VolumeA by default, so passing VolumeB models the same
    /// path on a different volume.
    /// </summary>
    public const string VolumeA = @"\\?\Volume{AAAAAAAA-0000-0000-0000-000000000001}\";
    public const string VolumeB = @"\\?\Volume{BBBBBBBB-0000-0000-0000-000000000002}\";

    /// <summary>
    /// The id is the digit repeated 32 times, so equal digits give equal ids and different digits
    /// different ones.
    /// </summary>
    public static NativeFileId Id(char digit) => new(new string(digit, 32));

    /// <summary>
    /// Null for path, id or volume marks that field and its capability absent in missingState, and
    /// the third locator field is always absent. Volume defaults to VolumeA, so a caller passes
    /// null to remove it. Without a path the recognized name falls back to 'x.txt'; the fourth
    /// capability is always Available and the fifth is the reachability argument.
    /// </summary>
    public static FileIdentitySnapshot File(
        string? path,
        char? id,
        string? volume = VolumeA,
        FileExistenceState existence = FileExistenceState.Exists,
        FileCapabilityState reachability = FileCapabilityState.Available,
        FileEvidenceState missingState = FileEvidenceState.Unavailable) =>
        new(
            new FileLocatorEvidence(
                path is null ? Absent<string>(missingState) : FileEvidence<string>.Present(path),
                volume is null ? Absent<string>(missingState) : FileEvidence<string>.Present(volume),
                Absent<ulong>(missingState),
                id is null ? Absent<NativeFileId>(missingState) : FileEvidence<NativeFileId>.Present(Id(id.Value))),
            new FileRecognitionMetadata(
                FileEvidence<string>.Present(Path.GetFileName(path ?? "x.txt")),
                FileEvidence<long>.Present(10),
                FileEvidence<DateTimeOffset>.Present(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero))),
            new FileAcquisitionMetadata(
                FileEvidence<string>.Present(path ?? "x.txt"),
                FileEvidence<FileExistenceState>.Present(existence),
                FileEvidence<string>.Present("NTFS"),
                FileEvidence<FileLocationKind>.Present(FileLocationKind.Fixed),
                new FileSystemCapabilities(
                    path is null ? Capability(missingState) : FileCapabilityState.Available,
                    id is null ? Capability(missingState) : FileCapabilityState.Available,
                    volume is null ? Capability(missingState) : FileCapabilityState.Available,
                    FileCapabilityState.Available,
                    reachability),
                new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero)));

    /// <summary>
    /// Turns missingState into the matching absent evidence; any state other than Unsupported and
    /// Failed gives Unavailable.
    /// </summary>
    private static FileEvidence<T> Absent<T>(FileEvidenceState state) => state switch
    {
        FileEvidenceState.Unsupported => FileEvidence<T>.Unsupported(),
        FileEvidenceState.Failed => FileEvidence<T>.Failed("The read failed."),
        _ => FileEvidence<T>.Unavailable(),
    };

    /// <summary>
    /// Same mapping as Absent, for capability states.
    /// </summary>
    private static FileCapabilityState Capability(FileEvidenceState state) => state switch
    {
        FileEvidenceState.Unsupported => FileCapabilityState.Unsupported,
        FileEvidenceState.Failed => FileCapabilityState.Failed,
        _ => FileCapabilityState.Unavailable,
    };
}
