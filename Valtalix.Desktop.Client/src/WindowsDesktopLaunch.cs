using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Valtalix.Desktop.Client;

/// <summary>
/// Starts Valtalix Desktop detached from the calling host. A host such as KiCad may run its
/// plug-ins inside a job object that kills every member when the host closes, and a console
/// child shares the host's console: a Desktop started the ordinary way would go down with it.
/// </summary>
internal static class WindowsDesktopLaunch
{
    private const uint DetachedProcess = 0x00000008;
    private const uint CreateNewProcessGroup = 0x00000200;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateBreakawayFromJob = 0x01000000;
    private const int ErrorAccessDenied = 5;

    /// <summary>
    /// Starts <paramref name="exe"/> with --background, outside the host's job, console and
    /// process group, and keeps no handle to it. Throws Win32Exception when it cannot start.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static void Start(string exe)
    {
        const uint detached = DetachedProcess | CreateNewProcessGroup | CreateUnicodeEnvironment;
        // A job that forbids breakaway refuses the flag with access denied; the process is then
        // started inside the job rather than not at all.
        if (TryStart(exe, detached | CreateBreakawayFromJob, out var error) ||
            (error == ErrorAccessDenied && TryStart(exe, detached, out error)))
        {
            return;
        }

        throw new Win32Exception(error);
    }

    [SupportedOSPlatform("windows")]
    private static bool TryStart(string exe, uint flags, out int error)
    {
        var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>() };
        // The command line must be a writable buffer; the quoted image path is argument zero.
        var commandLine = new System.Text.StringBuilder($"\"{exe}\" --background");
        if (!CreateProcess(
                exe,
                commandLine,
                0,
                0,
                inheritHandles: false,
                flags,
                0,
                Path.GetDirectoryName(exe),
                ref startup,
                out var information))
        {
            error = Marshal.GetLastWin32Error();
            return false;
        }

        CloseHandle(information.hThread);
        CloseHandle(information.hProcess);
        error = 0;
        return true;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcess(
        string applicationName,
        System.Text.StringBuilder commandLine,
        nint processAttributes,
        nint threadAttributes,
        bool inheritHandles,
        uint creationFlags,
        nint environment,
        string? currentDirectory,
        ref StartupInfo startupInfo,
        out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
}
