/*
 * Builds a FileIdentitySnapshot for one path. The path is checked and normalized with
 * Path.GetFullPath, then the platform observer is asked about the volume and then the file, and
 * their evidence is copied into locator, recognition and acquisition metadata. ToCapability and
 * the two Combine helpers also fold each field's evidence state into a FileSystemCapabilities
 * summary. Input that cannot be normalized never reaches the platform; InvalidInput builds a
 * snapshot in which every field is Failed or Unavailable.
 */
using Roost.Core.FileIdentity;

namespace Roost.Windows.FileIdentity;

public sealed class WindowsFileIdentityAcquisitionService : IFileIdentityAcquisitionService
{
    /// <summary>
    /// Both dependencies can be replaced through the internal constructor; the public one uses the
    /// real platform and TimeProvider.System.
    /// </summary>
    private readonly IWindowsFileIdentityPlatform _platform;
    private readonly TimeProvider _timeProvider;

    public WindowsFileIdentityAcquisitionService()
        : this(new WindowsFileIdentityPlatform(), TimeProvider.System)
    {
    }

    internal WindowsFileIdentityAcquisitionService(
        IWindowsFileIdentityPlatform platform,
        TimeProvider timeProvider)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    public FileIdentitySnapshot Acquire(string path)
    {
        // Read before any validation, so snapshots for invalid input also carry an acquisition
        // time.
        var acquiredUtc = _timeProvider.GetUtcNow();
        if (string.IsNullOrWhiteSpace(path))
        {
            // No inputPath is passed here, so InvalidInput records the input path itself as
            // Failed.
            return InvalidInput("The input path is empty.", acquiredUtc);
        }

        var inputPath = FileEvidence<string>.Present(path);
        string normalizedPath;
        try
        {
            // Relative paths resolve against the process's current directory, so "a.txt" becomes
            // that directory joined with "a.txt".
            normalizedPath = Path.GetFullPath(path);
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            // The raw input is kept as Present because it was supplied; only normalization failed.
            return InvalidInput(exception.Message, acquiredUtc, inputPath);
        }

        var pathEvidence = FileEvidence<string>.Present(normalizedPath);
        // A path ending in a separator, or a bare root such as "C:\", gives an empty name, which
        // is recorded as Unavailable rather than Failed.
        var fileName = Path.GetFileName(normalizedPath);
        var fileNameEvidence = string.IsNullOrWhiteSpace(fileName)
            ? FileEvidence<string>.Unavailable("The normalized path has no file name.")
            : FileEvidence<string>.Present(fileName);

        // Both observations use the normalized path, and the platform reports problems as evidence
        // states, so no exception handling surrounds these calls.
        var volume = _platform.ObserveVolume(normalizedPath);
        var file = _platform.ObserveFile(normalizedPath);
        // Reaching this point means the path parsed, so the first capability is Available; the
        // others mirror the gathered evidence.
        var capabilities = new FileSystemCapabilities(
             FileCapabilityState.Available,
             NativeFileIdentity: ToCapability(file.NativeFileId),
            VolumeIdentity: ToCapability(volume.VolumeIdentity),
            Metadata: CombineMetadataCapability(file.SizeBytes, file.LastWriteTimeUtc),
            LocationReachability: CombineReachability(volume.LocationReachability, file.LocationReachability));

        return new FileIdentitySnapshot(
            new FileLocatorEvidence(
                pathEvidence,
                volume.VolumeIdentity,
                file.NativeVolumeSerialNumber,
                file.NativeFileId),
            new FileRecognitionMetadata(
                fileNameEvidence,
                file.SizeBytes,
                file.LastWriteTimeUtc),
            new FileAcquisitionMetadata(
                inputPath,
                file.Existence,
                volume.FileSystemName,
                volume.LocationKind,
                capabilities,
                acquiredUtc));
    }

    /// <summary>
    /// Fields taken from the path carry the failure detail as Failed, and fields that were never
    /// attempted are Unavailable. The capability summary is Failed first and Unknown for the rest.
    /// </summary>
    private static FileIdentitySnapshot InvalidInput(
        string detail,
        DateTimeOffset acquiredUtc,
        FileEvidence<string>? inputPath = null) =>
        new(
            new FileLocatorEvidence(
                FileEvidence<string>.Failed(detail),
                FileEvidence<string>.Unavailable("No volume can be resolved without a valid path."),
                FileEvidence<ulong>.Unavailable("No native volume serial can be acquired without a valid path."),
                FileEvidence<NativeFileId>.Unavailable("No native file ID can be acquired without a valid path.")),
            new FileRecognitionMetadata(
                FileEvidence<string>.Failed(detail),
                FileEvidence<long>.Unavailable("No metadata can be acquired without a valid path."),
                FileEvidence<DateTimeOffset>.Unavailable("No metadata can be acquired without a valid path.")),
            new FileAcquisitionMetadata(
                inputPath ?? FileEvidence<string>.Failed(detail),
                FileEvidence<FileExistenceState>.Failed(detail),
                FileEvidence<string>.Unavailable("No filesystem can be resolved without a valid path."),
                FileEvidence<FileLocationKind>.Unavailable("No location can be resolved without a valid path."),
                new FileSystemCapabilities(
                    FileCapabilityState.Failed,
                    FileCapabilityState.Unknown,
                    FileCapabilityState.Unknown,
                    FileCapabilityState.Unknown,
                    FileCapabilityState.Unknown),
                acquiredUtc));

    /// <summary>
    /// Absent evidence means the filesystem answered but the value does not exist, hence
    /// PresentButAbsent; any state outside the four known ones maps to Unknown.
    /// </summary>
    private static FileCapabilityState ToCapability<T>(FileEvidence<T> evidence) =>
        evidence.State switch
        {
            FileEvidenceState.Present => FileCapabilityState.Available,
            FileEvidenceState.Absent => FileCapabilityState.PresentButAbsent,
            FileEvidenceState.Unavailable => FileCapabilityState.Unavailable,
            FileEvidenceState.Failed => FileCapabilityState.Failed,
            _ => FileCapabilityState.Unknown
        };

    /// <summary>
    /// The order of precedence is Available, then Failed, then all-Unavailable, then
    /// PresentButAbsent. For example, size Present with last write Failed gives Available, while
    /// Unavailable with Absent fails the all-Unavailable test and gives PresentButAbsent.
    /// </summary>
    private static FileCapabilityState CombineMetadataCapability(
        FileEvidence<long> size,
        FileEvidence<DateTimeOffset> lastWrite)
    {
        var states = new[] { ToCapability(size), ToCapability(lastWrite) };
        if (states.Contains(FileCapabilityState.Available)) return FileCapabilityState.Available;
        if (states.Contains(FileCapabilityState.Failed)) return FileCapabilityState.Failed;
        if (states.All(item => item == FileCapabilityState.Unavailable)) return FileCapabilityState.Unavailable;
        if (states.Contains(FileCapabilityState.PresentButAbsent)) return FileCapabilityState.PresentButAbsent;
        return FileCapabilityState.Unknown;
    }

    /// <summary>
    /// Either side being Available wins. Unavailable needs both sides to be Unavailable, so
    /// Unavailable paired with Unknown returns Unknown.
    /// </summary>
    private static FileCapabilityState CombineReachability(
        FileCapabilityState volume,
        FileCapabilityState file)
    {
        if (volume == FileCapabilityState.Available || file == FileCapabilityState.Available)
            return FileCapabilityState.Available;

        if (volume == FileCapabilityState.Failed || file == FileCapabilityState.Failed)
            return FileCapabilityState.Failed;

        if (volume == FileCapabilityState.PresentButAbsent || file == FileCapabilityState.PresentButAbsent)
            return FileCapabilityState.PresentButAbsent;

        if (volume == FileCapabilityState.Unavailable && file == FileCapabilityState.Unavailable)
            return FileCapabilityState.Unavailable;

        return FileCapabilityState.Unknown;
    }
}
