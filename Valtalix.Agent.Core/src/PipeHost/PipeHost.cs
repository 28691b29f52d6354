using System.Buffers.Binary;
using System.IO.Pipes;
using System.Threading.Channels;

namespace Valtalix.Agent.Core.PipeHost;

/// <summary>
/// Relays messages between the browser and one CAD host extension at a time, unchanged.
/// The browser side is native messaging on stdio: a 32-bit length in native byte order, then
/// that many bytes of UTF-8 JSON. The host side is the attach pipe, where every message is a
/// frame: one <see cref="PipeHostFrame"/> byte, a 32-bit little-endian length, then the payload.
/// On attach the host gets Ready; each browser message reaches it as Data, and each Data it sends
/// goes to the browser. Close from the host (or its disconnect) detaches it and the next host may
/// attach; Error does the same after its UTF-8 text is written to stderr. When the browser closes
/// stdin the attached host gets Close and pipe-host exits 0.
/// </summary>
public sealed class PipeHost(Func<bool, NamedPipeServerStream> createPipe, string name, Stream stdin, Stream stdout)
{
    /// <summary>The attached host's instance and the one the next host waits on.</summary>
    internal const int Instances = 2;
    /// <summary>Exit codes: the attach pipe could not be claimed (another pipe-host serves it), or it broke.</summary>
    private const int Busy = 10, Internal = 11;
    // Chrome's limit for a message to the native host; frames are held to the same.
    private const int MaxMessage = 64 * 1024 * 1024;

    public async Task<int> RunAsync()
    {
        NamedPipeServerStream pipe;
        try { pipe = createPipe(true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"pipe-host: cannot claim {name}: {exception.Message}");
            return Busy;
        }
        // Browser messages are read all the time, so a closed stdin is seen even with no host
        // attached; they wait here until a host attaches.
        var browser = Channel.CreateUnbounded<byte[]>();
        var reading = ReadBrowserAsync(browser.Writer);
        try
        {
            while (true)
            {
                var connected = pipe.WaitForConnectionAsync();
                // The browser left before any host attached: nobody is left to answer.
                if (await Task.WhenAny(connected, reading) != connected) return 0;
                await connected;
                var next = createPipe(false);
                using (pipe)
                {
                    if (await ServeAsync(pipe, browser.Reader)) { next.Dispose(); return 0; }
                }
                pipe = next;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"pipe-host: {name}: {exception.Message}");
            return Internal;
        }
        finally { pipe.Dispose(); }
    }

    /// <summary>Serves one attached host; true when the browser has gone.</summary>
    private async Task<bool> ServeAsync(NamedPipeServerStream host, ChannelReader<byte[]> browser)
    {
        using var detached = new CancellationTokenSource();
        try { await WriteFrameAsync(host, PipeHostFrame.Ready, [], detached.Token); }
        catch (IOException) { return false; }
        var toBrowser = RelayHostAsync(host, detached);
        try
        {
            while (await browser.WaitToReadAsync(detached.Token))
                while (browser.TryPeek(out var message))
                {
                    await WriteFrameAsync(host, PipeHostFrame.Data, message, detached.Token);
                    // Taken only once written, so a host that leaves mid-way costs no message.
                    browser.TryRead(out _);
                }
            try { await WriteFrameAsync(host, PipeHostFrame.Close, [], detached.Token); }
            catch (Exception exception) when (exception is IOException or OperationCanceledException) { }
            return true;
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException) { return false; }
        finally
        {
            detached.Cancel();
            await toBrowser;
        }
    }

    /// <summary>Host to browser; cancels <paramref name="detached"/> when the host leaves.</summary>
    private async Task RelayHostAsync(Stream host, CancellationTokenSource detached)
    {
        var header = new byte[5];
        try
        {
            while (true)
            {
                await host.ReadExactlyAsync(header, detached.Token);
                var length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(1));
                if (length > MaxMessage) throw new InvalidDataException($"a frame of {length} bytes is too long.");
                var payload = new byte[length];
                await host.ReadExactlyAsync(payload, detached.Token);
                var kind = (PipeHostFrame)header[0];
                if (kind == PipeHostFrame.Close) break;
                if (kind == PipeHostFrame.Error) { Console.Error.WriteLine("pipe-host: host error: " + System.Text.Encoding.UTF8.GetString(payload)); break; }
                if (kind != PipeHostFrame.Data) continue;
                byte[] message = [.. BitConverter.GetBytes(length), .. payload];
                await stdout.WriteAsync(message, detached.Token);
                await stdout.FlushAsync(detached.Token);
            }
        }
        catch (Exception exception) when (exception is IOException or EndOfStreamException or OperationCanceledException or ObjectDisposedException) { }
        catch (InvalidDataException exception) { Console.Error.WriteLine("pipe-host: host detached: " + exception.Message); }
        detached.Cancel();
    }

    /// <summary>Reads native-messaging messages until stdin closes (a cut-off message counts as closed).</summary>
    private async Task ReadBrowserAsync(ChannelWriter<byte[]> browser)
    {
        var header = new byte[4];
        try
        {
            while (true)
            {
                await stdin.ReadExactlyAsync(header);
                var length = BitConverter.ToUInt32(header);
                if (length > MaxMessage) { Console.Error.WriteLine($"pipe-host: a browser message of {length} bytes is too long."); break; }
                var message = new byte[length];
                await stdin.ReadExactlyAsync(message);
                browser.TryWrite(message);
            }
        }
        catch (Exception exception) when (exception is IOException or EndOfStreamException) { }
        browser.TryComplete();
    }

    private static async Task WriteFrameAsync(Stream host, PipeHostFrame kind, byte[] payload, CancellationToken token)
    {
        var frame = new byte[5 + payload.Length];
        frame[0] = (byte)kind;
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(1), (uint)payload.Length);
        payload.CopyTo(frame, 5);
        await host.WriteAsync(frame, token);
        await host.FlushAsync(token);
    }
}
