using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Valtalix.Desktop.Client.Cli;

/// <summary>
/// The kernel32 calls the agent makes before it loads anything else.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Limits where later native loads look (Main passes LOAD_LIBRARY_SEARCH_SYSTEM32), so a DLL
    /// planted beside the agent or in the working folder is never picked up.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetDefaultDllDirectories(uint directoryFlags);
}
