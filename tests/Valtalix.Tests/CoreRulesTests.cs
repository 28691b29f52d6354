/*
 * Checks the rules beneath the agent's commands directly, without starting a process. The token
 * shim reads its time budget from the environment and maps each broker outcome to an exit code and
 * error code, and a watchdog bounds its run. Other tests cover trust in an embedded shim's
 * signature, install preflight, forwarding a cancel byte to an elevated child, choosing the
 * install-all mode, and verifying and uninstalling from a receipt. Each test injects its inputs as
 * delegates or small fakes, such as environment lookups, connect functions, signature verdicts and
 * permission probes, so every case runs in memory or in a temporary folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Valtalix.Agent.Core.Broker;
using Valtalix.Agent.Core.Discovery;
using Valtalix.Agent.Core.Elevation;
using Valtalix.Agent.Core.Install;
using Valtalix.Agent.Core.Json;
using Valtalix.Agent.Core.Manifests;
using Valtalix.Agent.Core.Security;
using Valtalix.Desktop.Client;

namespace Valtalix.Tests;

/// <summary>Rules of the token shim, preflight, cancellation, install-all and receipts.</summary>
public sealed class CoreRulesTests
{
    /// <summary>
    /// A positive processMs is the expected process budget, and -1 marks a row that must be
    /// refused. " 1000 " shows that surrounding spaces are accepted. "1185000" with "40000" lands
    /// exactly on 3 600 000 ms and passes, while one more millisecond of verify time is refused.
    /// "abc", "0" and "3000000000" (above int.MaxValue) are refused too.
    /// </summary>
    [Theory]
    [InlineData(null, null, 365_000)]
    [InlineData(" 1000 ", "2000", 10_000)]
    [InlineData("1185000", "40000", 3_600_000)]
    [InlineData("1185000", "40001", -1)]
    [InlineData("abc", null, -1)]
    [InlineData("0", null, -1)]
    [InlineData(null, "3000000000", -1)]
    public void ShimBudgetIsReadFromTheEnvironment(string? request, string? verify, int processMs)
    {
        // The lookup answers the verify variable with verify and every other name with request, so
        // each row sets both values.
        string? Environment(string name) => name == "VALTALIX_SHIM_VERIFY_TIMEOUT_MS" ? verify : request;
        if (processMs > 0)
        {
            Assert.Equal(TimeSpan.FromMilliseconds(processMs), TokenShimBudget.FromEnvironment(Environment).Process);
            return;
        }
        // InvalidConfiguration turns the configuration exception into exit 3 with the code
        // invalid_timeout.
        var outcome = TokenShimRunner.InvalidConfiguration(
            Assert.Throws<TokenShimConfigurationException>(() => TokenShimBudget.FromEnvironment(Environment)));
        Assert.Equal((3, "invalid_timeout"), (outcome.ExitCode, outcome.Response.Error!.Code));
    }

    [Theory]
    [InlineData("ok", 0, null)]
    [InlineData("refused", 1, "not_signed_in")]
    [InlineData("untrusted", 2, "broker_untrusted")]
    [InlineData("verify-timeout", 3, "broker_verify_timeout")]
    [InlineData("cancelled", 3, "timeout")]
    [InlineData("launch-failed", 1, "broker_unavailable")]
    public async Task ShimRunnerGivesEachVerdictItsExitCode(string kind, int exit, string? code)
    {
        // Each kind becomes either a reply or an exception from the connect call. A refused reply
        // keeps the broker's own error code, and the default branch throws
        // BrokerPipeNotFoundException.
        Task<BrokerResponse> Connect() => kind switch
        {
            "ok" => Task.FromResult(new BrokerResponse(true, null, null)),
            "refused" => Task.FromResult(new BrokerResponse(false, null, new BrokerError("not_signed_in", "x"))),
            "untrusted" => throw new UntrustedBrokerException("broker_untrusted", "x"),
            "verify-timeout" => throw new BrokerVerificationTimeoutException(BrokerVerificationTimeoutException.ErrorCode, "x"),
            "cancelled" => throw new OperationCanceledException(),
            _ => throw new BrokerPipeNotFoundException("x", new IOException()),
        };
        // The launch callback always answers false, so the missing-pipe row ends as
        // broker_unavailable with exit 1.
        var outcome = await new TokenShimRunner().RunAsync(Connect, "desktop", _ => false);
        Assert.Equal((exit, code), (outcome.ExitCode, outcome.Response.Error?.Code));
    }

    [Fact]
    public async Task ABrokerStillAbsentAfterTheLaunchIsATimeout()
    {
        // Skipped on Windows. Elsewhere, the socket path is a fresh name in the temp folder that
        // nothing listens on.
        if (OperatingSystem.IsWindows()) return;
        var launches = 0;
        // The launch callback counts its calls and answers true, yet the broker never appears. The
        // result is exactly one launch, then exit 3 with timeout. The outer WaitAsync limits the
        // run to 30 seconds.
        var outcome = await TokenShimHost.RunAsync(new BrokerClientInfo("p", "1", "e", "1"), 300,
            new TokenShimBudget(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(1)),
            Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sock"), "desktop",
            _ => ++launches > 0, allowUnsignedBroker: false, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal((1, 3, "timeout"), (launches, outcome.ExitCode, outcome.Response.Error?.Code));
    }

    [Fact]
    public void WatchdogFiresOnlyWhenNotCompletedInTime()
    {
        using var fired = new ManualResetEventSlim();
        // A zero deadline fires at once, and once it has fired TryComplete returns false.
        using (var late = new TokenShimWatchdog(TimeSpan.Zero, fired.Set))
        {
            Assert.True(fired.Wait(TimeSpan.FromSeconds(10)));
            Assert.False(late.TryComplete());
        }
        var timeouts = 0;
        // Completing before 500 ms, then sleeping 700 ms so the deadline has passed, shows that
        // the timeout callback never runs.
        using (var early = new TokenShimWatchdog(TimeSpan.FromMilliseconds(500), () => timeouts++))
        {
            Assert.True(early.TryComplete());
            Thread.Sleep(700);
        }
        Assert.Equal(0, timeouts);
    }

    [Theory]
    [InlineData(SignatureVerificationResult.Valid, null)]
    [InlineData(SignatureVerificationResult.TimedOut, EmbeddedShimTrust.TimedOutMessage)]
    [InlineData(SignatureVerificationResult.Invalid, EmbeddedShimTrust.InvalidMessage)]
    public void EmbeddedShimNeedsAValidSignature(SignatureVerificationResult result, string? refusal)
    {
        // Only Valid passes. TimedOut and Invalid each throw InvalidDataException with their own
        // message, so a slow check is told apart from a bad signature.
        void Verify() => EmbeddedShimTrust.Verify("shim.exe", "Valtalix Inc", TimeSpan.FromSeconds(1), (_, _, _) => result);
        if (refusal is null) Verify();
        else Assert.Equal(refusal, Assert.Throws<InvalidDataException>(Verify).Message);
    }

    /// <summary>
    /// Reports every directory as writable except the one given. With null, no directory is denied.
    /// </summary>
    private sealed class Probe(string? denied) : IPermissionProbe
    {
        public bool CanWrite(string directory) => directory != denied;
    }

    /// <summary>Each directory is reported once, whatever roles it has.</summary>
    [Theory]
    [InlineData("orcad-capture", false, true, false, null, "cannot create the shared Valtalix directory with Administrators")]
    [InlineData("orcad-capture", false, false, false, null, null)]
    [InlineData("orcad-capture", true, true, true, "shared", "cannot write the shared Valtalix directory")]
    [InlineData("orcad-capture", false, true, true, "hook", "cannot write the OrCAD Capture capAutoLoad")]
    [InlineData("altium-designer", false, true, true, "extensions", "cannot write the Altium Extensions folder")]
    public void PreflightNamesWhatCannotBeWritten(string product, bool sharedExists, bool installing, bool canCreate, string? denied, string? blocker)
    {
        var root = Directory.CreateTempSubdirectory("vt-").FullName;
        try
        {
            var programData = Path.Combine(root, "ProgramData");
            var paths = new Dictionary<string, string>
            {
                ["shared"] = Path.Combine(programData, "Valtalix"),
                ["hook"] = Directory.CreateDirectory(Path.Combine(root, "tool", "tools", "capture", "tclscripts", "capAutoLoad")).FullName,
                ["extensions"] = Directory.CreateDirectory(Path.Combine(root, "Extensions")).FullName,
            };
            if (sharedExists) Directory.CreateDirectory(paths["shared"]);
            // The payload folder lies under the shared directory in most rows and under Extensions
            // in the extensions row. It is passed again among the directories to check, so one
            // directory can have several roles.
            var payload = product == "altium-designer" ? Path.Combine(paths["extensions"], "Valtalix") : Path.Combine(paths["shared"], "orcad", "1.0.0");
            // canCreate answers whether the shared directory may be created, and denied names the
            // role whose path the probe refuses. A missing shared directory blocks only while
            // installing. Each denied role gives exactly one blocker naming that directory.
            var result = new InstallPreflight(new Probe(denied is null ? null : paths[denied]), _ => canCreate).Check(
                new ToolInstallation("id", product, Path.Combine(root, "tool"), "1.0", null, null, "high", false, []),
                programData, payload, [payload, .. paths.Values], installing);
            // Only the start of each blocker is compared, so the expected text is a prefix and the
            // message may continue. A row without a blocker expects an empty list.
            Assert.Equal(blocker is null ? [] : new[] { blocker }, result.Blockers.Select(text => text[..blocker!.Length]));
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    [Fact]
    public async Task CancelByteReachesTheChildOnlyBeforeItExits()
    {
        using var quiet = new InstallationCancellation();
        var untouched = new MemoryStream();
        // With no cancel request, forwarding writes nothing and returns once the child has exited.
        await quiet.ForwardAndWaitAsync(untouched, Task.CompletedTask);
        Assert.Equal(0, untouched.Length);
        using var cancelled = new InstallationCancellation();
        // ObserveAsync reads the byte 1 from the incoming stream as a cancel request.
        await cancelled.ObserveAsync(new MemoryStream([1]));
        var exited = new TaskCompletionSource();
        var child = new MemoryStream();
        var forwarding = cancelled.ForwardAndWaitAsync(child, exited.Task);
        // Forwarding stays pending while the child's exit task is incomplete.
        Assert.False(forwarding.IsCompleted);
        exited.SetResult();
        await forwarding;
        // After the exit, the child's stream holds exactly the one cancel byte.
        Assert.Equal([1], child.ToArray());
    }

    [Theory]
    [InlineData("first-run", false, InstallAllMode.FirstRun)]
    [InlineData("update", false, InstallAllMode.FirstRun)]
    [InlineData("Update", true, null)]
    [InlineData(null, true, null)]
    public void AnUpdateWithoutARecordIsAFirstRun(string? text, bool recorded, InstallAllMode? effective)
    {
        // Parse is case-sensitive: "Update" and null give no mode. With no record, Effective turns
        // "update" into FirstRun.
        Assert.Equal(effective, InstallAllModes.Parse(text) is { } mode ? InstallAllModes.Effective(mode, recorded) : null);
    }

    /// <summary>Uninstall keeps a changed file with the receipt, and a folder with unlisted files; emptied subfolders go.</summary>
    [Theory]
    [InlineData("intact", true, true)]
    [InlineData("other-payload", false, false)]
    [InlineData("changed", false, false)]
    [InlineData("unsafe", false, false)]
    [InlineData("missing", false, true)]
    [InlineData("extra", true, true)]
    public void ReceiptRulesOfVerifyAndUninstall(string change, bool matches, bool removed)
    {
        var dir = Directory.CreateTempSubdirectory("vt-").FullName;
        try
        {
            var (file, receiptPath) = (Path.Combine(dir, "lib", "a.tcl"), Path.Combine(dir, ".valtalix-receipt.json"));
            Directory.CreateDirectory(Path.Combine(dir, "lib"));
            // The receipt lists lib/a.tcl with the hex SHA-256 of "x", so the file's content
            // decides whether it still counts as installed.
            PayloadFile[] files = [new("lib/a.tcl", Convert.ToHexString(SHA256.HashData("x"u8)))];
            // The unsafe row adds a second entry that points out of the folder through "../".
            if (change == "unsafe") files = [.. files, files[0] with { Path = "../a.tcl" }];
            // The other-payload row writes a receipt with a different payload id, while the
            // manifest below always says "ours".
            var receipt = new InstallReceipt(change == "other-payload" ? "other" : "ours", "1.0.0", files);
            File.WriteAllText(receiptPath, JsonSerializer.Serialize(receipt));
            // The changed row writes "y", so the hash no longer matches. The missing row writes no
            // file at all.
            if (change != "missing") File.WriteAllText(file, change == "changed" ? "y" : "x");
            // The extra row adds a file that the receipt does not list.
            if (change == "extra") File.WriteAllText(file + ".txt", "mine");
            var manifest = InstalledPayload.FromReceipt("orcad-capture", receipt with { PayloadId = "ours" });
            // Verify ignores unlisted files, so the intact and extra rows match. A changed,
            // missing or out-of-folder entry, or another payload's receipt, does not match.
            Assert.Equal(matches, new Verify().ReceiptMatches(dir, manifest));
            var uninstall = new Uninstall(new WritePolicy([dir]));
            if (change == "other-payload")
            {
                // Uninstall refuses another payload's receipt outright by throwing.
                Assert.Throws<InvalidDataException>(() => uninstall.RemoveReceiptListedFiles(dir, manifest));
                return;
            }
            // The missing row still counts as removed, since there is nothing left to keep. The
            // changed and unsafe rows keep everything, receipt included.
            Assert.Equal(removed, uninstall.RemoveReceiptListedFiles(dir, manifest));
            Assert.Equal(!removed, File.Exists(receiptPath));
            // The folder survives a removal only when it still holds the unlisted file.
            Assert.Equal(!removed || change == "extra", Directory.Exists(dir));
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
    }
}
