using Microsoft.Win32.SafeHandles;

namespace Valtalix.Desktop.Client;

/// <summary>
/// Binds a running broker process to the executable image it runs from and
/// holds that image open, so the file that is validated is the file the
/// broker executes.
/// </summary>
internal sealed class BrokerImage : IDisposable
{
    /// <summary>The processor cycles a broker process must already have used
    /// before it is trusted.</summary>
    internal const ulong NeverRunCycles = 1_000_000;

    private readonly FileStream _stream;
    /// <summary>
    /// Owned by the image together with the stream, and released only in Dispose. The stream keeps
    /// the executable pinned for the image's lifetime.
    /// </summary>
    private readonly IBrokerProcess _process;

    private BrokerImage(
        uint processId,
        string path,
        string instance,
        BrokerFileIdentity file,
        FileStream stream,
        IBrokerProcess process)
    {
        ProcessId = processId;
        Path = path;
        Instance = instance;
        File = file;
        _stream = stream;
        _process = process;
    }

    /// <summary>The broker's process ID.  This alone is not the identity: the
    /// OS reuses process IDs freely once the broker exits.</summary>
    public uint ProcessId { get; }

    /// <summary>The full image path of the process when we bound it.</summary>
    public string Path { get; }

    /// <summary>The process-instance key to pin the agent's
    /// <see cref="BrokerTrustCache"/> grant to: the process ID joined with its
    /// OS start time.  Both halves are read from the process object we hold —
    /// the PID the connection reports is a claim by a process that may have
    /// exited before we ask the OS, and pinning a grant to that claim would
    /// let a reused PID inherit the old instance's grant.  <c>null</c> where
    /// no start time could be read; never an empty or guessed key.</summary>
    public string? Instance { get; }

    /// <summary>The image's identity.</summary>
    public BrokerFileIdentity File { get; }

    /// <summary>The open image, to pin until the caller finishes validating.
    /// While pinned nothing can be written to it (read sharing only): the
    /// bytes the signature is verified against are the bytes the broker will
    /// execute.
    /// https://learn.microsoft.com/en-us/windows/win32/fileio/creating-and-opening-files</summary>
    public SafeFileHandle Handle => _stream.SafeFileHandle;

    /// <summary>
    /// Binds the process at <paramref name="processId"/> to its executable.
    /// </summary>
    /// <remarks>
    /// Validation runs entirely against what we hold open here, never against
    /// the name the OS records: after a process-ID race that name belongs to
    /// whatever is running *now*, and its file is whatever is on disk.  Each
    /// step is bounded and crash-free, because a broker that stops reading must
    /// not be able to stop this process from reading.
    ///
    /// The order is deliberate: we open the *file* – pinning it against writes
    /// from this moment on, sharing reads so the broker's load still
    /// succeeds – and only then ask again where the process's image is.  A
    /// hand-off of the process ID landing between the open and the identity
    /// read is caught by the comparison.
    /// </remarks>
    internal static BrokerImage? Pin(IBrokerProcessProbe probe, uint processId)
    {
        // Always names the stage in progress, so both Fail and the exception report say where
        // binding stopped.
        var step = "open process";
        IBrokerProcess? process = null;
        FileStream? file = null;
        try
        {
            process = probe.Open(processId);
            if (process is null)
            {
                return Fail(step, processId);
            }

            // An imposter handed its broker's process ID at the last instant has
            // not had time to do anything, however ready its stub looks.  Count
            // the processor cycles it has actually spent before believing a word
            // it says.
            step = "read cycle time";
            if (process.CycleTime() is not { } cycleTime)
            {
                return Fail(step, processId);
            }

            // This rejection has its own message rather than a failed step. A count of exactly
            // 1,000,000 passes.
            if (cycleTime < NeverRunCycles)
            {
                Console.Error.WriteLine(
                    $"Valtalix Desktop broker process {processId} has used fewer " +
                    "than 1,000,000 processor cycles; the broker is " +
                    "not trusted.");
                return null;
            }

            step = "read image path";
            var first = process.ImagePath();
            if (first is null)
            {
                return Fail(step, processId);
            }

            // Null is allowed here; only the instance key depends on it.
            var startTicks = process.StartTimeUtcTicks();

            step = "open executable";
            file = OpenHeld(first);
            if (file is null)
            {
                return Fail(step, processId);
            }

            step = "read executable identity";
            if (BrokerFileIdentity.TryRead(file.SafeFileHandle, first) is not { } identity)
            {
                return Fail(step, processId);
            }

            // Named only now, after the file is pinned: whatever occupies the
            // PID names a file that is either this exact one or no longer able
            // to be replaced.
            step = "read image path again";
            var second = process.ImagePath();
            if (second is null)
            {
                return Fail(step, processId);
            }

            // The second path is opened and its identity read afresh. It must equal the identity
            // of the file already held, so a different file, or one that cannot be opened or read,
            // fails the bind.
            using var current = OpenHeld(second);
            if (current is null ||
                BrokerFileIdentity.TryRead(current.SafeFileHandle, second) != identity)
            {
                // Either the broker exited or the PID was handed over and the
                // old image deleted while we worked.
                return Fail("the executable is not the process's image", processId);
            }

            var image = new BrokerImage(
                processId,
                first,
                startTicks is not null ? $"{processId}@{startTicks}" : null,
                identity,
                file,
                process);
            // Ownership moves to the image here. Clearing the locals stops the finally from
            // disposing the stream and process it now holds.
            file = null;
            process = null;
            return image;
        }
        catch (Exception ex)
        {
            // Gone between the lookup and here, access denied, sharing
            // refused by somebody else's open: every one of these is an
            // answer, and every answer is "not a broker".
            return Fail($"{step}: {ex.GetType().Name}", processId);
        }
        finally
        {
            // Runs on every failure path, exceptions included, so nothing opened here outlives a
            // rejected bind.
            file?.Dispose();
            process?.Dispose();
        }
    }

    /// <summary>True once the process has exited — a stronger statement than a
    /// failed open, which only proves that no such process is running <i>now</i>.</summary>
    public bool HasExited() => _process.ExitsWithin(TimeSpan.Zero);

    public void Dispose()
    {
        _stream.Dispose();
        _process.Dispose();
    }

    /// <summary>Opens without write sharing, on every platform: another opener
    /// asking to write the broker's image fails until we close this.</summary>
    private static FileStream? OpenHeld(string path)
    {
        try
        {
            // Read access with read-only sharing. Later read opens, including the reopen in Pin,
            // still succeed, while any writer is refused. bufferSize 1 turns off FileStream
            // buffering.
            return new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 1,
                FileOptions.None);
        }
        catch
        {
            return null;
        }
    }

    private static BrokerImage? Fail(string step, uint processId)
    {
        Console.Error.WriteLine(
            $"Valtalix Desktop broker process {processId} could not be bound to " +
            $"its executable ({step}); the broker is not trusted.");
        return null;
    }
}

/// <summary>The Windows side: read the facts off the process itself.</summary>
internal sealed class WindowsBrokerProcessProbe : IBrokerProcessProbe
{
    public static readonly WindowsBrokerProcessProbe Instance = new();

    public uint? ServerProcessId(System.IO.Pipes.NamedPipeClientStream pipe)
    {
        return GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var processId)
            ? processId
            : null;
    }

    public IBrokerProcess? Open(uint processId)
    {
        // Limited query rights cover the time, cycle and image-name reads. Synchronize covers the
        // exit wait.
        var handle = OpenProcess(
            ProcessQueryLimitedInformation | Synchronize,
            inheritHandle: false,
            processId);
        // A failed open still returns a handle object, which is disposed before returning null.
        if (handle.IsInvalid)
        {
            handle.Dispose();
            return null;
        }

        return new OpenedProcess(handle);
    }

    private sealed class OpenedProcess : IBrokerProcess
    {
        private SafeProcessHandle _handle;

        public OpenedProcess(SafeProcessHandle handle) => _handle = handle;

        public long? StartTimeUtcTicks()
        {
            // The creation FILETIME becomes UTC ticks; exit, kernel and user times are discarded.
            return GetProcessTimes(_handle, out var creation, out _, out _, out _)
                ? DateTime.FromFileTimeUtc(creation).Ticks
                : null;
        }

        public string? ImagePath()
        {
            // Size goes in as the buffer capacity and comes back as the characters written,
            // without the terminator.
            var buffer = new char[32768];
            var size = buffer.Length;
            return QueryFullProcessImageName(_handle, flags: 0, buffer, ref size)
                ? new string(buffer, 0, size)
                : null;
        }

        public ulong? CycleTime()
        {
            return QueryProcessCycleTime(_handle, out var cycles) ? cycles : null;
        }

        public bool ExitsWithin(TimeSpan timeout)
        {
            // Rounded up to whole milliseconds and capped one below uint.MaxValue, so the wait is
            // never INFINITE. For example, 1.2 ms becomes 2, and zero or negative becomes 0.
            var ms = (uint)Math.Clamp((long)Math.Ceiling(timeout.TotalMilliseconds), 0L, uint.MaxValue - 1L);
            // Any result other than the timeout code, including a failed wait, counts as exited.
            return WaitForSingleObject(_handle, ms) != WaitTimeout;
        }

        public void Dispose() => _handle.Dispose();
    }

    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint Synchronize = 0x00100000;
    private const uint WaitTimeout = 0x102;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(
        SafePipeHandle pipe, out uint processId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(
        uint desiredAccess, bool inheritHandle, uint processId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(
        SafeProcessHandle process,
        out long creationTime,
        out long exitTime,
        out long kernelTime,
        out long userTime);

    [System.Runtime.InteropServices.DllImport(
        "kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        SafeProcessHandle process,
        uint flags,
        [System.Runtime.InteropServices.Out] char[] exeName,
        ref int size);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool QueryProcessCycleTime(
        SafeProcessHandle process, out ulong cycleTime);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(
        SafeProcessHandle handle, uint milliseconds);
}
