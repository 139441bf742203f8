/*
 * Turns a stored FileIdentitySnapshot back into a path. The volume device path is derived from the
 * stored volume identity or drive letter, and the stored native file ID is packed into a
 * FileIdDescriptor. The handle from OpenFileById is then passed to GetFinalPathNameByHandle twice,
 * once to get the size and once to fill the buffer. Any failed step returns null, and the
 * extended-length prefix is removed from the result.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Roost.Core.FileIdentity;

namespace Roost.Windows.FileIdentity;

// Resolves a file's current path by its NTFS file ID. The volume is opened with no access rights;
// the file is opened by ID rather than by path, and the kernel supplies its current final path.
public sealed class WindowsFileIdentityPathResolver : IFileIdentityPathResolver
{
    private const uint FileReadAttributes = 0x80;
    private const uint OpenExisting = 3;
    private const uint FileFlagBackupSemantics = 0x0200_0000;

    /// <summary>
    /// Only a null snapshot throws; a missing ID, a missing volume, failed opens and bad path
    /// lengths all return null.
    /// </summary>
    public string? ResolveCurrentPath(FileIdentitySnapshot storedIdentity)
    {
        ArgumentNullException.ThrowIfNull(storedIdentity);
        if (!storedIdentity.Identity.NativeFileId.TryGetValue(out var nativeFileId)) return null;

        var volumeDevicePath = VolumeDevicePath(storedIdentity);
        if (volumeDevicePath is null) return null;

        // Desired access 0 opens the volume with no read or write rights; the handle serves only
        // as the volume argument to OpenFileById.
        using var volume = NativeMethods.CreateFile(
            volumeDevicePath,
            0,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            IntPtr.Zero,
            OpenExisting,
            FileFlagBackupSemantics,
            IntPtr.Zero);
        if (volume.IsInvalid) return null;

        // Size must be the marshaled struct size, and the snapshot's hex file ID becomes the raw
        // bytes of the extended ID.
        var descriptor = new FileIdDescriptor
        {
            Size = (uint)Marshal.SizeOf<FileIdDescriptor>(),
            Type = FileIdType.ExtendedFileIdType,
            ExtendedFileId = Convert.FromHexString(nativeFileId.HexValue)
        };
        using var file = NativeMethods.OpenFileById(
            volume,
            ref descriptor,
            FileReadAttributes,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            IntPtr.Zero,
            0);
        if (file.IsInvalid) return null;

        // Called with no buffer, the function returns the needed length including the terminating
        // null. A result of 0 means failure, and lengths above 32,768 are refused.
        var length = NativeMethods.GetFinalPathNameByHandle(file, null, 0, 0);
        if (length is 0 or > 32_768) return null;
        var builder = new StringBuilder(checked((int)length + 1));
        var written = NativeMethods.GetFinalPathNameByHandle(file, builder, (uint)builder.Capacity, 0);
        // On success the count excludes the terminator, so a value at or above capacity means the
        // buffer was too small, for example if the path grew between the two calls.
        if (written is 0 || written >= (uint)builder.Capacity) return null;
        return NormalizeExtendedPath(builder.ToString());
    }

    private static string? VolumeDevicePath(FileIdentitySnapshot identity)
    {
        if (identity.Identity.VolumeIdentity.TryGetValue(out var volumeIdentity) &&
            volumeIdentity.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "\\?\Volume{...}\" loses its first four characters and its trailing
            // backslash, giving "\\.\Volume{...}".
            return @"\\.\" + volumeIdentity[4..].TrimEnd('\\');
        }

        // The fallback uses the drive letter: "C:\dir\f.txt" has root "C:\" and gives "\\.\C:". A
        // UNC root has no colon at index 1 and yields null.
        if (!identity.Identity.NormalizedPath.TryGetValue(out var normalizedPath)) return null;
        var root = Path.GetPathRoot(normalizedPath);
        return root is not null && root.Length >= 2 && root[1] == ':' ? @"\\.\" + root[..2] : null;
    }

    private static string NormalizeExtendedPath(string path)
    {
        // "\\?\UNC\server\share\f" becomes "\\server\share\f" and "\\?\C:\f" becomes "C:\f"; other
        // paths pass through unchanged.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + path[8..];
        return path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase) ? path[4..] : path;
    }

    private static class NativeMethods
    {
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle CreateFile(
            string fileName,
            uint desiredAccess,
            FileShare shareMode,
            IntPtr securityAttributes,
            uint creationDisposition,
            uint flagsAndAttributes,
            IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeFileHandle OpenFileById(
            SafeFileHandle volumeHandle,
            ref FileIdDescriptor fileId,
            uint desiredAccess,
            FileShare shareMode,
            IntPtr securityAttributes,
            uint flagsAndAttributes);

        [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint GetFinalPathNameByHandle(
            SafeFileHandle file,
            StringBuilder? path,
            uint pathLength,
            uint flags);
    }

    private enum FileIdType : uint
    {
        ExtendedFileIdType = 2
    }

    /// <summary>
    /// Sequential layout, with the ID inlined as a fixed-size array, lets the struct be passed by
    /// ref as the native descriptor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileIdDescriptor
    {
        public uint Size;
        public FileIdType Type;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NativeFileId.ByteLength)]
        public byte[] ExtendedFileId;
    }
}
