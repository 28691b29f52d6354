/*
 * Drives the agent's command line the way a caller sees it and checks the JSON on stdout, the exit
 * code and what ends up on disk. Most tests call CliRunner in-process. Tests whose subject is the
 * environment, a child process or stdio start the built agent through StartAgent instead. The
 * pipe-host test plays both ends of the relay. As the browser, it writes and reads length-prefixed
 * JSON on the agent's stdin and stdout. As a host, it exchanges kind-tagged frames over the
 * socket. Every wait on another process is bounded by Patience, so a hung agent fails its test
 * instead of stalling the run.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Valtalix.Agent.Core.Elevation;
using Valtalix.Agent.Core.Install;
using Valtalix.Agent.Core.Json;
using Valtalix.Agent.Core.PipeHost;

namespace Valtalix.Tests;

/// <summary>
/// The agent's commands as a caller runs them: in-process through <see cref="CliRunner"/>, and as
/// a process of its own where stdio, the environment or a pipe to another process is the subject.
/// </summary>
[Collection("Cli")]
public sealed class AgentTests
{
    /// <summary>
    /// Upper bound on each wait for a started agent, a pipe connection or the header of a frame.
    /// When it passes, WaitAsync throws TimeoutException and the test fails.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Parses a command's whole stdout as one JSON document. Stdout that is not JSON throws, which
    /// fails the test.
    /// </summary>
    private static JsonElement Json(string stdout) => JsonDocument.Parse(stdout).RootElement;

    /// <summary>
    /// Reads error.code from a failure reply. A reply without an error object throws
    /// KeyNotFoundException rather than giving null.
    /// </summary>
    private static string? Code(string stdout) => Json(stdout).GetProperty("error").GetProperty("code").GetString();

    /// <summary>The built agent (copied beside the tests) with VALTALIX_DEV_ROOT set to <paramref name="devRoot"/>, or unset.</summary>
    private static Process StartAgent(string? devRoot, params string[] args)
    {
        // Starts the host named by DOTNET_HOST_PATH when it is set, otherwise dotnet from PATH.
        // All three streams are redirected so a test can feed stdin and read stdout and stderr.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // valtalix.dll from the test output folder (AppContext.BaseDirectory) goes first, then the
        // command's arguments in order. ArgumentList passes each one as a single argument, so
        // values with spaces need no quoting.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "valtalix.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // The variable is cleared before it is set, so a value in the test runner's own
        // environment never reaches the child. When devRoot is null, the child sees the variable
        // unset.
        start.Environment.Remove("VALTALIX_DEV_ROOT");
        if (devRoot is not null) start.Environment["VALTALIX_DEV_ROOT"] = devRoot;
        return Process.Start(start)!;
    }

    [Fact]
    public async Task VersionPrintsTheAgentVersion()
    {
        var (exit, stdout, _) = await CliRunner.RunAsync("version");

        Assert.Equal(0, exit);
        Assert.True(Json(stdout).GetProperty("ok").GetBoolean());
        // The version must begin with two dot-separated numbers, such as "1.4" or "2.0.3". Nothing
        // after them is checked.
        Assert.Matches(@"^\d+\.\d+", Json(stdout).GetProperty("version").GetString());
    }

    [Fact]
    public async Task ProcessesGivesThePathOfAProcessNamedLikeATool()
    {
        var folder = Directory.CreateTempSubdirectory("valtalix-processes-");
        var tool = Path.Combine(folder.FullName, "kicad");
        // A copy of /bin/sleep runs under the tool-like file name. The argument 30 keeps it alive
        // for 30 seconds while the agent lists processes.
        File.Copy("/bin/sleep", tool);
        using var process = Process.Start(tool, "30");
        try
        {
            var (exit, stdout, _) = await CliRunner.RunAsync("processes");

            Assert.Equal(0, exit);
            // The agent reports the name with ".exe" appended, even though the copy has no
            // extension. The path must be the copy's exact location.
            Assert.Contains(Json(stdout).GetProperty("processes").EnumerateArray(),
                p => p.GetProperty("name").GetString() == "kicad.exe" && p.GetProperty("path").GetString() == tool);
        }
        finally
        {
            // The copy is killed and waited for before the folder is deleted.
            process.Kill();
            process.WaitForExit();
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task DetectAndStatusDescribeTheDevRootInstallation()
    {
        // DevRoot is disposed when the test ends. Its Root holds an installation that detect
        // recognises.
        using var root = new DevRoot();

        var (exit, stdout, _) = await CliRunner.RunAsync("detect", "--root", root.Root);
        // Assert.Single fails unless detect reports exactly one installation under the root.
        var found = Assert.Single(Json(stdout).GetProperty("installations").EnumerateArray());
        Assert.Equal(0, exit);
        // Comparing a tuple checks the id and the "high" confidence in one assertion, so a failure
        // shows both values.
        Assert.Equal((DevRoot.AltiumId, "high"), (found.GetProperty("id").GetString(), found.GetProperty("confidence").GetString()));

        (exit, stdout, _) = await CliRunner.RunAsync("status", "--root", root.Root, "--install-id", DevRoot.AltiumId);
        Assert.Equal(0, exit);
        // status must report the installation's extensionsRoot as exactly the DevRoot's
        // ExtensionsRoot string.
        Assert.Equal(root.ExtensionsRoot, Json(stdout).GetProperty("installation").GetProperty("extensionsRoot").GetString());
    }

    [Fact]
    public async Task DetectWithoutARootFindsNothingOffWindows()
    {
        // With no --root the command still exits 0. An empty installations array means nothing was
        // found, not an error.
        var (exit, stdout, _) = await CliRunner.RunAsync("detect");

        Assert.Equal(0, exit);
        Assert.Empty(Json(stdout).GetProperty("installations").EnumerateArray());
    }

    [Fact]
    public async Task InstallRemovesAnAltiumHostAssemblyFromTheFolderSoUninstallCanFinish()
    {
        using var root = new DevRoot();
        Directory.CreateDirectory(root.PayloadDirectory);
        // A file named like a host assembly is planted in the payload directory before install
        // runs.
        File.WriteAllText(Path.Combine(root.PayloadDirectory, "Altium.SDK.dll"), "host");
        // The root and install id are shared by the install and uninstall runs below.
        string[] target = ["--root", root.Root, "--install-id", DevRoot.AltiumId];

        // The collection expression splices the shared target arguments between the command and
        // --payload-dir.
        var (exit, _, stderr) = await CliRunner.RunAsync(["install", .. target, "--payload-dir", root.Payload("1.0.0")]);
        Assert.Equal(0, exit);
        // The removal is reported on stderr, and the file must be gone from the folder afterwards.
        Assert.Contains("removed forbidden Altium host assembly 'Altium.SDK.dll'", stderr);
        Assert.False(File.Exists(Path.Combine(root.PayloadDirectory, "Altium.SDK.dll")));
        // Uninstall runs against the same target and must exit 0 once install has taken the
        // planted file away.
        Assert.Equal(0, (await CliRunner.RunAsync(["uninstall", .. target])).Exit);
    }

    /// <summary>
    /// Exit 5 goes with invalid_args and with unsupported, and exit 4 goes with not_found. The rows
    /// cover an unknown command, a flag missing its value, surplus or unknown flags, a relative
    /// file, and an id that matches no installation.
    /// </summary>
    [Theory]
    [InlineData("", 5, "invalid_args")]
    [InlineData("--json", 5, "invalid_args")]
    [InlineData("frob", 5, "invalid_args")]
    [InlineData("detect --bogus x", 5, "invalid_args")]
    [InlineData("detect --root", 5, "invalid_args")]
    [InlineData("install --elevated-child --log x.log", 5, "invalid_args")]
    [InlineData("status --install-id nope", 4, "not_found")]
    [InlineData("uninstall --install-id nope", 4, "not_found")]
    [InlineData("verify-signature --file relative.exe", 5, "invalid_args")]
    [InlineData("verify-signature --file /bin/ls --extra", 5, "invalid_args")]
    [InlineData("verify-signature --file /bin/ls", 5, "unsupported")]
    [InlineData("install-all", 5, "invalid_args")]
    [InlineData("install-all --mode First-Run", 5, "invalid_args")]
    [InlineData("version --result-pipe /tmp/not-a-pipe", 5, "invalid_args")]
    public async Task ArgumentsAreChecked(string args, int expectedExit, string expectedCode)
    {
        // RemoveEmptyEntries turns the empty row into no arguments at all, so that row checks a
        // bare invocation. The "--json" row checks a flag given with no command.
        var (exit, stdout, _) = await CliRunner.RunAsync(args.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        Assert.Equal((expectedExit, expectedCode), (exit, Code(stdout)));
    }

    /// <summary>
    /// Each product has exactly one folder, and the elevated child's --payload must name that folder's
    /// id and version; anything else stops before a file is touched.
    /// </summary>
    [Theory]
    [InlineData("plan")]
    [InlineData("install", "--payload-dir", "P", "--payload-dir", "P")]
    [InlineData("install", "--payload-dir", "P", "--payload", "valtalix-altium-designer@2.0.0")]
    [InlineData("install", "--payload-dir", "")]
    public async Task PayloadFoldersAreCheckedBeforeAnyChange(params string[] args)
    {
        using var root = new DevRoot();
        var payload = root.Payload("1.0.0");
        // Each "P" in a row becomes the real payload folder, then the root and install id follow.
        // The rows differ only in their payload arguments: none at all, the same folder twice, a
        // --payload naming version 2.0.0 against the 1.0.0 folder, and an empty folder path.
        var (exit, stdout, _) = await CliRunner.RunAsync([.. args.Select(a => a == "P" ? payload : a), "--root", root.Root, "--install-id", DevRoot.AltiumId]);

        Assert.Equal((5, "invalid_args"), (exit, Code(stdout)));
        // The payload directory must not exist afterwards, which shows that the command stopped
        // before writing anything.
        Assert.False(Directory.Exists(root.PayloadDirectory));
    }

    [Fact]
    public async Task InstallAllTargetsOnlyInstallationsNamedByTheirOpaqueId()
    {
        using var root = new DevRoot();
        // The arguments end with --targets, so each run below appends its own target list as the
        // last argument.
        string[] run = ["install-all", "--mode", "first-run", "--root", root.Root, "--payload-dir", root.Payload("1.0.0"), "--targets"];

        // The raw installation id is not accepted as a target, and the targets array comes back
        // empty.
        var (_, stdout, _) = await CliRunner.RunAsync([.. run, DevRoot.AltiumId]);
        Assert.Empty(Json(stdout).GetProperty("targets").EnumerateArray());

        (_, stdout, _) = await CliRunner.RunAsync([.. run, "other, " + InstallIdentity.OpaqueId(DevRoot.AltiumId)]);
        // The target list is one comma-separated argument. "other" matches nothing, while the
        // opaque id after the comma and space matches the installation, so exactly one target is
        // reported, as installed.
        Assert.Equal("installed", Assert.Single(Json(stdout).GetProperty("targets").EnumerateArray()).GetProperty("action").GetString());
    }

    [Theory]
    [InlineData("pipe-host")]
    [InlineData("pipe-host --path")]
    [InlineData("pipe-host --path relative.sock")]
    [InlineData("pipe-host --bogus x --path /tmp/a.sock")]
    public async Task PipeHostReportsBadArgumentsOnStderrOnly(string args)
    {
        // Split without RemoveEmptyEntries. The rows are a missing --path, a --path with no value,
        // a relative socket path, and an unknown flag placed before a valid path.
        var (exit, stdout, stderr) = await CliRunner.RunAsync(args.Split(' '));

        // stdout is the browser's wire: nothing may reach it that is not a framed message.
        Assert.Equal((5, ""), (exit, stdout));
        // Every refusal carries the "pipe-host: " prefix on stderr, together with exit 5 and an
        // empty stdout.
        Assert.StartsWith("pipe-host: ", stderr);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("true")]
    public async Task RootNeedsTheDevRootVariableSetToOne(string? value)
    {
        // The agent runs as its own process because the environment is the subject. "detect
        // --root" is refused both when the variable is unset and when it is "true", so a value
        // that merely reads as true is not enough.
        using var agent = StartAgent(value, "detect", "--root", Path.GetTempPath());
        // Stdout is read to the end before waiting for exit, so a full output buffer cannot block
        // the child.
        var stdout = await agent.StandardOutput.ReadToEndAsync();
        await agent.WaitForExitAsync();

        Assert.Equal((5, "invalid_args"), (agent.ExitCode, Code(stdout)));
    }

    [Fact]
    public async Task ElevatedChildSendsProgressAndItsResultOnTheResultPipe()
    {
        using var root = new DevRoot();
        // A fresh pipe name per run keeps parallel or leftover pipes from colliding.
        var name = "valtalix-test-" + Guid.NewGuid().ToString("N");
        // The test acts as the parent: a single-instance server that the elevated child connects
        // back to.
        await using var parent = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The child gets VALTALIX_DEV_ROOT=1 so that --root is accepted, and it is given the pipe
        // name in the \\.\pipe\ form.
        using var child = StartAgent("1", "install-all", "--mode", "first-run", "--root", root.Root,
            "--payload-dir", root.Payload("1.0.0"), "--elevated-child", "--result-pipe", @"\\.\pipe\" + name);
        // The child must connect within Patience, otherwise the test fails with a timeout.
        await parent.WaitForConnectionAsync().WaitAsync(Patience);

        var progress = new List<(string Phase, string Text)>();
        // ReadResultAsync hands each progress message to the callback as a phase and text, then
        // returns the final result document, which is disposed when the test ends.
        using var result = await ResultPipe.ReadResultAsync(parent, (phase, text) => progress.Add((phase, text))).WaitAsync(Patience);
        // The result is read before waiting for exit, so the child is never blocked on a pipe
        // nobody reads.
        await child.WaitForExitAsync().WaitAsync(Patience);

        Assert.Equal(0, child.ExitCode);
        // The result is checked on both sides: the child exits 0, IsCompleted accepts the root,
        // and exactly one target was installed.
        Assert.True(ElevatedChildResult.IsCompleted(result!.RootElement));
        Assert.Equal("installed", Assert.Single(result.RootElement.GetProperty("targets").EnumerateArray()).GetProperty("action").GetString());
        // The child keeps no log: its lines and each target record travel to the parent.
        Assert.Contains(progress, p => p.Phase == "log");
        // A target progress record carries the installation id in its text.
        Assert.Contains(progress, p => p.Phase == "target" && p.Text.Contains(DevRoot.AltiumId));
    }

    [Fact]
    public async Task ResultPipeGivesNullWhenTheChildClosesWithoutAResult()
    {
        using var pipe = new MemoryStream();
        // One progress frame is written to a memory stream. The stream is then rewound, so the
        // reader sees exactly that frame followed by end of stream.
        await ResultPipe.WriteAsync(pipe, new Progress("log", "two\nlines"), AgentJsonContext.Default.Progress);
        pipe.Position = 0;

        var progress = new List<string>();
        // Reaching end of stream without a result frame gives null rather than throwing, and the
        // progress already read has still reached the callback.
        Assert.Null(await ResultPipe.ReadResultAsync(pipe, (phase, text) => progress.Add(phase + ":" + text)));
        // The two-line text arrives as one message with its newline intact, not split into lines.
        Assert.Equal(["log:two\nlines"], progress);
    }

    [Fact]
    public async Task PipeHostRelaysMessagesBothWaysAndServesOneHostAfterAnother()
    {
        // The socket lives in a fresh temporary folder, so its path is unique to this run.
        var folder = Directory.CreateTempSubdirectory("valtalix-attach-");
        var path = Path.Combine(folder.FullName, "attach.sock");
        using var agent = StartAgent(null, "pipe-host", "--path", path);
        // Whatever the test writes here reaches the agent on stdin as a browser message.
        var browserIn = agent.StandardInput.BaseStream;
        try
        {
            // A browser message sent before any host attached waits for the first one.
            await WriteNativeAsync(browserIn, """{"op":"hello"}""");
            await using (var host = await AttachAsync(path))
            {
                // Each attach first gets a Ready frame with an empty payload. Only then does the
                // queued browser message follow as a Data frame, with its JSON unchanged.
                Assert.Equal((PipeHostFrame.Ready, ""), await ReadFrameAsync(host));
                Assert.Equal((PipeHostFrame.Data, """{"op":"hello"}"""), await ReadFrameAsync(host));
                // A Data frame from the host comes out on the agent's stdout in the browser's
                // length-prefixed form, with the same JSON.
                await WriteFrameAsync(host, PipeHostFrame.Data, """{"op":"reply","n":1}""");
                Assert.Equal("""{"op":"reply","n":1}""", await ReadNativeAsync(agent.StandardOutput.BaseStream));

                // The socket is taken: a second pipe-host refuses it and leaves it to this one.
                using var second = StartAgent(null, "pipe-host", "--path", path);
                await second.WaitForExitAsync().WaitAsync(Patience);
                // A second pipe-host on the same path exits with 10, and the first agent goes on
                // serving its host.
                Assert.Equal(10, second.ExitCode);
                // A Close frame ends this host's session without ending the agent, as the next
                // attach shows.
                await WriteFrameAsync(host, PipeHostFrame.Close, "");
            }

            // A new host attaches to the same path and again starts with Ready.
            await using var next = await AttachAsync(path);
            Assert.Equal((PipeHostFrame.Ready, ""), await ReadFrameAsync(next));
            // Closing the agent's stdin ends the browser side. The attached host then gets a Close
            // frame, and the agent exits 0.
            agent.StandardInput.Close();
            Assert.Equal((PipeHostFrame.Close, ""), await ReadFrameAsync(next));
            await agent.WaitForExitAsync().WaitAsync(Patience);
            Assert.Equal(0, agent.ExitCode);
        }
        finally
        {
            // The agent is killed only if a failed assertion left it running. The folder is
            // deleted either way.
            if (!agent.HasExited) agent.Kill();
            folder.Delete(recursive: true);
        }
    }

    private static async Task<NamedPipeClientStream> AttachAsync(string path)
    {
        // A rooted name is the socket path itself.
        var host = new NamedPipeClientStream(".", path, PipeDirection.InOut, PipeOptions.Asynchronous);
        // ConnectAsync throws TimeoutException after Patience, which is 30 000 ms.
        await host.ConnectAsync((int)Patience.TotalMilliseconds);
        return host;
    }

    private static async Task WriteNativeAsync(Stream stream, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        // Browser framing: a 4-byte length in the machine's byte order (BitConverter), then the
        // UTF-8 body. For example, {"op":"hello"} is 14 bytes, so the prefix holds 14.
        await stream.WriteAsync(BitConverter.GetBytes(body.Length));
        await stream.WriteAsync(body);
        // Flushed so the agent receives the whole message while the test waits for the reply.
        await stream.FlushAsync();
    }

    private static async Task<string> ReadNativeAsync(Stream stream)
    {
        var length = new byte[4];
        // Only the wait for the length is bounded by Patience. Then exactly that many bytes are
        // read and decoded as UTF-8.
        await stream.ReadExactlyAsync(length).AsTask().WaitAsync(Patience);
        var body = new byte[BitConverter.ToInt32(length)];
        await stream.ReadExactlyAsync(body);
        return Encoding.UTF8.GetString(body);
    }

    private static async Task WriteFrameAsync(Stream pipe, PipeHostFrame kind, string payload)
    {
        var body = Encoding.UTF8.GetBytes(payload);
        // A host frame has a 5-byte header: byte 0 is the PipeHostFrame kind and bytes 1–4 are the
        // body length in little-endian order on every machine. An empty Close frame, for example,
        // is the kind byte followed by four zero bytes and no body.
        var header = new byte[5];
        header[0] = (byte)kind;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1), body.Length);
        await pipe.WriteAsync(header);
        await pipe.WriteAsync(body);
        await pipe.FlushAsync();
    }

    private static async Task<(PipeHostFrame, string)> ReadFrameAsync(Stream pipe)
    {
        var header = new byte[5];
        await pipe.ReadExactlyAsync(header).AsTask().WaitAsync(Patience);
        // The length is decoded from bytes 1–4 as little-endian, matching WriteFrameAsync. A
        // length of zero gives the empty body that Ready and Close carry.
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1))];
        await pipe.ReadExactlyAsync(body);
        return ((PipeHostFrame)header[0], Encoding.UTF8.GetString(body));
    }
}
