/*
 * Tests how the install-all command picks a per-tool action and its overall outcome.
 * InstallAllPolicy is tested in isolation: Decide maps a discovered tool, the manifest,
 * registration support and an optional plan to installed, current or skipped. ExitCode and
 * RecordsRun then condense a list of targets. The CLI tests run the real command against a DevRoot
 * sandbox holding one build of each product. They check that a first run installs both and leaves
 * the first-run marker, that a later update finds both current, and that uninstalling everything
 * removes the payloads and the marker.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Valtalix.Agent.Core.Discovery;
using Valtalix.Agent.Core.Install;
using Valtalix.Agent.Core.Manifests;

namespace Valtalix.Tests;

public sealed class InstallAllPolicyTests
{
    /// <summary>
    /// Payload 2.0.0 registers as a system extension and is not tied to any one build.
    /// </summary>
    private static readonly PayloadManifest Manifest =
        new(1, "valtalix-altium", "altium-designer", "2.0.0", false, null, null, new PayloadRegistration("altium-system-extension"), []);

    /// <summary>
    /// "incomplete" lowers the confidence, "unsupported" and "viewer" attach an unsupported
    /// extension state, and only "viewer" sets ViewerOnly. Any other value gives a complete,
    /// supported tool.
    /// </summary>
    private static ToolInstallation Tool(string kind = "high", bool running = false) => new(
        "build-1", "altium-designer", @"C:\Altium\AD24", "24.1.0", null, null, kind == "incomplete" ? "incomplete" : "high", running, [],
        Extension: kind is "unsupported" or "viewer" ? new ExtensionDetection("unsupported", "Start Altium Designer once") : null,
        ViewerOnly: kind == "viewer");

    /// <summary>
    /// Copies the decision's action and reason into a target for build-1. The state stays null
    /// unless a plan was given.
    /// </summary>
    private static InstallAllTarget Target(InstallAllDecision decision, InstallState? state = null) =>
        new("build-1", "altium-designer", "Altium Designer 24.1.0", @"C:\Altium\AD24", decision.Action, decision.Reason, state);

    // kind picks the discovered tool, state null stands for "no plan".
    [Theory]
    [InlineData(InstallAllMode.FirstRun, "viewer", null, true, true, "skipped")]
    [InlineData(InstallAllMode.FirstRun, "unsupported", null, true, true, "skipped")]
    [InlineData(InstallAllMode.FirstRun, "incomplete", null, true, true, "skipped")]
    [InlineData(InstallAllMode.FirstRun, "high", null, true, true, "skipped")]
    [InlineData(InstallAllMode.FirstRun, "high", InstallState.Current, true, true, "current")]
    [InlineData(InstallAllMode.FirstRun, "high", InstallState.StubOnly, true, false, "current")]
    [InlineData(InstallAllMode.FirstRun, "high", InstallState.StubOnly, true, true, "installed")]
    [InlineData(InstallAllMode.FirstRun, "high", InstallState.NewerThanBundled, false, true, "skipped")]
    [InlineData(InstallAllMode.Update, "high", InstallState.DifferentPayload, false, true, "skipped")]
    [InlineData(InstallAllMode.FirstRun, "high", InstallState.Unsupported, false, true, "skipped")]
    [InlineData(InstallAllMode.FirstRun, "high", InstallState.NotInstalled, true, true, "installed")]
    [InlineData(InstallAllMode.Update, "high", InstallState.NotInstalled, true, true, "skipped")]
    [InlineData(InstallAllMode.Update, "high", InstallState.ForeignEntry, true, true, "skipped")]
    [InlineData(InstallAllMode.Update, "high", InstallState.Outdated, true, true, "installed")]
    [InlineData(InstallAllMode.Update, "high", InstallState.Broken, true, true, "installed")]
    public void Decide_follows_the_tool_the_plan_and_the_mode(InstallAllMode mode, string kind, InstallState? state, bool canInstall, bool registers, string action)
    {
        // Only a receipt gives an installed version; these two states here stand for none.
        var plan = state is { } planned ? new InstallPlan(planned, canInstall, null, planned is InstallState.NotInstalled or InstallState.ForeignEntry ? null : "1.0.0") : null;

        // The registers argument reports whether the tool can take a registration. In the StubOnly
        // rows, false turns an install into current.
        var decision = InstallAllPolicy.Decide(mode, Tool(kind), Manifest, registers, plan);

        // Traced rows: without a plan everything is skipped. FirstRun installs over NotInstalled,
        // but Update does not, since it only refreshes what is already there. Outdated and Broken
        // are installed in either case, while NewerThanBundled and Unsupported, which cannot
        // install, are skipped.
        Assert.Equal(action, decision.Action);
        // Install is true exactly when the action is installed.
        Assert.Equal(action == InstallAllTarget.Installed, decision.Install);
        // Every decision must carry a reason, including the skipped ones.
        Assert.False(string.IsNullOrWhiteSpace(decision.Reason));
    }

    [Fact]
    public void A_failed_target_fails_the_run_and_a_skipped_one_does_not()
    {
        var current = Target(new(false, InstallAllTarget.Current, "extension 2.0.0 is already installed"));
        var skipped = Target(new(false, InstallAllTarget.Skipped, InstallAllPolicy.RunningReason(Tool(running: true))));
        var failed = Target(new(false, InstallAllTarget.Failed, InstallAllPolicy.DeferredFailureReason("uac_refused", "Administrator approval was declined.")));

        // An empty run succeeds.
        Assert.Equal(0, InstallAllPolicy.ExitCode([]));
        // Current and skipped targets still exit with 0.
        Assert.Equal(0, InstallAllPolicy.ExitCode([current, skipped]));
        // A single failed target makes the exit code non-zero.
        Assert.NotEqual(0, InstallAllPolicy.ExitCode([current, skipped, failed]));
    }

    // Each row adds one target to an otherwise complete run.
    [Theory]
    [InlineData("current", true)]
    [InlineData("viewer-only", true)]
    [InlineData("newer", true)]
    [InlineData("no-payload", true)]
    [InlineData("update-only", true)]
    [InlineData("running", false)]
    [InlineData("no-rights", false)]
    [InlineData("not-started", false)]
    [InlineData("failed", false)]
    public void Only_a_run_that_missed_nothing_retryable_is_recorded(string added, bool recorded)
    {
        // The base plan is NotInstalled with installing allowed and no installed version. Rows
        // derive other plans from it with "with".
        var plan = new InstallPlan(InstallState.NotInstalled, true, null, null);
        // The rows that block recording are those that might succeed on a later try: a running
        // tool, missing administrator rights, an extension the tool has not yet set up, or a
        // failure. Current, viewer-only, newer, no payload and skipped-in-update are outcomes a
        // retry would not change.
        var target = added switch
        {
            "current" => Target(InstallAllPolicy.Decide(InstallAllMode.Update, Tool(), Manifest, true, plan with { State = InstallState.Current }), InstallState.Current),
            "viewer-only" => Target(InstallAllPolicy.Decide(InstallAllMode.FirstRun, Tool("viewer"), Manifest, true, null)),
            "newer" => Target(InstallAllPolicy.Decide(InstallAllMode.FirstRun, Tool(), Manifest, true, plan with { State = InstallState.NewerThanBundled, CanInstall = false }), InstallState.NewerThanBundled),
            "no-payload" => Target(new(false, InstallAllTarget.Skipped, InstallAllPolicy.NoPayloadReason(Tool()))),
            "update-only" => Target(InstallAllPolicy.Decide(InstallAllMode.Update, Tool(), Manifest, true, plan), InstallState.NotInstalled),
            "running" => Target(new(false, InstallAllTarget.Skipped, InstallAllPolicy.RunningReason(Tool(running: true))), InstallState.NotInstalled),
            "no-rights" => Target(new(false, InstallAllTarget.Skipped, InstallAllPolicy.NeedsAdministratorReason(Tool())), InstallState.NotInstalled),
            "not-started" => Target(InstallAllPolicy.Decide(InstallAllMode.FirstRun, Tool("unsupported"), Manifest, true, null)),
            _ => Target(new(false, InstallAllTarget.Failed, "cannot write C:\\ProgramData"), InstallState.NotInstalled),
        };
        // A successful install is always present, so the added target alone decides the result.
        var installed = Target(new(true, InstallAllTarget.Installed, "extension 2.0.0 installed"), InstallState.Current);

        Assert.Equal(recorded, InstallAllPolicy.RecordsRun([installed, target]));
    }
}

/// <summary>
/// Tests in the same xUnit collection do not run in parallel with each other.
/// </summary>
[Collection("Cli")]
public sealed class InstallAllCliTests
{
    /// <summary>
    /// DevRoot's Altium build plus an OrCAD Capture installation in the same registry, and both
    /// payload folders. Returns the arguments every command here shares.
    /// </summary>
    private static string[] Machine(DevRoot root)
    {
        // Builds a Capture installation together with its capAutoLoad tree, so that discovery
        // treats it as a full install rather than a viewer.
        var cadence = Path.Combine(root.Root, "Cadence", "SPB_23.1");
        Directory.CreateDirectory(Path.GetDirectoryName(cadence)!);
        File.WriteAllText(cadence + @"\tools\bin\Capture.exe", "");
        Directory.CreateDirectory(cadence + @"\tools\capture\tclscripts\capAutoLoad");
        var registryFile = Path.Combine(root.Root, "registry.json");
        // Adds a CDSROOT value under the Cadence key of DevRoot's JSON registry, which then points
        // discovery at the folder created above.
        var registry = JsonNode.Parse(File.ReadAllText(registryFile))!;
        registry["SOFTWARE"]!["Cadence Design Systems"] = new JsonObject { ["SPB_23.1"] = new JsonObject { ["CDSROOT"] = cadence } };
        File.WriteAllText(registryFile, registry.ToJsonString());
        var orcadPayload = Path.Combine(root.Root, "payload-orcad");
        // The payload is moved out before the OrcadRoot is disposed at the end of the using
        // statement, so it stays under this test's root.
        using (var orcad = new OrcadRoot()) Directory.Move(orcad.Payload("1.0.0"), orcadPayload);
        // --payload-dir is given once per product, so both payloads are available to the command.
        return ["--root", root.Root, "--payload-dir", root.Payload("1.0.0"), "--payload-dir", orcadPayload];
    }

    /// <summary>
    /// Reduces the JSON output to "product:action" pairs, in the order the targets were printed.
    /// </summary>
    private static string[] Actions(string stdout) =>
        [.. JsonDocument.Parse(stdout).RootElement.GetProperty("targets").EnumerateArray().Select(t => t.GetProperty("product").GetString() + ":" + t.GetProperty("action").GetString())];

    [Fact]
    public async Task First_run_installs_every_tool_and_records_the_run_so_an_update_finds_them_current()
    {
        using var root = new DevRoot();
        var machine = Machine(root);

        // The first-run mode installs every supported tool that is found.
        var (exit, stdout, _) = await CliRunner.RunAsync(["install-all", "--mode", "first-run", .. machine]);

        Assert.Equal(0, exit);
        Assert.Equal(["altium-designer:installed", "orcad-capture:installed"], Actions(stdout));
        // The marker under the root's AppData records the run, which happens only when nothing
        // retryable was missed.
        Assert.True(FirstRunMarker.Exists(FirstRunMarker.PathFor(Path.Combine(root.Root, "AppData"))));
        (exit, stdout, _) = await CliRunner.RunAsync(["install-all", "--mode", "update", .. machine]);
        Assert.Equal(0, exit);
        // Update mode now finds both extensions installed at the bundled version.
        Assert.Equal(["altium-designer:current", "orcad-capture:current"], Actions(stdout));
    }

    [Fact]
    public async Task Uninstall_all_removes_the_extension_and_the_record_and_then_finds_nothing_to_do()
    {
        using var root = new DevRoot();
        var machine = Machine(root);
        await CliRunner.RunAsync(["install-all", "--mode", "first-run", .. machine]);

        // Only --root is given: uninstalling everything needs no payload folders.
        var (exit, stdout, _) = await CliRunner.RunAsync("uninstall", "--all", "--root", root.Root);

        Assert.Equal(0, exit);
        Assert.Contains("\"ok\":true", stdout);
        // The extension payload, the first-run marker and the second product's versioned payload
        // folder must all be gone.
        Assert.False(Directory.Exists(root.PayloadDirectory));
        Assert.False(FirstRunMarker.Exists(FirstRunMarker.PathFor(Path.Combine(root.Root, "AppData"))));
        Assert.False(Directory.Exists(Path.Combine(root.Root, "ProgramData", "Valtalix", "orcad", "1.0.0")));
        // A second uninstall with nothing left to remove still succeeds.
        Assert.Equal(0, (await CliRunner.RunAsync("uninstall", "--all", "--root", root.Root)).Exit);
    }
}
