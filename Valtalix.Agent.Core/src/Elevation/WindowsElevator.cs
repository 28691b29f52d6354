using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace Valtalix.Agent.Core.Elevation;

/// <summary>
/// Starts the agent again with administrator rights through the shell's "runas" verb, which
/// shows the User Account Control prompt. The child's window stays hidden: its outcome comes back
/// over the result pipe, never through its console.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsElevator(string agentPath) : IElevator
{
    /// <summary>
    /// A declined prompt throws <see cref="Win32Exception"/> with NativeErrorCode 1223
    /// (ERROR_CANCELLED), which the caller reports as uac_refused.
    /// </summary>
    public Task<ElevatedProcess> ElevateAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var start = new ProcessStartInfo(agentPath)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // Each argument is quoted for the child's command line, so a folder with spaces stays one.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var process = Process.Start(start) ?? throw new Win32Exception("The elevated agent did not start.");
        return Task.FromResult(new ElevatedProcess(process));
    }
}
