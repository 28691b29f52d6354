using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Valtalix.Agent.Core.Install;

/// <summary>
/// On Windows, MoveFileEx replaces the destination in one rename and, with write-through, returns
/// only once the move is on disk; it never copies, so a file on another volume fails instead of
/// being written part by part. Elsewhere (AltiumExtensionsRegistry uses this replacer on every OS)
/// it is the portable rename.
/// </summary>
public sealed class WindowsAtomicReplacer : IAtomicReplacer
{
    private const uint MoveFileReplaceExisting = 0x1;
    private const uint MoveFileWriteThrough = 0x8;

    public void Replace(string source, string destination)
    {
        if (!OperatingSystem.IsWindows())
        {
            new PortableAtomicReplacer().Replace(source, destination);
            return;
        }
        Move(source, destination);
    }

    [SupportedOSPlatform("windows")]
    private static void Move(string source, string destination)
    {
        if (!MoveFileEx(Path.GetFullPath(source), Path.GetFullPath(destination), MoveFileReplaceExisting | MoveFileWriteThrough))
            throw new IOException($"Could not replace {destination}.", new Win32Exception(Marshal.GetLastPInvokeError()));
    }

    [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool MoveFileEx(string existingFileName, string newFileName, uint flags);
}
