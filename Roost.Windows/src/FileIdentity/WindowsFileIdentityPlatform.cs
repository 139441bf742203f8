/*
 * Turns a path into Windows volume and file evidence for the identity code. ObserveVolume finds
 * the mount point that holds the path, then reads that root's volume GUID path, file system name
 * and drive type. ObserveFile opens the path for attribute access only and reads the native ID and
 * volume serial number, then the size and last write time, through the same handle. Each failed
 * call's Win32 error is read at once: Absent sorts it into evidence states, and Reachability turns
 * it into the capability of the location. The class keeps no fields, so the two observations do
 * not depend on each other.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Roost.Core.FileIdentity;

namespace Roost.Windows.FileIdentity;

// Observes a path's volume and file through kernel32. A call that fails becomes Unavailable,
// Unsupported or Failed evidence carrying its Win32 error code; nothing here throws.
internal sealed class WindowsFileIdentityPlatform : IWindowsFileIdentityPlatform
{
    /// <summary>
    /// Only FILE_READ_ATTRIBUTES is requested, which is enough for the two handle queries without
    /// opening the file's contents.
    /// </summary>
    private const uint FileReadAttributes = 0x80;
    /// <summary>
    /// OPEN_EXISTING never creates anything, so a missing path fails with file-not-found or
    /// path-not-found.
    /// </summary>
    private const uint OpenExisting = 3;
    /// <summary>
    /// This flag lets CreateFile return a handle for a directory as well as a file.
    /// </summary>
    private const uint FileFlagBackupSemantics = 0x0200_0000;
    /// <summary>
    /// This is the FileIdInfo member of FILE_INFO_BY_HANDLE_CLASS, whose result fills the
    /// FileIdInfo struct below.
    /// </summary>
    private const int FileIdInfoClass = 18;
    /// <summary>
    /// Room for an extended-length path; a volume GUID path needs 50 characters with its null.
    /// </summary>
    private const int PathBufferLength = 32_768;
    private const int VolumeNameLength = 64;
    /// <summary>
    /// MAX_PATH plus one characters, for the file system name.
    /// </summary>
    private const int FileSystemNameLength = 261;

    /// <summary>
    /// These are the Win32 error codes that Absent, Reachability and IsUnreachable sort on. Any
    /// code not listed here counts as Failed.
    /// </summary>
    private const int ErrorInvalidFunction = 1;
    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int ErrorAccessDenied = 5;
    private const int ErrorNotReady = 21;
    private const int ErrorSharingViolation = 32;
    private const int ErrorNotSupported = 50;
    private const int ErrorBadNetPath = 53;
    private const int ErrorInvalidParameter = 87;

    /// <summary>
    /// The mount point is resolved first because the three volume queries below take a root path,
    /// not the file path. If it cannot be resolved, all three fields share one detail and error
    /// code.
    /// </summary>
    public WindowsVolumeObservation ObserveVolume(string normalizedPath)
    {
        var mountPoint = new StringBuilder(PathBufferLength);
        if (!NativeMethods.GetVolumePathName(normalizedPath, mountPoint, (uint)mountPoint.Capacity))
        {
            // The error is read immediately, before any other P/Invoke can overwrite the thread's
            // last error.
            var error = Marshal.GetLastPInvokeError();
            const string detail = "The volume that holds the path could not be resolved.";
            return new WindowsVolumeObservation(
                Absent<string>(detail, error),
                Absent<string>(detail, error),
                Absent<FileLocationKind>(detail, error),
                Reachability(error));
        }

        // GetVolumePathName returns the root with a trailing backslash, such as C:\ for
        // C:\Docs\a.md, which is the form the following calls take.
        var root = mountPoint.ToString();
        // The volume GUID path survives drive-letter changes, and the path resolver reopens the
        // volume by it.
        var volumeName = new StringBuilder(VolumeNameLength);
        // An empty name counts as a failure too, so Present never carries an empty string.
        var volumeIdentity = NativeMethods.GetVolumeNameForVolumeMountPoint(root, volumeName, (uint)volumeName.Capacity) && volumeName.Length > 0
            ? FileEvidence<string>.Present(volumeName.ToString())
            : Absent<string>("The volume GUID path could not be read.", Marshal.GetLastPInvokeError());
        var fileSystemName = new StringBuilder(FileSystemNameLength);
        // Only the file system name is wanted. The label buffer is null with size zero, and the
        // serial, length and flags outputs are discarded.
        var fileSystem = NativeMethods.GetVolumeInformation(root, null, 0, out _, out _, out _, fileSystemName, (uint)fileSystemName.Capacity) && fileSystemName.Length > 0
            ? FileEvidence<string>.Present(fileSystemName.ToString())
            : Absent<string>("The volume's file system could not be read.", Marshal.GetLastPInvokeError());
        // GetDriveType reports through its return value alone. Any value the switch does not list
        // becomes Unavailable evidence with no error code.
        var locationKind = NativeMethods.GetDriveType(root) switch
        {
            2 => FileEvidence<FileLocationKind>.Present(FileLocationKind.Removable),
            3 => FileEvidence<FileLocationKind>.Present(FileLocationKind.Fixed),
            4 => FileEvidence<FileLocationKind>.Present(FileLocationKind.Network),
            5 => FileEvidence<FileLocationKind>.Present(FileLocationKind.Optical),
            6 => FileEvidence<FileLocationKind>.Present(FileLocationKind.RamDisk),
            _ => FileEvidence<FileLocationKind>.Unavailable("The drive type is unknown."),
        };
        // The volume answered, so its location is reachable.
        return new WindowsVolumeObservation(volumeIdentity, fileSystem, locationKind, FileCapabilityState.Available);
    }

    /// <summary>
    /// Every sharing mode is granted, so holding this handle does not stop other programs from
    /// reading, writing, renaming or deleting the file.
    /// </summary>
    public WindowsFileObservation ObserveFile(string normalizedPath)
    {
        // The handle is disposed when the method returns, after both information queries have used
        // it.
        using var file = NativeMethods.CreateFile(
            normalizedPath,
            FileReadAttributes,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            IntPtr.Zero,
            OpenExisting,
            FileFlagBackupSemantics,
            IntPtr.Zero);
        if (file.IsInvalid)
        {
            var error = Marshal.GetLastPInvokeError();
            // A missing file or folder is itself an observation: the location answered that
            // nothing is there.
            if (error is ErrorFileNotFound or ErrorPathNotFound)
            {
                const string missing = "The file does not exist.";
                // Only existence is Present here. The other four fields are Unavailable with the
                // same error, since there is no file to read them from.
                return new WindowsFileObservation(
                    FileEvidence<FileExistenceState>.Present(FileExistenceState.Missing),
                    FileEvidence<ulong>.Unavailable(missing, error),
                    FileEvidence<NativeFileId>.Unavailable(missing, error),
                    FileEvidence<long>.Unavailable(missing, error),
                    FileEvidence<DateTimeOffset>.Unavailable(missing, error),
                    FileCapabilityState.Available);
            }

            // Any other open failure leaves even existence unknown. For example, access denied
            // gives Unavailable evidence and an Unavailable location, while a code outside the
            // listed ones gives Failed for both.
            const string detail = "The file could not be opened.";
            return new WindowsFileObservation(
                Absent<FileExistenceState>(detail, error),
                Absent<ulong>(detail, error),
                Absent<NativeFileId>(detail, error),
                Absent<long>(detail, error),
                Absent<DateTimeOffset>(detail, error),
                Reachability(error));
        }

        FileEvidence<ulong> volumeSerialNumber;
        FileEvidence<NativeFileId> nativeFileId;
        // The two handle queries are independent: if this one fails, size and last write time are
        // still read below, and the reverse holds as well.
        if (NativeMethods.GetFileInformationByHandleEx(file, FileIdInfoClass, out var idInfo, (uint)Marshal.SizeOf<FileIdInfo>()))
        {
            volumeSerialNumber = FileEvidence<ulong>.Present(idInfo.VolumeSerialNumber);
            // The marshaled array length is fixed by SizeConst at NativeFileId.ByteLength.
            nativeFileId = FileEvidence<NativeFileId>.Present(NativeFileId.FromBytes(idInfo.FileId));
        }
        else
        {
            var error = Marshal.GetLastPInvokeError();
            volumeSerialNumber = Absent<ulong>("The native volume serial number could not be read.", error);
            nativeFileId = Absent<NativeFileId>("The native file ID could not be read.", error);
        }

        FileEvidence<long> sizeBytes;
        FileEvidence<DateTimeOffset> lastWriteTimeUtc;
        if (NativeMethods.GetFileInformationByHandle(file, out var information))
        {
            // The size is rebuilt from two 32-bit halves: high 1 and low 5 give 4294967296 + 5 =
            // 4294967301 bytes. The cast to long comes before the shift because shifting a 32-bit
            // value by 32 would leave it unchanged.
            sizeBytes = FileEvidence<long>.Present(((long)information.FileSizeHigh << 32) | information.FileSizeLow);
            // FILETIME counts 100-nanosecond intervals since 1601 UTC. FromFileTimeUtc yields a
            // UTC DateTime, so the DateTimeOffset carries a zero offset.
            lastWriteTimeUtc = FileEvidence<DateTimeOffset>.Present(new DateTimeOffset(
                DateTime.FromFileTimeUtc(((long)information.LastWriteTimeHigh << 32) | information.LastWriteTimeLow)));
        }
        else
        {
            var error = Marshal.GetLastPInvokeError();
            sizeBytes = Absent<long>("The file size could not be read.", error);
            lastWriteTimeUtc = Absent<DateTimeOffset>("The last write time could not be read.", error);
        }

        // Existence is Exists whenever the open succeeded, even if both queries failed. The
        // location is Available because it produced a handle.
        return new WindowsFileObservation(
            FileEvidence<FileExistenceState>.Present(FileExistenceState.Exists),
            volumeSerialNumber,
            nativeFileId,
            sizeBytes,
            lastWriteTimeUtc,
            FileCapabilityState.Available);
    }

    /// <summary>
    /// Calls the platform cannot make are Unsupported, places it cannot reach now are Unavailable,
    /// and any other error is Failed.
    /// </summary>
    private static FileEvidence<T> Absent<T>(string detail, int error) => error switch
    {
        ErrorInvalidFunction or ErrorNotSupported or ErrorInvalidParameter => FileEvidence<T>.Unsupported(detail, error),
        _ when IsUnreachable(error) => FileEvidence<T>.Unavailable(detail, error),
        _ => FileEvidence<T>.Failed(detail, error),
    };

    /// <summary>
    /// The capability is never Unsupported. An error such as 50 gives Unsupported evidence through
    /// Absent but a Failed capability here.
    /// </summary>
    private static FileCapabilityState Reachability(int error) =>
        IsUnreachable(error) ? FileCapabilityState.Unavailable : FileCapabilityState.Failed;

    /// <summary>
    /// This also decides Absent's middle case. File-not-found and path-not-found count as
    /// unreachable, so a failed volume lookup under a missing folder gives Unavailable evidence and
    /// capability.
    /// </summary>
    private static bool IsUnreachable(int error) =>
        error is ErrorFileNotFound or ErrorPathNotFound or ErrorAccessDenied or ErrorNotReady or ErrorSharingViolation or ErrorBadNetPath;

    /// <summary>
    /// SetLastError = true is set on each call whose failure is read back with
    /// Marshal.GetLastPInvokeError.
    /// </summary>
    private static class NativeMethods
    {
        [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNameW", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetVolumePathName(string fileName, StringBuilder volumePathName, uint bufferLength);

        [DllImport("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPointW", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetVolumeNameForVolumeMountPoint(string volumeMountPoint, StringBuilder volumeName, uint bufferLength);

        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetVolumeInformation(
            string rootPathName,
            StringBuilder? volumeNameBuffer,
            uint volumeNameSize,
            out uint volumeSerialNumber,
            out uint maximumComponentLength,
            out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer,
            uint fileSystemNameSize);

        /// <summary>
        /// There is no SetLastError here, because the result is read from the return value only.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetDriveTypeW", CharSet = CharSet.Unicode)]
        public static extern uint GetDriveType(string rootPathName);

        /// <summary>
        /// Returning SafeFileHandle lets the using in ObserveFile close the handle, and IsInvalid
        /// recognises the invalid-handle result.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle CreateFile(
            string fileName,
            uint desiredAccess,
            FileShare shareMode,
            IntPtr securityAttributes,
            uint creationDisposition,
            uint flagsAndAttributes,
            IntPtr templateFile);

        /// <summary>
        /// Neither handle query takes a string, so no CharSet is set.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetFileInformationByHandleEx(
            SafeFileHandle file,
            int fileInformationClass,
            out FileIdInfo fileInformation,
            uint bufferSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetFileInformationByHandle(
            SafeFileHandle file,
            out ByHandleFileInformation fileInformation);
    }

    /// <summary>
    /// Sequential layout mirrors FILE_ID_INFO: a 64-bit volume serial number followed by the file
    /// ID bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileIdInfo
    {
        public ulong VolumeSerialNumber;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NativeFileId.ByteLength)]
        public byte[] FileId;
    }

    /// <summary>
    /// FILETIME fields are split into two DWORDs, as Windows lays them out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        /// <summary>
        /// Field order must match BY_HANDLE_FILE_INFORMATION exactly, because the native call fills
        /// the struct by position. Only the last-write and size fields are read, and unlike the
        /// times, the size puts its high half first.
        /// </summary>
        public uint FileAttributes;
        public uint CreationTimeLow;
        public uint CreationTimeHigh;
        public uint LastAccessTimeLow;
        public uint LastAccessTimeHigh;
        public uint LastWriteTimeLow;
        public uint LastWriteTimeHigh;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }
}
