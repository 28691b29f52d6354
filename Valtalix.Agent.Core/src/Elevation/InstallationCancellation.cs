/*
 * Ties cancellation to a stream by means of single bytes. ObserveAsync waits for one byte, for end
 * of stream or for a pipe failure, and cancels Token in each case. ForwardAndWaitAsync waits for
 * the exited task, and if Token is cancelled first it writes one byte to pass the request on. Both
 * methods swallow IOException and ObjectDisposedException on the pipe.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Valtalix.Agent.Core.Elevation;

public sealed class InstallationCancellation : IDisposable
{
    private readonly CancellationTokenSource _source = new CancellationTokenSource();

    public CancellationToken Token => _source.Token;

    public async Task ObserveAsync(Stream pipe)
    {
        try
        {
            // Any completed read, including 0 at end of stream, ends the wait, and the byte's
            // value is ignored.
            _ = await pipe.ReadAsync(new byte[1]);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
        }

        // Cancellation happens even when the pipe closes or breaks, so losing the peer counts as a
        // cancel request.
        _source.Cancel();
    }

    public async Task ForwardAndWaitAsync(Stream pipe, Task exited)
    {
        // Asynchronous continuations keep the code after WhenAny from running inline on the thread
        // that calls Cancel.
        var cancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = Token.Register(() => cancelled.TrySetResult());

        if (!ReferenceEquals(await Task.WhenAny(exited, cancelled.Task), exited))
        {
            try
            {
                await pipe.WriteAsync(new byte[] { 1 });
                await pipe.FlushAsync();
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException)
            {
            }
        }

        // Exited is awaited in every case, so the method returns only after it finishes and its
        // exceptions propagate.
        await exited;
    }

    public void Dispose()
    {
        _source.Dispose();
    }
}
