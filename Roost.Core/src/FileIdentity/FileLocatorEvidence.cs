/*
 * Groups a file's locator evidence: path, volume identity, volume serial number and native file
 * ID.
 */
namespace Roost.Core.FileIdentity;

public sealed record FileLocatorEvidence(
    FileEvidence<string> NormalizedPath,
    FileEvidence<string> VolumeIdentity,
    FileEvidence<ulong> NativeVolumeSerialNumber,
    FileEvidence<NativeFileId> NativeFileId);
