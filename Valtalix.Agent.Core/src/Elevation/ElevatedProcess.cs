using System.Diagnostics;

namespace Valtalix.Agent.Core.Elevation;

/// <summary>
/// The agent started again with administrator rights. Only its exit is observed: the result itself
/// comes back over the result pipe.
/// </summary>
public sealed class ElevatedProcess : IDisposable
{
    private readonly Process _process;

    public ElevatedProcess(Process process)
    {
        _process = process;
    }

    /// <summary>Completes with the child's exit code once it has exited.</summary>
    public async Task<int> WaitForExitAsync(CancellationToken cancellationToken = default)
    {
        await _process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return _process.ExitCode;
    }

    public void Dispose() => _process.Dispose();
}
