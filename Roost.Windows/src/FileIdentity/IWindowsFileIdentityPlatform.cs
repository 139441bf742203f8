using Roost.Core.FileIdentity;

namespace Roost.Windows.FileIdentity;

/// <summary>
/// Observes the volume and the file behind a normalized path; failures come back as evidence
/// states, never as exceptions.
/// </summary>
internal interface IWindowsFileIdentityPlatform
{
    WindowsVolumeObservation ObserveVolume(string normalizedPath);

    WindowsFileObservation ObserveFile(string normalizedPath);
}

/// <summary>
/// Per-volume facts; LocationReachability is already a capability state, not evidence, and is
/// merged with the file's own reachability.
/// </summary>
internal sealed record WindowsVolumeObservation(
    FileEvidence<string> VolumeIdentity,
    FileEvidence<string> FileSystemName,
    FileEvidence<FileLocationKind> LocationKind,
    FileCapabilityState LocationReachability);

/// <summary>
/// Per-file facts; the native serial and file ID together form the locator used later to reopen the
/// file by ID.
/// </summary>
internal sealed record WindowsFileObservation(
    FileEvidence<FileExistenceState> Existence,
    FileEvidence<ulong> NativeVolumeSerialNumber,
    FileEvidence<NativeFileId> NativeFileId,
    FileEvidence<long> SizeBytes,
    FileEvidence<DateTimeOffset> LastWriteTimeUtc,
    FileCapabilityState LocationReachability);
