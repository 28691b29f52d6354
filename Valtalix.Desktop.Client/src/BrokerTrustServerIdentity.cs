/*
 * Reads a file's size and last-write time, plus the volume serial and file index on Windows, so
 * that two reads can be compared for equality. Any failure yields null. The path overload opens
 * the file and hands its handle to the handle overload. That overload calls
 * GetFileInformationByHandle on Windows; elsewhere it uses length and write time and leaves volume
 * and index at zero.
 */
using System.Runtime.InteropServices;

namespace Valtalix.Desktop.Client;

// Identity of the broker image and its package instance, captured before code-signature verification.
internal readonly record struct BrokerServerIdentity(string Image, string? Instance, BrokerFileIdentity? File = null);

// Identity of the pinned image (not its path). Two reads that agree mean the file behind the path did not
// change between them.
internal readonly record struct BrokerFileIdentity(long Size, long LastWriteUtcTicks, uint VolumeSerial, ulong FileIndex)
{
    /// <summary>
    /// Sequential layout keeps the native record's field order, so the out parameter is filled
    /// field by field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle file, out ByHandleFileInformation information);

    internal static BrokerFileIdentity? TryRead(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            if (!OperatingSystem.IsWindows())
            {
                // Off Windows, volume and index stay zero, so two identities can differ only by
                // size or write time.
                return new BrokerFileIdentity(info.Length, info.LastWriteTimeUtc.Ticks, 0, 0);
            }
            // Sharing read, write and delete lets the open succeed while other processes hold the
            // file open with those rights.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return TryRead(file.SafeFileHandle, path);
        }
        catch { return null; }
    }

    internal static BrokerFileIdentity? TryRead(Microsoft.Win32.SafeHandles.SafeFileHandle file, string path)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                var fileLength = RandomAccess.GetLength(file);
                var writeTime = File.GetLastWriteTimeUtc(file);
                return new BrokerFileIdentity(fileLength, writeTime.Ticks, 0, 0);
            }
            if (!GetFileInformationByHandle(file, out var information)) return null;
            // The size comes in two 32-bit halves; high 1 and low 0 give 4294967296 bytes.
            ulong length = ((ulong)information.FileSizeHigh << 32) | information.FileSizeLow;
            // The low word is cast to uint first so that its sign bit does not spread into the
            // high half.
            long fileTime = ((long)information.LastWriteTime.dwHighDateTime << 32) | (uint)information.LastWriteTime.dwLowDateTime;
            DateTime writeUtc = DateTime.FromFileTimeUtc(fileTime);
            return new BrokerFileIdentity(
                (long)length,
                writeUtc.Ticks,
                information.VolumeSerialNumber,
                ((ulong)information.FileIndexHigh << 32) | information.FileIndexLow);
        }
        catch { return null; }
    }
}
