using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Valtalix.Agent.Core.Processes;

/// <summary>
/// Asks the Windows Restart Manager which processes hold the files under the given paths. The
/// process list alone misses a Capture started under another name or a helper that keeps a payload
/// DLL open; replacing such a file would fail half-way through an install.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RestartManagerFileLockProbe : IFileLockProbe
{
    private const int ErrorMoreData = 234;
    private const int SessionKeyLength = 32;

    /// <summary>
    /// A folder stands for every file below it; an empty or missing path is skipped. This process
    /// does not count: only another one holding a file makes it a lock.
    /// </summary>
    public bool HasExternalLock(IEnumerable<string> paths)
    {
        var files = paths
            .Where(path => !string.IsNullOrEmpty(path))
            .SelectMany(path => Directory.Exists(path)
                ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                : File.Exists(path) ? new[] { path } : Array.Empty<string>())
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (files.Length == 0) return false;

        var key = new StringBuilder(SessionKeyLength + 1);
        Check(RmStartSession(out var session, 0, key));
        try
        {
            Check(RmRegisterResources(session, (uint)files.Length, files, 0, null, 0, null));
            // The list can grow between the sizing call and the filling call, so it is asked again
            // until the buffer holds it.
            var processes = Array.Empty<RmProcessInfo>();
            while (true)
            {
                var count = (uint)processes.Length;
                uint reasons = 0;
                var result = RmGetList(session, out var needed, ref count, processes, ref reasons);
                if (result == ErrorMoreData) { processes = new RmProcessInfo[needed]; continue; }
                Check(result);
                return processes.Take((int)count).Any(process => process.Process.ProcessId != Environment.ProcessId);
            }
        }
        finally
        {
            RmEndSession(session);
        }
    }

    /// <summary>Restart Manager returns Win32 error codes rather than setting the last error.</summary>
    private static void Check(int result)
    {
        if (result != 0) throw new Win32Exception(result);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RmUniqueProcess
    {
        public int ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RmProcessInfo
    {
        public RmUniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TerminalServicesSessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, StringBuilder sessionKey);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(
        uint sessionHandle, uint fileCount, string[] fileNames,
        uint applicationCount, RmUniqueProcess[]? applications,
        uint serviceCount, string[]? serviceNames);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmGetList(
        uint sessionHandle, out uint processInfoNeeded, ref uint processInfoCount,
        [In, Out] RmProcessInfo[] affectedApplications, ref uint rebootReasons);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint sessionHandle);
}
