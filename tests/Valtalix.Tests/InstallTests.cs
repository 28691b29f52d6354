/*
 * Runs the agent's command-line install flow end to end against a temporary DevRoot, and checks
 * the planner, transaction, recovery and layout-seed pieces behind it. Run puts the dev root and
 * the fixed Altium install id on every command, and Json parses the one JSON document the CLI
 * prints on stdout. The CLI tests chain several runs on one root, so each later run depends on the
 * payload folder, receipt and registry file the earlier run left. The theories call
 * InstallPlanner, InstallTransaction, PayloadRecovery and AltiumLayoutSeed directly with
 * hand-built inputs, and the transaction tests work in their own temp folders, which finally
 * always deletes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valtalix.Agent.Core.Discovery;
using Valtalix.Agent.Core.Install;
using Valtalix.Agent.Core.Json;
using Valtalix.Agent.Core.Manifests;
using Valtalix.Agent.Core.Registry;

namespace Valtalix.Tests;

/// <summary>
/// Sharing the xUnit "Cli" collection keeps these tests from running in parallel with the other
/// CLI-driven tests in that collection.
/// </summary>
[Collection("Cli")]
public sealed class InstallTests
{
    /// <summary>
    /// The command comes first, then --root and --install-id, then any extra arguments spread in
    /// order; the result is the exit code, stdout and stderr.
    /// </summary>
    private static Task<(int Exit, string Stdout, string Stderr)> Run(DevRoot root, string command, params string[] more) =>
        CliRunner.RunAsync([command, "--root", root.Root, "--install-id", DevRoot.AltiumId, .. more]);

    /// <summary>
    /// Each call parses stdout again, so repeated Json(stdout) calls in one test are independent of
    /// each other.
    /// </summary>
    private static JsonElement Json(string stdout) => JsonDocument.Parse(stdout).RootElement;

    [Fact]
    public async Task PlanOfAnEmptyBuildIsNotInstalledAndInstallable()
    {
        using var root = new DevRoot();
        // On a fresh root, planning the 1.0.0 payload exits 0 and reports not-installed with
        // canInstall true.
        var (exit, stdout, _) = await Run(root, "plan", "--payload-dir", root.Payload("1.0.0"));
        Assert.Equal(0, exit);
        Assert.Equal("not-installed", Json(stdout).GetProperty("state").GetString());
        Assert.True(Json(stdout).GetProperty("canInstall").GetBoolean());
    }

    [Fact]
    public async Task InstallPlacesFilesEntryAndReceiptAndSeedsTheLayout()
    {
        using var root = new DevRoot();
        // Stdout carries the JSON state, and stderr carries the human-readable notes, such as the
        // layout-seed message checked below.
        var (exit, stdout, stderr) = await Run(root, "install", "--payload-dir", root.Payload("1.0.0"));
        Assert.Equal(0, exit);
        Assert.Equal("current", Json(stdout).GetProperty("state").GetString());
        Assert.Equal("extension 1.0.0", File.ReadAllText(Path.Combine(root.PayloadDirectory, "Valtalix.Altium.dll")));
        Assert.True(File.Exists(Path.Combine(root.PayloadDirectory, "AltiumSystemExtension.xml")));
        Assert.Equal("1.0.0", new Verify().ReadReceipt(root.PayloadDirectory)!.Version);
        Assert.Contains("panel docked beside Projects", stderr);
        // Seeding appends Valtalix to the Panels line of the layout file that DevRoot provides.
        Assert.Contains("Panels=Projects,Navigator,Valtalix", File.ReadAllText(root.LayoutFile));
    }

    [Fact]
    public async Task InstallUpdatesAnOlderPayloadAndRefusesANewerOrAnotherOne()
    {
        using var root = new DevRoot();
        await Run(root, "install", "--payload-dir", root.Payload("1.0.0"));
        // 1.10.0 must count as newer than 1.0.0 and 1.9.0, so versions are compared by number, not
        // as text.
        var update = await Run(root, "install", "--payload-dir", root.Payload("1.10.0"));
        Assert.Equal("current", Json(update.Stdout).GetProperty("state").GetString());
        Assert.Equal("1.10.0", new Verify().ReadReceipt(root.PayloadDirectory)!.Version);

        // Against the installed 1.10.0, 1.9.0 is older, so it is refused as newer_than_bundled,
        // and a payload with the id another-payload is refused as different_payload; both exit
        // with code 5.
        foreach (var (payload, code) in new[] { (root.Payload("1.9.0"), "newer_than_bundled"), (root.Payload("2.0.0", "another-payload"), "different_payload") })
        {
            var (exit, stdout, _) = await Run(root, "install", "--payload-dir", payload);
            Assert.Equal(5, exit);
            Assert.Equal(code, Json(stdout).GetProperty("error").GetProperty("code").GetString());
        }
        // Neither refused run touched the files, so the 1.10.0 build is still in place.
        Assert.Equal("extension 1.10.0", File.ReadAllText(Path.Combine(root.PayloadDirectory, "Valtalix.Altium.dll")));
    }

    [Fact]
    public async Task VerifyReportsAChangedFileAsBrokenAndInstallRepairsIt()
    {
        using var root = new DevRoot();
        var payload = root.Payload("1.0.0");
        await Run(root, "install", "--payload-dir", payload);
        // Right after an install, verify without a payload folder reports ok.
        Assert.True(Json((await Run(root, "verify")).Stdout).GetProperty("ok").GetBoolean());

        // Overwriting the DLL makes its hash differ from the one the receipt recorded.
        File.WriteAllText(Path.Combine(root.PayloadDirectory, "Valtalix.Altium.dll"), "changed");
        var broken = Json((await Run(root, "verify", "--payload-dir", payload)).Stdout);
        Assert.False(broken.GetProperty("ok").GetBoolean());
        Assert.Equal("broken", broken.GetProperty("state").GetString());

        // Reinstalling the same 1.0.0 payload restores the changed file, so the state returns to
        // current.
        await Run(root, "install", "--payload-dir", payload);
        Assert.Equal("current", Json((await Run(root, "verify", "--payload-dir", payload)).Stdout).GetProperty("state").GetString());
    }

    [Fact]
    public async Task StatusAcceptsTheOpaqueIdAndReportsTheBuild()
    {
        using var root = new DevRoot();
        // CliRunner is called directly because Run would pass the raw id, and this test passes the
        // OpaqueId form of the same installation instead.
        var (exit, stdout, _) = await CliRunner.RunAsync("status", "--root", root.Root, "--install-id", InstallIdentity.OpaqueId(DevRoot.AltiumId));
        Assert.Equal(0, exit);
        Assert.Equal("high", Json(stdout).GetProperty("installation").GetProperty("confidence").GetString());
    }

    [Fact]
    public async Task UninstallRefusesUnknownFilesThenRemovesTheFolderAndOnlyOurRegistryEntry()
    {
        using var root = new DevRoot();
        await Run(root, "install", "--payload-dir", root.Payload("1.0.0"));
        var foreign = "  <Item HRID=\"Other\" Guid=\"11111111-2222-3333-4444-555555555555\">\n    <Path>x</Path>\n  </Item>\n";
        File.WriteAllText(root.RegistryFile, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Extensions>\n" + foreign
            + "  <Item HRID=\"Valtalix\" Guid=\"C9CD38C8-865E-41DE-884B-7237F9BE25AC\">\n    <Path>Extensions\\Valtalix</Path>\n  </Item>\n</Extensions>\n");
        // A file that the receipt does not list, standing in for something the user added to the
        // payload folder.
        File.WriteAllText(Path.Combine(root.PayloadDirectory, "notes.txt"), "the user's");

        var refused = await Run(root, "uninstall");
        // Exit code 11 means the unknown file blocked the uninstall, and the installed DLL is
        // still there.
        Assert.Equal(11, refused.Exit);
        Assert.True(File.Exists(Path.Combine(root.PayloadDirectory, "Valtalix.Altium.dll")));

        // With the unknown file gone, the same uninstall succeeds, deletes the folder and strips
        // only the Valtalix item from the registry file.
        File.Delete(Path.Combine(root.PayloadDirectory, "notes.txt"));
        var (exit, stdout, _) = await Run(root, "uninstall");
        Assert.Equal(0, exit);
        Assert.Equal("not-installed", Json(stdout).GetProperty("state").GetString());
        Assert.False(Directory.Exists(root.PayloadDirectory));
        Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Extensions>\n" + foreign + "</Extensions>\n", File.ReadAllText(root.RegistryFile));
    }

    [Fact]
    public async Task AHeldLockMakesInstallBusyUntilReleased()
    {
        using var root = new DevRoot();
        // The test holds the install lock itself; the second TryAcquire shows that a held lock is
        // refused even within the same process.
        Assert.True(InstallLock.TryAcquire(DevRoot.AltiumId, out var held));
        using (held)
        {
            Assert.False(InstallLock.TryAcquire(DevRoot.AltiumId, out _));
            var (exit, stdout, _) = await Run(root, "install", "--payload-dir", root.Payload("1.0.0"));
            Assert.Equal(10, exit);
            Assert.Equal("busy", Json(stdout).GetProperty("error").GetProperty("code").GetString());
        }
        Assert.False(Directory.Exists(root.PayloadDirectory));
        // Once the first handle is disposed, the lock can be taken again, and that handle is
        // released at once.
        Assert.True(InstallLock.TryAcquire(DevRoot.AltiumId, out var again));
        again!.Dispose();
    }

    /// <summary>
    /// Worked rows with the default tool version 24.1.2: the targets "24, &gt;=26" allow it, so the
    /// state is Current; "&gt;=25 &lt;30" excludes it, so the state is Unsupported; with tool
    /// version 0.0.0 that same range still gives Current. A leftover folder with no receipt and no
    /// entry is Broken.
    /// </summary>
    [Theory]
    // receipt id/version (null: none), receipt's files match, receipt says registered, system-extension entry, targetVersions, payload folder, tool version
    [InlineData(null, null, false, true, RegistryEntryKind.Missing, null, InstallState.NotInstalled)]
    [InlineData(null, null, false, true, RegistryEntryKind.Missing, null, InstallState.Broken, true)]
    [InlineData(null, null, false, true, RegistryEntryKind.Foreign, null, InstallState.ForeignEntry)]
    [InlineData(null, null, false, true, RegistryEntryKind.Ours, null, InstallState.Broken)]
    [InlineData("p", "1.2.0", true, true, RegistryEntryKind.Ours, null, InstallState.Current)]
    [InlineData("p", "1.2.0", true, true, RegistryEntryKind.Ours, "24, >=26", InstallState.Current)]
    [InlineData("p", "1.2.0", true, true, RegistryEntryKind.Ours, ">=25 <30", InstallState.Unsupported)]
    [InlineData("p", "1.2.0", true, true, RegistryEntryKind.Ours, ">=25 <30", InstallState.Current, false, "0.0.0")]
    [InlineData("p", "1.2.0", true, false, RegistryEntryKind.Missing, null, InstallState.StubOnly)]
    [InlineData("p", "1.2.0", true, true, RegistryEntryKind.Missing, null, InstallState.Broken)]
    [InlineData("p", "1.2.0", false, true, RegistryEntryKind.Ours, null, InstallState.Broken)]
    [InlineData("p", "1.2.0", true, true, RegistryEntryKind.Foreign, null, InstallState.ForeignEntry)]
    [InlineData("p", "1.2.0-beta", true, true, RegistryEntryKind.Ours, null, InstallState.Outdated)]
    [InlineData("p", "1.10.0", true, true, RegistryEntryKind.Ours, null, InstallState.NewerThanBundled)]
    [InlineData("q", "1.2.0", true, true, RegistryEntryKind.Ours, null, InstallState.DifferentPayload)]
    public void PlannerDecidesTheState(string? receiptId, string? receiptVersion, bool matches, bool registered,
        RegistryEntryKind entry, string? targets, InstallState expected, bool folder = false, string tool = "24.1.2")
    {
        // The bundled manifest is always id p at version 1.2.0. A receipt version of 1.2.0-beta
        // therefore ranks below it (Outdated), 1.10.0 above it (NewerThanBundled), and receipt id
        // q is DifferentPayload.
        var manifest = new PayloadManifest(1, "p", "altium-designer", "1.2.0", false, targets, null, new("altium-system-extension"), []);
        // The receipt lists no files; whether its files match comes from the separate matches
        // flag.
        var receipt = receiptId is null ? null : new InstallReceipt(receiptId, receiptVersion!, [], null, registered);
        // The kind that counts as ours is always Ours, so the entry argument alone decides whether
        // the system-extension entry is missing, foreign or ours.
        var plan = new InstallPlanner().Plan(manifest, tool, receipt, matches, RegistryEntryKind.Ours,
            new AltiumSystemExtensionState(entry, 0, null), folder);
        Assert.Equal(expected, plan.State);
        // Install is refused for exactly three states: NewerThanBundled, DifferentPayload and
        // Unsupported.
        Assert.Equal(expected is not (InstallState.NewerThanBundled or InstallState.DifferentPayload or InstallState.Unsupported), plan.CanInstall);
        // InstalledVersion echoes the receipt's version, and is null when there is no receipt.
        Assert.Equal(receiptVersion, plan.InstalledVersion);
    }

    [Theory]
    [InlineData(true, "register")]
    [InlineData(true, "hash")]
    [InlineData(false, "register")]
    public void AFailedTransactionLeavesThePreviousPayloadAsItWas(bool previous, string failure)
    {
        // Each case gets a unique folder, and the write policy is limited to that folder.
        var temp = Path.Combine(Path.GetTempPath(), "valtalix-tx-" + Guid.NewGuid().ToString("N"));
        var directory = Path.Combine(temp, "Valtalix");
        try
        {
            var transaction = new InstallTransaction(new PortableAtomicReplacer(), new WritePolicy([temp]));
            // With a previous payload, a first install of 1.0.0 succeeds with a registration step
            // that does nothing.
            if (previous) Transact(transaction, directory, "1.0.0", "old", "old", () => { });
            var before = Snapshot(directory);

            // Both cases throw. In the hash case the manifest lists the hash of "other" while the
            // bytes are "new", and the register case throws from the registration callback.
            var error = Record.Exception(() => Transact(transaction, directory, "1.1.0", "new", failure == "hash" ? "other" : "new",
                () => throw new IOException("registration failed")));

            Assert.NotNull(error);
            // The whole tree, paths and contents, must equal the snapshot taken before the failed
            // install, and no sibling folder containing .valtalix- may remain.
            Assert.Equal(before, Snapshot(directory));
            Assert.DoesNotContain(Directory.GetFileSystemEntries(temp), entry => entry.Contains(".valtalix-"));
        }
        finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void RecoveryRollsBackAnInterruptedTransactionButNotALiveOne(bool hadFolder, bool live)
    {
        var temp = Path.Combine(Path.GetTempPath(), "valtalix-rec-" + Guid.NewGuid().ToString("N"));
        var directory = Path.Combine(temp, "Valtalix");
        try
        {
            // What a transaction leaves after swapping the files in, before its commit.
            Directory.CreateDirectory(directory);
            // The new file is already in place; the backup holds either the old file or an absent
            // marker, meaning there was no folder before.
            File.WriteAllText(Path.Combine(directory, "a.dll"), "new");
            Directory.CreateDirectory(directory + ".valtalix-backup");
            File.WriteAllText(Path.Combine(directory + ".valtalix-backup", hadFolder ? "a.dll" : ".valtalix-absent"), "old");
            Directory.CreateDirectory(directory + ".valtalix-staging");
            var marker = Path.Combine(directory + ".valtalix-staging", ".valtalix-live");
            // FileShare.None keeps the live marker locked, as a running transaction would; in the
            // other cases the stream is closed before recovery runs.
            using (var held = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, live ? FileShare.None : FileShare.ReadWrite))
            {
                if (!live) held.Dispose();
                PayloadRecovery.Recover(directory);
            }

            // A live transaction is left as it is. An interrupted one is rolled back: the old
            // folder comes back, or, when there was none, everything is removed.
            string[] expected = live ? ["Valtalix", "Valtalix.valtalix-backup", "Valtalix.valtalix-staging"] : hadFolder ? ["Valtalix"] : [];
            Assert.Equal(expected, Directory.GetFileSystemEntries(temp).Select(Path.GetFileName).Order(StringComparer.Ordinal));
            // Rollback restores the old a.dll; a live transaction keeps the new one.
            if (hadFolder) Assert.Equal(live ? "new" : "old", File.ReadAllText(Path.Combine(directory, "a.dll")));
        }
        finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
    }

    /// <summary>
    /// Rows: no file gives Missing; a Projects panel in ProjectsFrame gives Inserted even when the
    /// frame section is absent; Valtalix already listed gives AlreadyPlaced; another frame with no
    /// ProjectsFrame section gives NoProjectsFrame; a Projects frame that disagrees with an
    /// existing ProjectsFrame section, or a file with no sections, gives Malformed; a running
    /// Altium gives AltiumRunning.
    /// </summary>
    [Theory]
    [InlineData(null, false, LayoutSeedOutcome.Missing)]
    [InlineData("[Projects]\nFrame=ProjectsFrame\n[ProjectsFrame]\nPanels=Projects\n", false, LayoutSeedOutcome.Inserted)]
    [InlineData("[Projects]\nFrame=ProjectsFrame\n", false, LayoutSeedOutcome.Inserted)]
    [InlineData("[Projects]\nFrame=ProjectsFrame\n[ProjectsFrame]\nPanels=Projects,Valtalix\n", false, LayoutSeedOutcome.AlreadyPlaced)]
    [InlineData("[Projects]\nFrame=LeftFrame\n", false, LayoutSeedOutcome.NoProjectsFrame)]
    [InlineData("[Projects]\nFrame=LeftFrame\n[ProjectsFrame]\nPanels=Projects\n", false, LayoutSeedOutcome.Malformed)]
    [InlineData("Panels=Projects\n", false, LayoutSeedOutcome.Malformed)]
    [InlineData("[Projects]\nFrame=ProjectsFrame\n[ProjectsFrame]\nPanels=Projects\n", true, LayoutSeedOutcome.AltiumRunning)]
    public void SeedReportsEachOutcomeAndWritesOnlyWhenItInserts(string? layout, bool running, LayoutSeedOutcome expected)
    {
        using var root = new DevRoot();
        // The null row deletes the layout file that DevRoot created.
        if (layout is null) File.Delete(root.LayoutFile);
        else File.WriteAllText(root.LayoutFile, layout);
        var install = new ToolInstallation(DevRoot.AltiumId, "altium-designer", "", "24.1.2", null, null, "high", running, []);

        // One installation yields exactly one profile result.
        var result = Assert.Single(AltiumLayoutSeed.SeedProfiles(Path.Combine(root.Root, "AppData"), [install]));

        Assert.Equal(expected, result.Outcome);
        // Only Inserted may write to the file; every other outcome must leave an existing layout
        // byte for byte unchanged.
        if (expected == LayoutSeedOutcome.Inserted)
            Assert.Contains(",Valtalix", File.ReadAllText(root.LayoutFile));
        else if (layout is not null)
            Assert.Equal(layout, File.ReadAllText(root.LayoutFile));
    }

    /// <summary>
    /// Installs one file, sub/a.dll, holding content, while the manifest lists the hash of listed;
    /// any difference between the two is a hash mismatch.
    /// </summary>
    private static void Transact(InstallTransaction transaction, string directory, string version, string content, string listed, Action register)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        var file = new PayloadFile("sub/a.dll", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(listed))));
        var manifest = new PayloadManifest(1, "p", "altium-designer", version, false, null, null, new("altium-system-extension"), [file]);
        transaction.Install(manifest, [(file, new MemoryStream(bytes))], directory, "9.9.9", register, null, true, null, null, false);
    }

    /// <summary>
    /// Gives "absent" for a missing folder; otherwise every file, as relative path=content in
    /// ordinal order, joined by "|", so one string comparison covers the whole tree.
    /// </summary>
    private static string Snapshot(string directory) => !Directory.Exists(directory) ? "absent" : string.Join("|",
        Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(path => Path.GetRelativePath(directory, path) + "=" + File.ReadAllText(path)));
}
