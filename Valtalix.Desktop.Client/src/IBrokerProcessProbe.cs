using System.IO.Pipes;

namespace Valtalix.Desktop.Client;

/// <summary>
/// Finds and opens the process at the server end of a connected broker pipe. An interface so the
/// pinning rules in BrokerImage can be driven by a probe other than the Windows one.
/// </summary>
internal interface IBrokerProcessProbe
{
    /// <summary>The server's process id as the OS reports it for the pipe; null when unknown.</summary>
    uint? ServerProcessId(NamedPipeClientStream pipe);

    /// <summary>Opens the process; null when it cannot be opened (gone, access denied).</summary>
    IBrokerProcess? Open(uint processId);
}

/// <summary>
/// A held-open process. Every read answers null on failure, never a guessed value.
/// </summary>
internal interface IBrokerProcess : IDisposable
{
    long? StartTimeUtcTicks();

    string? ImagePath();

    ulong? CycleTime();

    /// <summary>True when the process has exited within the timeout (zero polls).</summary>
    bool ExitsWithin(TimeSpan timeout);
}
