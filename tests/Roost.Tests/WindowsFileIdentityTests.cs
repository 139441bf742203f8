/*
 * Integration tests that run against real files in a private temporary folder. The acquisition
 * service produces a snapshot with identity, recognition and acquisition parts, with evidence
 * state and error codes recorded for missing or blank paths. The path resolver takes a stored
 * snapshot and finds the file's current path after a rename and a move, or gives null once the
 * file is deleted. RuntimeContextResolver matches a renamed file to its saved context through that
 * stored identity.
 */
using Roost.Core.FileIdentity;
using Roost.Core.Matching;
using Roost.Windows.FileIdentity;

namespace Roost.Tests;

public sealed class WindowsFileIdentityTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder, which Dispose
    /// deletes recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("roost-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string NewFile(string name, string content = "hello")
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void AFileIdentityIsAcquired()
    {
        // "twelve bytes" is 12 ASCII characters, so the recorded size is 12.
        var path = NewFile("plan.txt", "twelve bytes");
        var service = new WindowsFileIdentityAcquisitionService();

        var snapshot = service.Acquire(path);
        var missing = service.Acquire(Path.Combine(_folder, "absent.txt"));
        var missingFolder = service.Acquire(Path.Combine(_folder, "no", "such.txt"));
        var blank = service.Acquire(" ");

        Assert.Equal(path, snapshot.Identity.NormalizedPath.RequireValue());
        // The volume is identified by its volume GUID path rather than a drive letter.
        Assert.StartsWith(@"\\?\Volume{", snapshot.Identity.VolumeIdentity.RequireValue());
        Assert.True(snapshot.Identity.NativeFileId.IsPresent);
        Assert.True(snapshot.Identity.NativeVolumeSerialNumber.IsPresent);
        Assert.Equal(12, snapshot.Recognition.SizeBytes.RequireValue());
        Assert.Equal(File.GetLastWriteTimeUtc(path), snapshot.Recognition.LastWriteTimeUtc.RequireValue().UtcDateTime);
        Assert.Equal("plan.txt", snapshot.Recognition.FileName.RequireValue());
        Assert.Equal(FileExistenceState.Exists, snapshot.Acquisition.Existence.RequireValue());
        Assert.True(snapshot.Acquisition.FileSystemName.IsPresent);
        Assert.True(snapshot.Acquisition.LocationKind.IsPresent);
        Assert.Equal(new FileSystemCapabilities(FileCapabilityState.Available, FileCapabilityState.Available, FileCapabilityState.Available, FileCapabilityState.Available, FileCapabilityState.Available), snapshot.Acquisition.Capabilities);
        Assert.Equal(FileExistenceState.Missing, missing.Acquisition.Existence.RequireValue());
        Assert.Equal(FileEvidenceState.Unavailable, missing.Identity.NativeFileId.State);
        // Win32 error 2 (file not found) for a missing file and 3 (path not found) for a missing
        // folder are kept on the evidence.
        Assert.Equal(2, missing.Identity.NativeFileId.NativeErrorCode);
        Assert.Equal(3, missingFolder.Identity.NativeFileId.NativeErrorCode);
        // A blank path is Failed rather than Unavailable, and the path-evidence capability fails
        // with it.
        Assert.Equal(FileEvidenceState.Failed, blank.Identity.NormalizedPath.State);
        Assert.Equal(FileCapabilityState.Failed, blank.Acquisition.Capabilities.PathEvidence);
    }

    [Fact]
    public void ARenamedOrMovedFileIsFoundByItsIdentity()
    {
        var path = NewFile("draft.txt");
        var stored = new WindowsFileIdentityAcquisitionService().Acquire(path);
        var resolver = new WindowsFileIdentityPathResolver();
        var renamed = Path.Combine(_folder, "final.txt");
        var moved = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "archive")).FullName, "final.txt");

        File.Move(path, renamed);
        // The same stored snapshot is resolved after each step, so the match rests on the file's
        // identity and not on its original path.
        var afterRename = resolver.ResolveCurrentPath(stored);
        File.Move(renamed, moved);
        var afterMove = resolver.ResolveCurrentPath(stored);
        File.Delete(moved);
        var afterDelete = resolver.ResolveCurrentPath(stored);

        Assert.Equal(renamed, afterRename);
        Assert.Equal(moved, afterMove);
        Assert.Null(afterDelete);
    }

    [Fact]
    public void ARenamedFileStillResolvesItsSavedContext()
    {
        var path = NewFile("notes.md");
        var service = new WindowsFileIdentityAcquisitionService();
        var stored = service.Acquire(path);
        var renamed = Path.Combine(_folder, "notes-2026.md");
        File.Move(path, renamed);
        var context = Guid.NewGuid();

        // The first candidate holds the snapshot taken before the rename, and the other holds an
        // unrelated file. The expected IdentityResolved result shows the match came from identity
        // rather than from the window title.
        var result = RuntimeContextResolver.Resolve(
            new WindowContextCandidate("code.exe", "notes-2026.md", "NOTES-2026.MD"),
            service.Acquire(renamed),
            [new RuntimeContextCandidate(context, [], stored), new RuntimeContextCandidate(Guid.NewGuid(), [], service.Acquire(NewFile("other.md")))]);

        Assert.Equal(RuntimeContextResolutionKind.IdentityResolved, result.Kind);
        Assert.Equal(context, result.ResolvedContextId);
    }
}
