/*
 * Tests OrCAD Capture support: finding installations through the Cadence registry's CDSROOT
 * values, the cap-autoload hook, the shared payload under ProgramData\Valtalix, and the embedded
 * token shim. OrcadRoot builds a temporary tree of fake Capture installations, a registry.json
 * that maps each one to its folder, and versioned payload folders whose manifests carry real
 * hashes. OrcadCliTests chain CLI runs over that tree, so versions installed by earlier steps
 * decide what later uninstalls and updates keep. OrcadHookTests drive CapAutoLoadStrategy directly
 * through a plan it builds. TokenShimProgramTests start the shim as a real process against a
 * socket under a temporary XDG_RUNTIME_DIR.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valtalix.Agent.Core.Discovery;
using Valtalix.Agent.Core.Install;
using Valtalix.Agent.Core.Orcad;

namespace Valtalix.Tests;

/// <summary>
/// A dev root with OrCAD Capture installations found through the Cadence registry's CDSROOT.
/// Discovery joins with backslashes, so Capture.exe and the capAutoLoad folder it checks are single
/// entries beside the installation; the hook itself goes to the real nested capAutoLoad folder.
/// </summary>
internal sealed class OrcadRoot : IDisposable
{
    /// <summary>
    /// Each name becomes one installation folder under Root\Cadence.
    /// </summary>
    public OrcadRoot(params string[] installs)
    {
        // A unique root per instance keeps tests that run in parallel apart; Dispose deletes it.
        Root = Path.Combine(Path.GetTempPath(), "valtalix-orcad-" + Guid.NewGuid().ToString("N"));
        var cadence = Path.Combine(Root, "Cadence");
        Directory.CreateDirectory(cadence);
        foreach (var name in installs)
        {
            // Capture.exe is empty; only its presence at that path matters.
            File.WriteAllText(Path.Combine(cadence, name) + @"\tools\bin\Capture.exe", "");
            // Installations whose name contains Viewer get no capAutoLoad folder, and the plan
            // theory expects them to be reported as unsupported.
            if (!name.Contains("Viewer")) Directory.CreateDirectory(Path.Combine(cadence, name) + @"\tools\capture\tclscripts\capAutoLoad");
        }
        // Each installation name maps to a CDSROOT value holding the installation folder's full
        // path.
        var keys = installs.ToDictionary(name => name, name => new Dictionary<string, string> { ["CDSROOT"] = Install(name) });
        // The registry is serialized as nested JSON objects: SOFTWARE, then Cadence Design
        // Systems, then one key per installation.
        File.WriteAllText(Path.Combine(Root, "registry.json"), JsonSerializer.Serialize(
            new Dictionary<string, object> { ["SOFTWARE"] = new Dictionary<string, object> { ["Cadence Design Systems"] = keys } }));
    }

    public string Root { get; }
    public string ProgramData => Path.Combine(Root, "ProgramData");
    public string Valtalix => Path.Combine(ProgramData, "Valtalix");
    public string Install(string name) => Path.Combine(Root, "Cadence", name);
    public string Hook(string name) => Path.Combine(Install(name), "tools", "capture", "tclscripts", "capAutoLoad");

    /// <summary>An OrCAD payload folder holding the Tcl entry point; returns its path.</summary>
    public string Payload(string version)
    {
        // Folders are named by version, so two calls with the same version write into the same
        // folder.
        var directory = Path.Combine(Root, "payload-orcad-" + version);
        Directory.CreateDirectory(directory);
        // The script text includes the version, so each version has different bytes and a
        // different hash.
        var bytes = Encoding.UTF8.GetBytes("puts \"Valtalix " + version + "\"\n");
        File.WriteAllBytes(Path.Combine(directory, "valtalix.tcl"), bytes);
        // A raw string with $$ keeps single braces as literal JSON and uses double braces for
        // interpolation; the manifest lists the script's lowercase SHA-256 and its byte length.
        File.WriteAllText(Path.Combine(directory, "valtalix-payload.json"), $$"""
            {"schema":1,"id":"valtalix-orcad-capture","product":"orcad-capture","version":"{{version}}","stub":false,
             "registration":{"strategy":"cap-autoload"},
             "files":[{"path":"valtalix.tcl","sha256":"{{Convert.ToHexStringLower(SHA256.HashData(bytes))}}","size":{{bytes.Length}}}]}
            """);
        return directory;
    }

    /// <summary>
    /// The installation's folder path serves as the install id, and --payload-dir is added only
    /// when a payload is given.
    /// </summary>
    public Task<(int Exit, string Stdout, string Stderr)> Run(string command, string install, string? payload = null) =>
        payload is null
            ? CliRunner.RunAsync(command, "--root", Root, "--install-id", Install(install))
            : CliRunner.RunAsync(command, "--root", Root, "--install-id", Install(install), "--payload-dir", payload);

    public void Dispose()
    {
        // Deletes the whole temporary tree, including the ProgramData files that the installs
        // wrote.
        if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true);
    }
}

[Collection("Cli")]
public sealed class OrcadCliTests
{
    /// <summary>
    /// A fresh Capture installation plans as not-installed, while a Viewer installation plans as
    /// unsupported; both rows exit 0.
    /// </summary>
    [Theory]
    [InlineData("SPB_23.1", 0, "\"state\":\"not-installed\"")]
    [InlineData("SPB_23.1_Viewer", 0, "\"state\":\"unsupported\"")]
    public async Task Plan_reports_a_fresh_installation_and_refuses_a_viewer(string install, int exit, string state)
    {
        using var root = new OrcadRoot(install);
        var (code, stdout, _) = await root.Run("plan", install, root.Payload("1.0.0"));
        Assert.Equal(exit, code);
        Assert.Contains(state, stdout);
    }

    [Fact]
    public async Task Install_writes_payload_shim_pointer_script_and_marker()
    {
        using var root = new OrcadRoot("SPB_23.1");
        var (code, stdout, _) = await root.Run("install", "SPB_23.1", root.Payload("1.0.0"));
        Assert.Equal(0, code);
        Assert.Contains("\"state\":\"current\"", stdout);
        // The payload is copied into a shared folder under ProgramData, named by version.
        Assert.True(File.Exists(Path.Combine(root.Valtalix, "orcad", "1.0.0", "valtalix.tcl")));
        var shim = Path.Combine(root.Valtalix, "bin", "valtalix-token.exe");
        // The pointer file holds exactly the shim's full path, with nothing before or after it.
        Assert.Equal(Path.GetFullPath(shim), File.ReadAllText(Path.Combine(root.Valtalix, "orcad", "valtalix-token.path")));
        Assert.True(new FileInfo(shim).Length > 0);
        Assert.True(File.Exists(Path.Combine(root.Hook("SPB_23.1"), CapAutoLoadStrategy.ScriptName)));
        // The hook folder gets the script plus a marker that names the cap-autoload strategy.
        Assert.Contains("cap-autoload", File.ReadAllText(Path.Combine(root.Hook("SPB_23.1"), CapAutoLoadStrategy.MarkerName)));
    }

    [Fact]
    public async Task Verify_finds_the_hook_ours_until_the_script_is_edited()
    {
        using var root = new OrcadRoot("SPB_23.1");
        var payload = root.Payload("1.0.0");
        await root.Run("install", "SPB_23.1", payload);
        Assert.Contains("\"registered\":true", (await root.Run("verify", "SPB_23.1", payload)).Stdout);
        // One appended line is enough to make verify report the hook as not registered and the
        // install as not ok.
        File.AppendAllText(Path.Combine(root.Hook("SPB_23.1"), CapAutoLoadStrategy.ScriptName), "# edited\n");
        var stdout = (await root.Run("verify", "SPB_23.1", payload)).Stdout;
        Assert.Contains("\"ok\":false", stdout);
        Assert.Contains("\"registered\":false", stdout);
    }

    [Fact]
    public async Task Uninstall_keeps_the_shared_payload_until_the_last_installation_goes()
    {
        // Two installations share one payload version, one shim and one pointer file.
        using var root = new OrcadRoot("SPB_23.1", "SPB_24.1");
        var payload = root.Payload("1.0.0");
        await root.Run("install", "SPB_23.1", payload);
        await root.Run("install", "SPB_24.1", payload);
        var shim = Path.Combine(root.Valtalix, "bin", "valtalix-token.exe");
        var pointer = Path.Combine(root.Valtalix, "orcad", "valtalix-token.path");

        Assert.Equal(0, (await root.Run("uninstall", "SPB_23.1")).Exit);
        Assert.False(File.Exists(Path.Combine(root.Hook("SPB_23.1"), CapAutoLoadStrategy.ScriptName)));
        // After the first uninstall, the other installation's receipt still refers to the shared
        // payload, so the shim and pointer stay.
        Assert.True(OrcadReceiptReferences.HasOtherInstall(root.ProgramData, root.Install("SPB_23.1")));
        Assert.True(File.Exists(shim) && File.Exists(pointer));
        Assert.Contains("\"state\":\"current\"", (await root.Run("verify", "SPB_24.1", payload)).Stdout);

        Assert.Equal(0, (await root.Run("uninstall", "SPB_24.1")).Exit);
        // The last uninstall removes the shared state too: shim, pointer, version folder and the
        // hook marker.
        Assert.False(File.Exists(shim) || File.Exists(pointer) || Directory.Exists(Path.Combine(root.Valtalix, "orcad", "1.0.0")));
        Assert.False(File.Exists(Path.Combine(root.Hook("SPB_24.1"), CapAutoLoadStrategy.MarkerName)));
    }

    [Fact]
    public async Task An_update_for_one_installation_keeps_the_version_another_still_loads()
    {
        using var root = new OrcadRoot("SPB_23.1", "SPB_22.1");
        var (old, newer) = (root.Payload("1.0.0"), root.Payload("1.2.0"));
        await root.Run("install", "SPB_23.1", old);
        await root.Run("install", "SPB_22.1", old);
        // SPB_22.1 still loads 1.0.0, so updating SPB_23.1 keeps that folder and says so on
        // stderr.
        Assert.Contains("kept superseded OrCAD payload 1.0.0", (await root.Run("install", "SPB_23.1", newer)).Stderr);
        Assert.True(File.Exists(Path.Combine(root.Valtalix, "orcad", "1.0.0", "valtalix.tcl")));
        // Verify without a payload folder still reports SPB_22.1 as current on the kept version.
        Assert.Contains("\"state\":\"current\"", (await root.Run("verify", "SPB_22.1")).Stdout);

        Assert.Equal(0, (await root.Run("uninstall", "SPB_23.1")).Exit);
        Assert.True(File.Exists(Path.Combine(root.Valtalix, "bin", "valtalix-token.exe")));
        // Against the 1.2.0 payload, SPB_22.1 on 1.0.0 plans as outdated; updating it removes
        // 1.0.0 once no installation refers to that version any more.
        Assert.Contains("\"state\":\"outdated\"", (await root.Run("plan", "SPB_22.1", newer)).Stdout);
        Assert.Contains("removed superseded OrCAD payload 1.0.0", (await root.Run("install", "SPB_22.1", newer)).Stderr);
        Assert.False(Directory.Exists(Path.Combine(root.Valtalix, "orcad", "1.0.0")));
    }

    [Fact]
    public async Task A_newer_payload_replaces_the_superseded_version_folder()
    {
        using var root = new OrcadRoot("SPB_23.1");
        await root.Run("install", "SPB_23.1", root.Payload("1.0.0"));
        var (code, stdout, _) = await root.Run("install", "SPB_23.1", root.Payload("1.1.0"));
        Assert.Equal(0, code);
        Assert.Contains("\"state\":\"current\"", stdout);
        // With a single installation, the update deletes the old version folder straight away.
        Assert.False(Directory.Exists(Path.Combine(root.Valtalix, "orcad", "1.0.0")));
        // The script refers to the new version folder followed by a closing brace; backslashes are
        // turned into slashes so the check holds on any OS.
        Assert.Contains("orcad/1.1.0}", File.ReadAllText(Path.Combine(root.Hook("SPB_23.1"), CapAutoLoadStrategy.ScriptName)).Replace('\\', '/'));
    }
}

public sealed class OrcadHookTests
{
    /// <summary>
    /// The caller owns the returned root and must dispose it; the write policy allows writes only
    /// under that root.
    /// </summary>
    private static (OrcadRoot Root, CapAutoLoadStrategy Strategy, OrcadHookPlan Plan) Hook(string version = "1.0.0")
    {
        var root = new OrcadRoot("SPB_23.1");
        // The installation id and its folder are both the SPB_23.1 path, with product version
        // 23.1.0 and Capture not running.
        var install = new ToolInstallation(root.Install("SPB_23.1"), "orcad-capture", root.Install("SPB_23.1"), "23.1.0", null, null, "high", false, []);
        var strategy = new CapAutoLoadStrategy(new WritePolicy([root.Root]));
        return (root, strategy, strategy.Plan(install, root.ProgramData, version));
    }

    [Fact]
    public void Installing_twice_leaves_one_unchanged_script_and_marker()
    {
        var (root, strategy, plan) = Hook();
        using var _ = root;
        strategy.Install(plan);
        var (script, marker) = (File.ReadAllBytes(plan.ScriptPath), File.ReadAllBytes(plan.MarkerPath));
        strategy.Install(plan);
        Assert.Equal(script, File.ReadAllBytes(plan.ScriptPath));
        Assert.Equal(marker, File.ReadAllBytes(plan.MarkerPath));
        // A second Install rewrites nothing and adds nothing: the hook folder still holds exactly
        // the script and the marker.
        Assert.Equal(2, Directory.GetFiles(plan.HookDirectory).Length);
        Assert.True(strategy.Verify(plan));
    }

    /// <summary>What is not provably ours stays: an edited script, or a marker of another strategy or none.</summary>
    [Theory]
    [InlineData("edit-script")]
    [InlineData("foreign-marker")]
    [InlineData("no-marker")]
    public void Uninstall_leaves_a_hook_it_cannot_prove_is_its_own(string change)
    {
        var (root, strategy, plan) = Hook();
        using var _ = root;
        strategy.Install(plan);
        if (change == "edit-script") File.AppendAllText(plan.ScriptPath, "# edited\n");
        // Replacing the strategy name makes the marker belong to another strategy.
        if (change == "foreign-marker") File.WriteAllText(plan.MarkerPath, File.ReadAllText(plan.MarkerPath).Replace("cap-autoload", "other"));
        if (change == "no-marker") File.Delete(plan.MarkerPath);
        Assert.False(strategy.Verify(plan));
        // Uninstall is given removeSharedState false, and in all three cases the script must
        // survive it.
        strategy.Uninstall(plan, removeSharedState: false);
        Assert.True(File.Exists(plan.ScriptPath));
    }

    [Fact]
    public void A_hook_loading_another_version_is_not_current()
    {
        var (root, strategy, plan) = Hook();
        using var _ = root;
        strategy.Install(plan);
        // The with-expression copies the plan and changes only the version and the script text, so
        // the hook installed for 1.0.0 does not verify under it.
        var newer = plan with { PayloadVersion = "1.1.0", ScriptContent = plan.ScriptContent.Replace("1.0.0", "1.1.0") };
        Assert.False(strategy.Verify(newer));
        // Uninstall goes by the marker, so the older hook is still removed under the newer plan.
        strategy.Uninstall(newer, removeSharedState: false);
        // Both the script and the marker are gone, so the hook folder is empty.
        Assert.Empty(Directory.GetFiles(plan.HookDirectory));
    }

    [Fact]
    public void Superseded_cleanup_removes_older_receipted_folders_only()
    {
        var (root, _, _) = Hook();
        using var __ = root;
        var orcad = Path.Combine(root.Valtalix, "orcad");
        // Each version folder gets a script and a receipt whose hash matches it, so each one looks
        // fully ours.
        foreach (var version in new[] { "0.8.0", "0.9.0", "1.0.0", "2.0.0" })
        {
            var directory = Path.Combine(orcad, version);
            Directory.CreateDirectory(directory);
            var bytes = Encoding.UTF8.GetBytes(version);
            File.WriteAllBytes(Path.Combine(directory, "valtalix.tcl"), bytes);
            File.WriteAllText(Path.Combine(directory, ".valtalix-receipt.json"), JsonSerializer.Serialize(new Valtalix.Agent.Core.Json.InstallReceipt(
                "valtalix-orcad-capture", version, [new("valtalix.tcl", Convert.ToHexString(SHA256.HashData(bytes)))], InstallIds: ["a"])));
        }
        // An unlisted file in 0.9.0 keeps that folder from being deleted.
        File.WriteAllText(Path.Combine(orcad, "0.9.0", "notes.txt"), "someone's");
        var report = new List<string>();
        // Relative to 1.0.0, only the older folders are candidates: 0.8.0 is removed, 0.9.0 stays
        // because of the extra file, and 1.0.0 and 2.0.0 are left alone.
        CapAutoLoadStrategy.RemoveSupersededVersions(root.ProgramData, "1.0.0", report.Add);
        Assert.Equal(["0.9.0", "1.0.0", "2.0.0"], Directory.GetDirectories(orcad).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(orcad, "0.9.0", "notes.txt")));
        // The report callback receives two messages from this one call.
        Assert.Equal(2, report.Count);
        // The highest receipted version folder, 2.0.0, is returned, not the 1.0.0 that was passed
        // to the cleanup.
        Assert.Equal(Path.Combine(orcad, "2.0.0"), CapAutoLoadStrategy.InstalledPayloadPath(root.ProgramData));
    }
}

/// <summary>
/// The shim the agent embeds, run as a process against a broker that listens on the socket
/// ValtalixEndpoints.Broker names under a temporary XDG_RUNTIME_DIR.
/// </summary>
public sealed class TokenShimProgramTests
{
    /// <summary>
    /// The three rows cover an unsigned broker that answers, no broker at all, and a timeout
    /// setting that is not a number.
    /// </summary>
    [Theory]
    // Off Windows and macOS no broker signature can be checked, so a broker that answers is not trusted.
    [InlineData("unsigned", null, 2, "untrusted_broker")]
    [InlineData("absent", null, 1, "app_not_installed")]
    [InlineData("absent", "abc", 3, "invalid_timeout")]
    public async Task The_shim_exits_with_the_outcome_code(string broker, string? timeout, int exit, string printed)
    {
        // The test does nothing on Windows, because it relies on XDG_RUNTIME_DIR and a Unix domain
        // socket.
        if (OperatingSystem.IsWindows()) return;
        // A short folder name keeps the socket path within the length limit that Unix domain
        // sockets impose.
        var runtime = Path.Combine(Path.GetTempPath(), "vt-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(runtime);
        try
        {
            var shim = Path.Combine(runtime, "valtalix-token.exe");
            // The shim is the valtalix-token.exe resource embedded in the Cli assembly, copied out
            // to a file.
            using (var resource = typeof(Cli).Assembly.GetManifestResourceStream("valtalix-token.exe")!)
            using (var file = File.Create(shim)) resource.CopyTo(file);
            // Execute permission for the owner lets the copied shim be started as a process.
            File.SetUnixFileMode(shim, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using var stop = new CancellationTokenSource();
            // The absent case starts no server, so nothing listens on the socket path.
            var serving = broker == "absent" ? Task.CompletedTask : ServeAsync(Path.Combine(runtime, ".valtalix", "broker.sock"), stop.Token);

            var start = new ProcessStartInfo(shim, ["--product", "orcad-capture", "--product-version", "23.1.0", "--extension-id", "valtalix-orcad-capture", "--extension-version", "1.0.0"])
            { RedirectStandardOutput = true };
            start.Environment["XDG_RUNTIME_DIR"] = runtime;
            // The default 2000 ms timeout bounds the wait on a broker that never answers; "abc"
            // must be rejected with exit code 3.
            start.Environment["VALTALIX_SHIM_TIMEOUT_MS"] = timeout ?? "2000";
            using var process = Process.Start(start)!;
            // Reading stdout to the end before waiting for exit keeps a full output pipe from
            // blocking the child process.
            var stdout = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            stop.Cancel();
            // Cancelling makes the server task end with a cancellation; ContinueWith swallows it,
            // so the await never throws.
            await serving.ContinueWith(_ => { });
            Assert.Equal(exit, process.ExitCode);
            Assert.Contains(printed, stdout);
        }
        finally { Directory.Delete(runtime, recursive: true); }
    }

    /// <summary>A broker that is not signed: it takes a connection on the socket and never answers.</summary>
    private static async Task ServeAsync(string socket, CancellationToken stop)
    {
        // The .valtalix folder under the runtime directory must exist before the socket can be
        // created in it.
        Directory.CreateDirectory(Path.GetDirectoryName(socket)!);
        // On Unix, .NET backs a named pipe with a Unix domain socket and uses a rooted name as its
        // path; one instance accepts a single connection.
        await using var server = new NamedPipeServerStream(socket, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync(stop);
        // After accepting, the server never writes, and it waits until the test cancels it.
        await Task.Delay(Timeout.Infinite, stop);
    }
}
