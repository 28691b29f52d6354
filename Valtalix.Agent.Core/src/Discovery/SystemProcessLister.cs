using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.Versioning;

namespace Valtalix.Agent.Core.Discovery;

/// <summary>Enumerates the running processes that Valtalix's supported tools use.</summary>
public sealed class SystemProcessLister : IProcessLister
{
    /// <summary>Reads the process table again on every call, so a tool started or closed since the
    /// last call is seen.</summary>
    public IEnumerable<ProcessImage> List() => Snapshot();

    /// <summary>
    /// Each Process is disposed inside the projection, so the snapshot holds only names and paths,
    /// never live Process objects.
    /// </summary>
    private ProcessImage[] Snapshot() =>
        [.. Process.GetProcesses().Select(process =>
        {
            try
            {
                // Process names are reported without their extension; callers ask with it.
                var executable = $"{process.ProcessName}.exe";
                // Only processes matching a requested name have their image path resolved, which
                // avoids opening a handle to every process in the table.
                return new ProcessImage(executable,
                    _names.Count == 0 || _names.Contains(executable) ? ImagePath(process) : null);
            }
            finally { process.Dispose(); }
        })];

    // P/Invoke rather than Process.MainModule because MainModule throws Win32Exception with
    // ERROR_ACCESS_DENIED for a non-elevated caller inspecting a process owned by another
    // account, and InvalidOperationException for a process that exited during enumeration.
    // Both cases degrade to an unresolved path instead.
    private static string? ImagePath(Process process)
    {
        // Off Windows the native query is skipped and only MainModule is tried.
        if (OperatingSystem.IsWindows() && QueryImagePath(process.Id) is { } path) return path;
        // Best effort for any process QueryFullProcessImageName refused (a protected process
        // class, or one that is exiting). The exception is observed, never rethrown.
        try { return process.MainModule?.FileName; } catch { return null; }
    }

    [SupportedOSPlatform("windows")]
    private static string? QueryImagePath(int processId)
    {
        // Limited query access is all QueryFullProcessImageName needs. A zero handle means access
        // was refused or the process is already gone, and the caller then tries MainModule.
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero) return null;
        try
        {
            // The buffer holds 1024 characters. A longer path makes the call fail, so null is
            // returned and MainModule is tried.
            var pathValue = new StringBuilder(1024);
            // size goes in as the capacity in characters and comes back as the path length without
            // its terminating null, so ToString(0, size) takes exactly the path.
            var size = (uint)pathValue.Capacity;
            // Flag 0 asks for the Win32 path form rather than the native device form.
            return QueryFullProcessImageName(process, 0, pathValue, ref size)
                ? pathValue.ToString(0, (int)size)
                : null;
        }
        finally { CloseHandle(process); }
    }

    private readonly HashSet<string> _names;

    /// <summary>
    /// Names match without regard to case. With no names given the set is empty, and Snapshot then
    /// resolves the image path of every process.
    /// </summary>
    public SystemProcessLister(params string[] executableNames) =>
        _names = new(executableNames, StringComparer.OrdinalIgnoreCase);

    private const uint ProcessQueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(
        uint desiredAccess,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandle,
        int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageName(
        nint process,
        uint flags,
        StringBuilder exeName,
        ref uint size);
}
