using Valtalix.Agent.Core.Discovery;
using Valtalix.Agent.Core.Elevation;
using Valtalix.Agent.Core.Install;
using Valtalix.Agent.Core.Json;
using Valtalix.Agent.Core.Manifests;
using Valtalix.Agent.Core.Orcad;
using Valtalix.Agent.Core.PipeHost;
using Valtalix.Agent.Core.Processes;
using Valtalix.Agent.Core.Registry;
using Valtalix.Agent.Core.Security;
using Valtalix.Desktop.Client;
using System.ComponentModel;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Diagnostics;

/// <summary>
/// Command dispatcher for the agent. Exit codes 0, 2-5, 10 and 11 are the values callers act on,
/// and every result is one JSON line on stdout, copied to the result pipe when one is connected.
/// </summary>
internal static class Cli
{
    private const int Ok = 0;
    private const int UacRefused = 2;
    private const int ToolRunning = 3;
    private const int NotFound = 4;
    private const int InvalidArgs = 5;
    private const int Busy = 10;
    private const int Internal = 11;
    // Every OS code-signing check pins the broker publisher.
    private const string BrokerTrustPublisher = "Valtalix Inc";
    private static readonly InstallationCancellation Cancellation = new();
    /// <summary>
    /// Counted from the child's connection, not from the prompt.
    /// </summary>
    internal static readonly TimeSpan ElevatedWorkTimeout = TimeSpan.FromMinutes(12);
    private static Stream? _resultPipe;
    private static bool _elevatedChild;
    private static Dictionary<string, PayloadFolder>? _folders;
    // A seal this agent holds but will not trust, kept by product so the breakdown can name the
    // extension that is left out instead of saying the whole operation failed.
    private static Dictionary<string, string>? _refusedSeals;

    /// <summary>
    /// Kept apart from InvalidDataException so a refused seal reaches the "seal_invalid" catch
    /// instead of "invalid_args".
    /// </summary>
    private class SealRefusedException(string message) : Exception(message);

    /// <summary>
    /// A folder that will not open over a process that holds administrator rights has to stay
    /// visible to the parent as such, rather than being laundered into a successful elevated child
    /// that then finds nothing and exits cleanly.
    /// </summary>
    private sealed class ElevatedSealRefusedException(string message) : SealRefusedException(message);

    /// <summary>
    /// Document is null when the child returned no result. Exit, Code and Message then describe the
    /// failure itself.
    /// </summary>
    private sealed record ElevatedOutcome(JsonDocument? Document, int Exit, string Code, string Message);

    /// <summary>
    /// Native-messaging relay between the browser's stdio and the host attach pipe. Argument
    /// problems are reported on stderr only; nothing is framed to the host.
    /// </summary>
    private static async Task<int> PipeHostCommand(string[] args)
    {
        string? endpoint = null;
        string? socket = null;
        // The loop reads name/value pairs and never looks at a trailing odd argument. An unknown
        // name is reported before the pairing check below.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--endpoint") endpoint = args[i + 1];
            else if (args[i] == "--path") socket = args[i + 1];
            else { Console.Error.WriteLine($"pipe-host: unknown argument {args[i]}"); return InvalidArgs; }
        }
        // Runs after the loop, so an odd count is rejected only once every complete pair was
        // recognised.
        if (args.Length % 2 != 0) { Console.Error.WriteLine("pipe-host: arguments come in pairs"); return InvalidArgs; }

        // The using declarations dispose both standard streams when the relay returns, whichever
        // branch it took.
        using Stream stdin = Console.OpenStandardInput(), stdout = Console.OpenStandardOutput();
        if (OperatingSystem.IsWindows())
        {
            // An elevated pipe-host would let any page in that browser drive Windows. `--path` is
            // not for the browser to shape: only the named ATTACH pipe.
            if (IsElevated())
            {
                Console.Error.WriteLine("pipe-host: refusing to run elevated");
                return InvalidArgs;
            }
            if (endpoint != "hosts" || socket != null)
            {
                Console.Error.WriteLine("pipe-host: --endpoint hosts is required on Windows");
                return InvalidArgs;
            }
            var name = ValtalixEndpoints.HostAttach;
            var host = new PipeHost(first => OperatingSystem.IsWindows()
                ? OwnerOnlyPipe.Create(name, first) : throw new PlatformNotSupportedException(), name, stdin, stdout);
            return await host.RunAsync();
        }
        // Unix: the rooted socket (its directory is the owner-only access control).
        var path = socket ?? (endpoint == "hosts" ? ValtalixEndpoints.HostAttach : null);
        if (path == null || !Path.IsPathRooted(path))
        {
            Console.Error.WriteLine("pipe-host: --endpoint hosts or an absolute --path is required");
            return InvalidArgs;
        }
        var unixHost = new PipeHost(first => UnixOwnerOnlyPipe.Create(path, first), path, stdin, stdout);
        return await unixHost.RunAsync();
    }

    public static async Task<int> RunAsync(string[] args)
    {
        if (args.Length != 0 && args[0] == "verify-signature")
            return VerifySignatureCommand(args[1..]);

        // Extract-only: confirms an already-extracted payload folder is intact WITHOUT detection
        // or an install plan, so the broker's preflight cannot falsely fail a valid install.
        if (args.Length != 0 && args[0] == "verify-payload")
            return VerifyPayloadCommand(args[1..]);

        // Native-messaging stdio<->named-pipe relay. Dispatched BEFORE the install Options/
        // elevation path: it is spawned outside any install, runs under a medium-integrity
        // browser (can never satisfy elevation), and its exit code is the host-error wire.
        if (args.Length != 0 && args[0] == "pipe-host")
            return await PipeHostCommand(args[1..]);

        try
        {
            var options = Parse(args);
            if (options.Command is null) return Error("invalid_args", "A subcommand is required.", InvalidArgs);
            var elevatedProof = ElevatedChildArguments.Reject(options.ElevatedChild, options.Log);
            if (elevatedProof is not null) return Error("invalid_args", elevatedProof, InvalidArgs);
            if (options.Root is not null)
            {
                // The dev root is accepted only when the variable is exactly "1" and the process
                // is not elevated.
                if (IsElevated() || Environment.GetEnvironmentVariable("VALTALIX_DEV_ROOT") != "1")
                    return Error("invalid_args", "--root requires VALTALIX_DEV_ROOT=1 and an unelevated process.", InvalidArgs);
            }
            // An elevated install or uninstall needs the pipe because it is the only way its
            // outcome reaches the parent.
            if (IsElevated() && (options.Command == "install" || options.Command == "uninstall") && string.IsNullOrWhiteSpace(options.ResultPipe))
                return Error("invalid_args", "Elevated mutation must have --result-pipe.", InvalidArgs);
            _elevatedChild = options.ElevatedChild;
            // Errors raised before this point go to stdout only. From here on Write also copies
            // every result to the result pipe.
            if (!string.IsNullOrWhiteSpace(options.ResultPipe))
            {
                _resultPipe = await ConnectResultPipe(options.ResultPipe!);
                Cancellation.ObserveAsync(_resultPipe);
            }
            if (options.Command == "version") return Write(new VersionResult(true, AgentVersion()), AgentJsonContext.Default.VersionResult);
            // Process listing only: this must not reach detection or an install plan.
            if (options.Command == "processes") return Write(
                new ProcessesResult(true, new SystemProcessLister(["X2.EXE", "Capture.exe", "kicad.exe", "eeschema.exe", "pcbnew.exe", "kicad-cli.exe", "gerbview.exe", "pl_editor.exe", "pcb_calculator.exe", "bitmap2component.exe"]).List().ToArray()),
                AgentJsonContext.Default.ProcessesResult);

            // Folders are opened before discovery, so a duplicate product or an elevated seal
            // refusal stops the run before any detection or planning.
            OpenPayloadFolders(options);
            Cancellation.Token.ThrowIfCancellationRequested();
            var discovery = Discover(options.Root);
            if (options.Command == "detect")
            {
                var installs = discovery.ToArray();
                RecoverDiscovery(installs, options);
                return Write(new DetectResult(true, installs), AgentJsonContext.Default.DetectResult);
            }

            if (options.Command == "install-all")
                return await InstallAllAsync(options, discovery);
            // SingleOrDefault throws when two installations match one id. That reaches the generic
            // catch and exits Internal.
            var install = FindInstallation(discovery, options.InstallId);
            // A null install is allowed through only for uninstall, which handles `all` and
            // reports not_found itself, and for an unknown subcommand, which ends as invalid_args.
            if (install is null && options.Command is "status" or "plan" or "install" or "verify") return Error("not_found", "Install id was not found.", NotFound);
            if (options.Command is "status") return Write(new StatusResult(true, install!), AgentJsonContext.Default.StatusResult);
            if (options.Command is "plan")
            {
                var manifest = RequiredFolder(options, install!).Manifest;
                var plan = Plan(manifest, install!, options.Root);
                // `elevate` is true only when installing is possible and this unelevated,
                // real-system process fails the write preflight.
                var elevate = plan.CanInstall && options.Root is null && !IsElevated() && !Preflight(install!, manifest, options.Root, installing: true).CanProceed;
                return Write(new PlanResult(true, install!.Id, plan.State, plan.CanInstall, plan.Reason, elevate), AgentJsonContext.Default.PlanResult);
            }
            if (options.Command is "install")
            {
                var folder = RequiredFolder(options, install!);
                return await InstallAsync(options, install!, folder);
            }
            if (options.Command is "verify") return Verify(options, install!, ManifestFor(options, install!));
            if (options.Command is "uninstall") return await UninstallAsync(options, install, discovery);
            return Error("invalid_args", "Unknown subcommand.", InvalidArgs);
        }
        catch (SealRefusedException refusal)
        {
            return Error("seal_invalid", refusal.Message, InvalidArgs);
        }
        catch (InvalidDataException invalid)
        {
            return Error("invalid_args", invalid.Message, InvalidArgs);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception);
            return Error("internal", exception.Message, Internal);
        }
    }

    /// <summary>
    /// OS-native code-signing check of one file. The path must be absolute, because a relative
    /// name would resolve against the agent's working directory.
    /// </summary>
    private static int VerifySignatureCommand(string[] args)
    {
        // Exactly `--file <absolute path>`. Any other shape is invalid_args.
        if (args.Length != 2 || args[0] != "--file" || !Path.IsPathFullyQualified(args[1]))
            return Error("invalid_args", "verify-signature requires --file and an absolute path.", InvalidArgs);
        if (!OperatingSystem.IsWindows())
            return Error("unsupported", "Authenticode requires Windows.", InvalidArgs);

        try
        {
            // Both Authenticode types are in scope through the using directives, so each call
            // names its namespace to avoid an ambiguous reference.
            var result = Valtalix.Desktop.Client.Authenticode.VerifyCodeSigning(args[1], BrokerTrustPublisher, EmbeddedShimTrust.Timeout);
            if (result == SignatureVerificationResult.Valid) return Ok;
            return Error("signature_invalid",
                result == SignatureVerificationResult.TimedOut
                    ? "Windows could not check the file signature in time. Check the connection and try again."
                    : "The file is not validly signed by Valtalix Inc.", InvalidArgs);
        }
        catch (Exception exception)
        {
            // Any exception from the check is reported as signature_invalid with exit InvalidArgs,
            // never Internal.
            return Error("signature_invalid", exception.Message, InvalidArgs);
        }
    }

    private static int VerifyPayloadCommand(string[] args)
    {
        if (args.Length != 2 || args[0] != "--dir" || !Path.IsPathFullyQualified(args[1]))
            return Error("invalid_args", "verify-payload requires --dir and an absolute path.", InvalidArgs);
        PayloadFolder folder;
        // Only parse and access errors become payload_invalid. Any other exception propagates out
        // of this command.
        try { folder = PayloadFolder.Open(args[1]); }
        // A folder that cannot be parsed is an extraction problem, not a Valtalix defect: say
        // so, instead of letting the handler fall through to the generic Internal catch-all.
        catch (Exception problem) when (problem is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
        {
            return Error("payload_invalid", "The extension download is not a valid Valtalix extension: " + problem.Message, InvalidArgs);
        }
        IReadOnlyList<string> problems;
        try { problems = folder.Problems(); }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return Error("payload_damaged", "The extension download could not be read: " + problem.Message, InvalidArgs);
        }
        if (problems.Count > 0)
            return Error("payload_damaged", "The extension download is damaged or incomplete: " + string.Join("; ", problems.Take(5)) + ".", InvalidArgs);
        // A catalog file marks the folder as prepared. Its presence alone makes the seal mandatory
        // below.
        var prepared = File.Exists(Path.Combine(folder.Directory, "valtalix-payload.cat"));
        if (!UnsignedAllowed())
        {
            if (!OperatingSystem.IsWindows())
                return Error("unsupported", "Authenticode requires Windows.", InvalidArgs);
            try
            {
                // A folder that carries a catalog is always held to its seal, and every Valtalix
                // binary is checked on its own.
                if (PayloadSeal.Required(folder.Manifest, false, false, false) | prepared)
                    PayloadSeal.Require(folder, BrokerTrustPublisher, PayloadSeal.Timeout);

                foreach (var file in folder.ValtalixBinaries())
                {
                    // FileShare.Read denies other writers while the stream is open, so the bytes
                    // that are checked cannot change during the check.
                    using var stream = new FileStream(folder.Resolve(file.Path), FileMode.Open, FileAccess.Read, FileShare.Read);
                    var result = Valtalix.Agent.Core.Security.Authenticode.VerifyCodeSigning(
                        stream, BrokerTrustPublisher, PayloadSeal.Timeout);
                    if (result == SignatureVerificationResult.TimedOut)
                        throw new InvalidDataException("The extension download could not be checked in time: Windows did not finish checking its signature (it may need the network to check the certificate). Check the connection and try again.");
                    if (result != SignatureVerificationResult.Valid)
                        throw new InvalidDataException(
                            $"The extension download is not validly signed by Valtalix. Nothing was installed. ({file.Path} is not signed by {BrokerTrustPublisher}.)");
                }
            }
            catch (InvalidDataException refusal)
            {
                return Error("signature_invalid", refusal.Message, InvalidArgs);
            }
            catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
            {
                return Error("payload_damaged", "The extension download could not be read: " + problem.Message, InvalidArgs);
            }
        }
        var manifest = folder.Manifest;
        return Write(new PayloadCheckResult(true, manifest.Id, manifest.Product, manifest.Version, manifest.Stub, prepared),
            AgentJsonContext.Default.PayloadCheckResult);
    }

    // Unsigned payloads are never allowed in this build.
    private static bool UnsignedAllowed() => false;

    private static void RequireSeal(Options options, PayloadFolder folder)
    {
        if (PayloadSeal.Required(folder.Manifest, IsElevated(), options.Root is not null, UnsignedAllowed()))
            PayloadSeal.Require(folder, BrokerTrustPublisher, PayloadSeal.Timeout);
    }

    /// <summary>
    /// Returns null when no folder was given for the product, and throws when its seal was refused.
    /// </summary>
    private static PayloadFolder? FolderFor(Options options, string product)
    {
        OpenPayloadFolders(options);
        if (_refusedSeals!.TryGetValue(product, out var refusal))
            throw new SealRefusedException(refusal);
        return _folders!.GetValueOrDefault(product);
    }

    /// <summary>
    /// Opens every supplied folder once, before any install work, so a malformed seal names the
    /// product and stops the whole operation rather than surfacing later as an unrelated failure.
    /// </summary>
    private static void OpenPayloadFolders(Options options)
    {
        // This runs once per process. Later calls reuse the result built from the options of the
        // first call.
        if (_folders is not null) return;
        var folders = new Dictionary<string, PayloadFolder>(StringComparer.Ordinal);
        var refusals = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var path in options.PayloadDirs)
        {
            var folder = PayloadFolder.Open(path);
            var product = folder.Manifest.Product;
            // The same product in two folders is fatal even when one of them was refused.
            // Otherwise the refusal could be hidden by the accepted copy.
            if (folders.ContainsKey(product) || refusals.ContainsKey(product))
                throw new InvalidDataException("Two --payload-dir folders hold the " + product + " extension.");
            // A folder is added only after its seal is accepted, so a refused product is never in
            // _folders. FolderFor throws for it instead of returning null.
            try { RequireSeal(options, folder); folders.Add(product, folder); }
            // Only a seal problem is carried into the install as a refusal. Anything else - a bad
            // manifest, a payload file that does not resolve - is not a trust decision, so it stays
            // fatal and is not reported as an untrusted extension.
            catch (InvalidDataException refusal) { refusals.Add(product, refusal.Message); }
        }
        // A refusal made under the administrator account has to stop everything here. Deferring it
        // would hand the decision to an elevated worker that finds the folder already closed and
        // reports nothing wrong - the parent would record a successful install that changed nothing.
        if (refusals.Count > 0 && IsElevated())
            throw new ElevatedSealRefusedException(string.Join(" ", refusals.Values));
        _folders = folders;
        _refusedSeals = refusals;
    }

    private static PayloadFolder RequiredFolder(Options options, ToolInstallation install)
    {
        var folder = FolderFor(options, install.Product)
            ?? throw new InvalidDataException("--payload-dir with the " + InstallAllPolicy.ProductName(install.Product) + " extension is required.");
        var expected = folder.Manifest.Id + "@" + folder.Manifest.Version;
        var payload = options.Payload;
        if (payload is not null && !string.Equals(payload, expected, StringComparison.Ordinal))
            throw new InvalidDataException("--payload does not match the payload folder.");
        return folder;
    }

    private static PayloadManifest ManifestFor(Options options, ToolInstallation install)
    {
        try
        {
            var folder = FolderFor(options, install.Product);
            if (folder is not null) return folder.Manifest;
        }
        catch (SealRefusedException refusal) when (refusal is not ElevatedSealRefusedException)
        {
            // At user level a refused seal only means this extension is left out; verifying, removing
            // and checking the others must still go ahead.
        }
        // The folder this installation already has, not a payload this agent does not hold and
        // therefore cannot validate.
        return InstalledManifest(install, options.Root);
    }

    /// <summary>
    /// The manifest of what is already installed, read from its receipt rather than from a
    /// payload this agent carries.
    /// </summary>
    private static PayloadManifest InstalledManifest(ToolInstallation install, string? root)
    {
        var verify = new Verify();
        if (install.Product == "altium-designer")
        {
            // A corrupt receipt is treated as no receipt, the same as for OrCAD below.
            InstallReceipt? ReadOrNull(string directory)
            {
                try { return verify.ReadReceipt(directory); }
                catch (JsonException) { return null; }
            }
            return InstalledPayload.FromReceipt(install.Product,
                install.ExtensionsRoot is null ? null : ReadOrNull(Path.Combine(install.ExtensionsRoot, "Valtalix")));
        }
        // The machine-wide data folder is fixed. A dev root only moves it under that root.
        var programData = root is null ? @"C:\ProgramData" : Path.Combine(root, "ProgramData");
        var installed = CapAutoLoadStrategy.InstalledPayloadPath(programData, install.Id);
        if (installed is null) return InstalledPayload.FromReceipt(install.Product, null);
        InstallReceipt? receipt;
        try { receipt = verify.ReadReceipt(installed); }
        catch (JsonException) { receipt = null; }
        if (receipt is null)
            return InstalledPayload.FromReceipt(install.Product, null) with { Version = Path.GetFileName(installed.TrimEnd(Path.DirectorySeparatorChar)) };
        return InstalledPayload.FromReceipt(install.Product, receipt);
    }

    private static InstallPlan Plan(PayloadManifest manifest, ToolInstallation install, string? root)
    {
        if (install.Extension?.State == "unsupported")
            return new InstallPlan(InstallState.Unsupported, false, install.Extension.Note ?? "Extension installation is unsupported.", null);
        var programData = root is null ? @"C:\ProgramData" : Path.Combine(root, "ProgramData");
        var valtalixData = Path.Combine(programData, "Valtalix");
        if (install.Product == "orcad-capture" && root is null && Directory.Exists(valtalixData))
            ValtalixProgramData.Ensure(valtalixData);
        var payloadDirectory = PayloadDirectory(install, manifest, root);
        // Before planning is allowed to reason about the folder: an updater that stopped between
        // extracting a backup and finishing it leaves a state that cannot be planned out of.
        PayloadRecovery.Recover(payloadDirectory);
        var verify = new Verify();
        var installedVersion = manifest.Version;
        if (install.Product == "orcad-capture")
        {
            // Compare against the version that was actually copied, not the one this agent carries.
            var actual = CapAutoLoadStrategy.InstalledToPlanAgainst(programData, payloadDirectory, manifest.Version, install.Id);
            // For OrCAD both the directory and the version are replaced by what was actually
            // copied. Registration and the receipt below are then checked against that, not
            // against the bundled payload.
            if (actual is { } found) (payloadDirectory, installedVersion) = found;
        }
        var registration = RegistrationKind(install, installedVersion, manifest, root);
        // The system-extension file is inspected too, so an entry that still points somewhere
        // else does not read as Current just because every file on disk matches.
        var systemExtension = install.Product == "altium-designer"
            ? AltiumSystemExtension.Inspect(Path.Combine(payloadDirectory, "AltiumSystemExtension.xml"), manifest.Registration)
            : null;
        // The receipt is read from the possibly replaced payloadDirectory, while the manifest
        // stays the bundled one. A mismatch there is what lets the planner report a different or
        // newer payload.
        return new InstallPlanner().Plan(
            manifest, install.Version, verify.ReadReceipt(payloadDirectory),
            verify.ReceiptMatches(payloadDirectory, manifest), registration,
            systemExtension, Directory.Exists(payloadDirectory));
    }

    private static ToolInstallation? FindInstallation(IEnumerable<ToolInstallation> discovery, string? identifier) =>
        discovery.SingleOrDefault(i => string.Equals(i.Id, identifier, StringComparison.Ordinal) ||
            string.Equals(InstallIdentity.OpaqueId(i.Id), identifier, StringComparison.Ordinal));

    /// <summary>
    /// Rolls back any half-finished update in every detected installation's payload folder.
    /// A folder that cannot be resolved is reported and left alone.
    /// </summary>
    private static void RecoverDiscovery(IEnumerable<ToolInstallation> installs, Options options)
    {
        foreach (var install in installs)
        {
            // An Altium installation without an extensions root has no payload directory, so it is
            // skipped rather than logged as a failure.
            if (install.Product == "altium-designer" && install.ExtensionsRoot is null) continue;
            try { PayloadRecovery.Recover(PayloadDirectory(install, ManifestFor(options, install), options.Root)); }
            catch (InvalidDataException problem)
            {
                Console.Error.WriteLine("Valtalix payload recovery skipped for " + install.Id + ": " + problem.Message);
            }
        }
    }

    private static IEnumerable<ToolInstallation> Discover(string? root)
    {
        IRegistry registry = root is null ? new WindowsRegistry() : new FixtureRegistry(root);
        var files = new RealFiles();
        // Under a dev root the process list is always empty, so fixture runs never see a tool as
        // running.
        IProcessLister processes = root is null ? new SystemProcessLister(["X2.exe", "Capture.exe"]) : new EmptyProcesses();
        var versions = new FileVersions();
        var programData = root is null ? @"C:\ProgramData" : Path.Combine(root, "ProgramData");
        // Only an unelevated detection inspects the environment: an elevated process does not see
        // the variables of the user who is logged on.
        var orcad = new OrcadDiscovery(
            registry, versions, processes, files, @"C:\Cadence",
            null, null,
            !IsElevated());
        IToolDiscovery[] discoverers = [new AltiumDiscovery(registry, versions, processes, files, programData), orcad];
        // SelectMany is deferred. Every enumeration of the returned sequence queries the registry,
        // files and processes again, so callers that need a stable list call ToArray.
        return discoverers.SelectMany(x => x.Discover());
    }

    private static async Task<int> InstallAsync(Options options, ToolInstallation install, PayloadFolder folder)
    {
        var manifest = folder.Manifest;
        var programData = options.Root is null ? @"C:\ProgramData" : Path.Combine(options.Root, "ProgramData");
        if (install.Extension?.State == "unsupported")
            return Error("unsupported", install.Extension.Note ?? "Extension installation is unsupported.", InvalidArgs);
        if (install.Confidence == "incomplete")
            return Error("incomplete", "Installation discovery is incomplete.", InvalidArgs);
        if (install.Product == "orcad-capture" && options.Root is null && IsElevated())
            ValtalixProgramData.Ensure(Path.Combine(programData, "Valtalix"));
        var plan = Plan(manifest, install, options.Root);
        if (plan.State is InstallState.NewerThanBundled or InstallState.DifferentPayload or InstallState.Unsupported)
            return Error(plan.Reason ?? plan.State.ToString(), "Installation cannot be modified.", InvalidArgs);
        var directory = PayloadDirectory(install, manifest, options.Root);
        var allowed = AllowedRoots(install, programData, directory);
        new WritePolicy(allowed);
        var preflight = InstallPreflight.Default().Check(install, programData, directory, allowed, true);
        if (!preflight.CanProceed)
        {
            // At user level, ask for administrator rights once - unless the installation was only
            // found through the user's own CDSROOT, which an elevated process does not see.
            if (!IsElevated() && options.Root is null)
            {
                if (OrcadDiscovery.FoundOnlyThroughUserRoot(install))
                    return Error("permission_denied", install.InstallPath + " was found only through your own CDSROOT setting, which an install with administrator rights does not use; set CDSROOT for the computer instead.", InvalidArgs);
                var elevatedExit = await ElevateAsync(options, install, folder);
                // The panel layouts belong to this caller's profile, so they are seeded here once
                // the elevated install has succeeded.
                if (AltiumLayoutSeedPolicy.ShouldSeed(install.Product, false, elevatedExit == 0))
                    SeedAltiumLayouts(options);
                return elevatedExit;
            }
            return Error("permission_denied", "Agent cannot write one or more target directories: " + string.Join("; ", preflight.Blockers), InvalidArgs);
        }
        Cancellation.Token.ThrowIfCancellationRequested();
        var outcome = InstallInProcess(options, install, folder, seed: true);
        return outcome.Ok ? Write(outcome.Result!, AgentJsonContext.Default.InstallResult) : Error(outcome.Code, outcome.Message, outcome.Exit);
    }

    private static InstallOutcome InstallInProcess(Options options, ToolInstallation install, PayloadFolder folder, bool seed)
    {
        var manifest = folder.Manifest;
        var programData = options.Root is null ? @"C:\ProgramData" : Path.Combine(options.Root, "ProgramData");
        var directory = PayloadDirectory(install, manifest, options.Root);
        var allowed = AllowedRoots(install, programData, directory);
        var policy = new WritePolicy(allowed);
        if (install.Product == "orcad-capture" && options.Root is null)
            ValtalixProgramData.Ensure(Path.Combine(programData, "Valtalix"));
        var acquired = InstallLock.TryAcquire(LockId(install), out var productLockHandle);
        if (!acquired)
            return new(false, "busy", "Another Valtalix operation is already changing this installation.", Busy, null);
        using (productLockHandle)
        {
            var lockProbe = OperatingSystem.IsWindows()
                ? (IFileLockProbe)new RestartManagerFileLockProbe() : new NoopFileLockProbe();
            // A missing registry file is passed as "", so the probe still gets two entries.
            if (install.Running || lockProbe.HasExternalLock([directory, install.RegistryFile ?? string.Empty]))
                return new(false, "tool_running", "Close the CAD tool before changing its extension.", ToolRunning, null);
            IAtomicReplacer replacer = OperatingSystem.IsWindows()
                ? new WindowsAtomicReplacer() : new PortableAtomicReplacer();
            var registered = StubPolicy.ShouldRegister(manifest, options.Root is not null);
            var stubBlocker = registered ? null : "stub";
            // The existing system-extension file is read before the transaction, so an entry that
            // is ours can be updated in place instead of recreated.
            byte[]? existingSystemExtension = null;
            if (install.Product == "altium-designer")
            {
                var systemExtension = Path.Combine(directory, "AltiumSystemExtension.xml");
                // The bytes are read before the transaction writes the new file. Inspect then
                // decides whether the entry is updated in place or created from scratch.
                if (File.Exists(systemExtension)) existingSystemExtension = File.ReadAllBytes(systemExtension);
                // Altium host assemblies must not sit beside the extension; any found here are removed and reported.
                foreach (var leftover in new[] { "Altium.SDK.dll", "Altium.SDK.Interfaces.dll", "Altium.Controls.Wpf.dll" })
                {
                    if (File.Exists(Path.Combine(directory, leftover)))
                    {
                        policy.Demand(Path.Combine(directory, leftover));
                        File.Delete(Path.Combine(directory, leftover));
                        Console.Error.WriteLine($"Valtalix removed forbidden Altium host assembly '{leftover}' from the extension folder.");
                    }
                }
            }
            var transaction = new InstallTransaction(replacer, policy);
            transaction.Install(manifest, manifest.Files.Select(file => (file, folder.OpenFile(file))), directory, AgentVersion(), () =>
            {
                if (registered && install.Product == "altium-designer")
                {
                    var systemExtension = Path.Combine(directory, "AltiumSystemExtension.xml");
                    // Preserve unrelated future <ExtensionImplementation> entries; a
                    // corrupt existing file still safely fails to forge-from-nothing.
                    var bytes = existingSystemExtension is not null
                        && AltiumSystemExtension.Inspect(existingSystemExtension, manifest.Registration).Identity == RegistryEntryKind.Ours
                            ? AltiumSystemExtension.Update(existingSystemExtension, manifest.Registration, manifest.Version, DateTime.UtcNow)
                            : AltiumSystemExtension.Create(manifest.Registration, manifest.Version, DateTime.UtcNow);
                    File.WriteAllBytes(systemExtension, bytes);
                }
                if (registered && install.Product == "orcad-capture")
                    InstallOrcad(install, programData, manifest, policy);
            }, null, registered, stubBlocker, install.Product == "orcad-capture" ? install.Id : null, IsElevated() && options.Root is null);
            // Cleanup runs after the install: a leftover older version is reported, never turned
            // into a failed install.
            if (registered && install.Product == "orcad-capture")
                CapAutoLoadStrategy.RemoveSupersededVersions(
                    programData, manifest.Version,
                    line => Console.Error.WriteLine("Valtalix: " + line));
            // After the payload and registration exist: seeding references hook paths
            // that must already resolve.
            if (seed && AltiumLayoutSeedPolicy.ShouldSeed(
                    install.Product, options.ElevatedChild, true))
                SeedAltiumLayouts(options);
            // The plan is computed again after the install, so the result reports the state on
            // disk. A run that did not reach Current still returns success, with the planner's
            // reason.
            var finalPlan = Plan(manifest, install, options.Root);
            var current = finalPlan.State == InstallState.Current;
            return new(true, "ok", "", 0,
                new InstallResult(current, install.Id, finalPlan.State, registered,
                    current ? stubBlocker : finalPlan.Reason, null));
        }
    }

    /// <summary>
    /// Seeds the Altium panel layouts for every known Altium profile. Never fatal: a profile
    /// that cannot be seeded keeps its floating panel. Diagnostics go to <paramref name="report"/>.
    /// </summary>
    private static void SeedAltiumLayouts(Options options, Action<string>? report = null)
    {
        report ??= Console.Error.WriteLine;
        try
        {
            var appData = AppDataRoot(options.Root);
            if (appData is null) { report("Valtalix layout seed skipped: no roaming AppData folder for the user."); return; }
            var results = AltiumLayoutSeed.SeedProfiles(appData, Discover(options.Root).ToArray());
            if (results.Count == 0) report("Valtalix layout seed skipped: no Altium profile known.");
            foreach (var result in results) report(AltiumLayoutSeed.Describe(result));
        }
        catch (Exception exception) { report("Valtalix layout seed failed: " + exception.Message); }
    }

    private static string? AppDataRoot(string? root)
    {
        var appData = root is not null ? Path.Combine(root, "AppData")
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // GetFolderPath returns an empty string when the folder is not available, and that is
        // mapped to null.
        return string.IsNullOrWhiteSpace(appData) ? null : appData;
    }

    private static int Verify(Options options, ToolInstallation install, PayloadManifest manifest)
    {
        var plan = Plan(manifest, install, options.Root);
        var registration = install.Product == "altium-designer"
            ? AltiumSystemExtension.Inspect(Path.Combine(PayloadDirectory(install, manifest, options.Root), "AltiumSystemExtension.xml"), manifest.Registration).Identity == RegistryEntryKind.Ours
            : RegistrationKind(install, manifest.Version, manifest, options.Root) == RegistryEntryKind.Ours;
        // StubOnly counts as a successful verify, the same as Current.
        return Write(new InstallResult(plan.State is InstallState.Current or InstallState.StubOnly, install.Id, plan.State, registration, plan.Reason, plan.InstalledVersion), AgentJsonContext.Default.InstallResult);
    }

    private static async Task<int> UninstallAsync(Options options, ToolInstallation? install, IEnumerable<ToolInstallation> discovered)
    {
        if (options.InstallId != "all" && install is null) return Error("not_found", "Install id was not found.", NotFound);
        var warnings = new List<string>();
        IEnumerable<ToolInstallation> targets = options.InstallId == "all" ? discovered : install is null ? [] : [install];
        var allTargets = targets.ToArray();
        var log = OpenLog(options);
        if (log.Recorded)
            log.Line($"uninstall {(options.InstallId == "all" ? "--all" : options.InstallId)}: agent {AgentVersion()}, {(options.ElevatedChild ? "elevated child" : IsElevated() ? "running elevated" : "running as the user")}; {allTargets.Length} installation(s) detected.");
        // `uninstall --all` is an uninstaller: with nothing left to remove (removed
        // from the Apps list, nothing Valtalix ever installed, or already gone) it
        // reports success instead of the `not_found` a single-id uninstall rightly
        // keeps - the Add/Remove entry must still be removable afterwards.
        if (options.InstallId == "all")
            allTargets = [.. allTargets.Where(target => !NothingInstalled(target, options, log))];
        if (options.Root is null && !IsElevated() && allTargets.Any(NeedsPermissionElevation))
        {
            // Any() was true, so the list has at least one entry. With `all` the child receives
            // `--all` and rediscovers every target itself.
            var first = allTargets[0];
            log.Line("At least one installation needs administrator rights to remove the extension; asking once.");
            var elevatedExit = await ElevateAsync(options, first, null, log);
            log.Line(elevatedExit == 0 ? "The elevated agent removed the extension from every installation." : $"The elevated agent could not remove every extension (exit code {elevatedExit}).");
            // The elevated child skips the marker (see below), so the user-level parent removes it
            // after the single elevation.
            if (options.InstallId == "all") RemoveFirstRunMarker(options, log);
            return elevatedExit;
        }
        foreach (var target in allTargets)
        {
            var acquired = InstallLock.TryAcquire(LockId(target), out var targetLockHandle);
            if (!acquired) { warnings.Add(target.Id + ": busy"); log.Line(InstallAllPolicy.ToolName(target) + ": skipped, another Valtalix operation is changing it."); continue; }
            using (targetLockHandle)
            {
                try
                {
                    var manifest = InstalledManifest(target, options.Root);
                    var orcadValtalixData = Path.Combine(options.Root is null ? @"C:\ProgramData" : Path.Combine(options.Root, "ProgramData"), "Valtalix");
                    if (target.Product == "orcad-capture" && options.Root is null && Directory.Exists(orcadValtalixData))
                        ValtalixProgramData.Ensure(orcadValtalixData);
                    var programData = options.Root is null ? @"C:\ProgramData" : Path.Combine(options.Root, "ProgramData");
                    var directory = PayloadDirectory(target, manifest, options.Root);
                    // Rolls back a half-failed updater swap before this uninstall enumerates
                    // and clears a folder whose receipt currently names files that are absent.
                    PayloadRecovery.Recover(directory);
                    var allowed = AllowedRoots(target, programData, directory);
                    var policy = new WritePolicy(allowed);
                    // No elevation logic here: nothing elevates per target, one elevation
                    // above already handles every restricted target in a single prompt.
                    var preflight = InstallPreflight.Default().Check(target, programData, directory, allowed, false);
                    if (!preflight.CanProceed) { warnings.Add(target.Id + ": permission denied (" + string.Join("; ", preflight.Blockers) + ")"); log.Line(InstallAllPolicy.ToolName(target) + ": failed, cannot write " + string.Join("; ", preflight.Blockers) + "."); continue; }
                    var lockProbe = OperatingSystem.IsWindows()
                        ? (IFileLockProbe)new RestartManagerFileLockProbe() : new NoopFileLockProbe();
                    if (target.Running || lockProbe.HasExternalLock([directory, target.RegistryFile ?? string.Empty]))
                    {
                        warnings.Add(target.Id + ": tool running");
                        log.Line(InstallAllPolicy.ToolName(target) + ": skipped, " + InstallAllPolicy.RunningReason(target) + ".");
                        continue;
                    }
                    // Removes exactly what the receipt lists, and only if the folder holds nothing
                    // else; a folder with unknown content is refused whole instead of being half-wiped.
                    if (target.Product == "altium-designer")
                    {
                        if (!new Uninstall(policy).RemoveAltiumFolder(directory, manifest))
                            throw new InvalidDataException("Altium extension folder contains unknown content or has no valid Valtalix receipt.");
                        // Touches the discovered per-user Extensions.Registry only, and only a
                        // confirmed-Valtalix entry; anything else is left alone.
                        if (target.RegistryFile is not null && File.Exists(target.RegistryFile))
                        {
                            var registry = new AltiumExtensionsRegistry();
                            var current = registry.Remove(File.ReadAllBytes(target.RegistryFile));
                            // The registry file is rewritten only when the removed entry was
                            // confirmed as ours. Any other prior state leaves the file untouched.
                            if (current.Prior == RegistryEntryKind.Ours)
                                registry.BackupAndWrite(target.RegistryFile, current.Bytes);
                        }
                    }
                    OrcadHookPlan? planForCleanup = null;
                    if (target.Product == "orcad-capture")
                    {
                        var capture = new CapAutoLoadStrategy(policy);
                        // The hook plan is computed while the receipt's files still exist. The
                        // first pass removes only what belongs to this installation, and the full
                        // pass later reuses the same plan.
                        planForCleanup = capture.Plan(target, programData, manifest.Version);
                        capture.Uninstall(planForCleanup, false);
                    }

                    // Different OrCAD installations can copy the same capAutoLoad payload; only the
                    // last receipt reference may remove shared files.
                    var listedFilesRemoved = target.Product == "altium-designer"
                        || new Uninstall(policy).RemoveReceiptListedFiles(directory, manifest, target.Product == "orcad-capture" ? target.Id : null);
                    if (target.Product == "orcad-capture")
                    {
                        var capture = new CapAutoLoadStrategy(policy);
                        // The shared registration and shim go only when this installation's files
                        // were removed and no other OrCAD receipt still refers to them.
                        var removeRegistration = listedFilesRemoved && !OrcadReceiptReferences.HasOtherInstall(programData, target.Id);
                        if (removeRegistration)
                            capture.Uninstall(planForCleanup!, true);

                        // Remove the installation-level shim only after the last installation
                        // that uses it is gone.
                        if (removeRegistration) { var shim = Path.Combine(programData, "Valtalix", "bin", "valtalix-token.exe"); policy.Demand(shim); if (File.Exists(shim)) File.Delete(shim); }
                    }
                    log.Line(InstallAllPolicy.UninstallOutcome(target, listedFilesRemoved, directory, planForCleanup?.HookDirectory) + ".");
                }
                catch (Exception exception) { warnings.Add(target.Id + ": " + exception.Message); log.Line(InstallAllPolicy.ToolName(target) + ": failed, " + exception.Message); }
            }
        }
        // The elevated child never removes the marker; its parent does that for the user whose
        // profile it belongs to.
        if (options.InstallId == "all" && !options.ElevatedChild) RemoveFirstRunMarker(options, log);
        // Any "tool running" warning makes the exit ToolRunning. Every other warning, busy
        // included, exits Internal. A null id is reported as "all".
        return warnings.Count == 0 ? Write(new InstallResult(true, options.InstallId ?? "all", InstallState.NotInstalled, false, null, null), AgentJsonContext.Default.InstallResult) : Error("uninstall_failed", string.Join("; ", warnings), warnings.Any(value => value.EndsWith("tool running", StringComparison.Ordinal)) ? ToolRunning : Internal);
    }

    /// <summary>
    /// True when nothing Valtalix-owned is present for this target, so a
    /// `uninstall --all` treats it as already absent instead of failing. Empty or
    /// unrecognized content is NOT treated as absent here - it is left to the normal
    /// skip/fail path (declining to assume content isn't Valtalix's) - so this can
    /// only short-circuit a target that genuinely has nothing Valtalix owns there.
    /// </summary>
    private static bool NothingInstalled(ToolInstallation target, Options options, InstallLog log)
    {
        InstallState state;
        // A plan that cannot be computed counts as "something may be here", so the target stays in
        // the list and goes through the normal path.
        try { state = Plan(InstalledManifest(target, options.Root), target, options.Root).State; }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException) { return false; }
        if (state != InstallState.NotInstalled) return false;
        // A leftover autoload script still counts as installed, even when the plan reports
        // NotInstalled.
        if (target.Product == "orcad-capture" && File.Exists(Path.Combine(target.InstallPath, "tools", "capture", "tclscripts", "capAutoLoad", "zz-valtalix-autoload.tcl"))) return false;
        log.Line(InstallAllPolicy.ToolName(target) + ": nothing installed here; left alone.");
        return true;
    }

    /// <summary>
    /// True when a bare `uninstall --all` (unelevated) cannot even write the planned
    /// removal, so it needs to be part of the one up-front elevation instead of being
    /// counted as a skip after partial work has already run.
    /// </summary>
    private static bool NeedsPermissionElevation(ToolInstallation target)
    {
        // Always checked against the real system, since this is only reached when options.Root is
        // null.
        var manifest = InstalledManifest(target, null);
        return !Preflight(target, manifest, null, installing: false).CanProceed;
    }

    /// <summary>
    /// Write-permission preflight for one installation. `installing == false` is for
    /// uninstall (see InstallPreflight.Default).
    /// </summary>
    private static PreflightResult Preflight(ToolInstallation install, PayloadManifest manifest, string? root, bool installing = true)
    {
        var programData = root is null ? @"C:\ProgramData" : Path.Combine(root, "ProgramData");
        var directory = PayloadDirectory(install, manifest, root);
        return InstallPreflight.Default().Check(install, programData, directory, AllowedRoots(install, programData, directory), installing);
    }

    /// <summary>
    /// Every OrCAD installation writes to the same machine-wide Valtalix folder and
    /// cap_auto_load file, so they share one lock; any other installation is locked by its own id.
    /// </summary>
    private static string LockId(ToolInstallation install) =>
        install.Product == "orcad-capture" ? "orcad-shared" : install.Id;

    private static string PayloadDirectory(ToolInstallation install, PayloadManifest manifest, string? root)
    {
        var programData = root is null ? @"C:\ProgramData" : Path.Combine(root, "ProgramData");
        // Altium payloads live beside the host's extensions. Every other product lives in a
        // per-version folder under the machine-wide data folder.
        return install.Product == "altium-designer"
            ? Path.Combine(install.ExtensionsRoot ?? throw new InvalidDataException("Altium ProgramData installation directory was not found."), "Valtalix")
            : SafePaths.Inside(Path.Combine(programData, "Valtalix", "orcad"), manifest.Version);
    }

    /// <summary>
    /// Roots this installation's files are allowed to touch.
    /// </summary>
    private static List<string> AllowedRoots(ToolInstallation install, string programData, string payloadDirectory)
    {
        var roots = new List<string> { payloadDirectory };
        if (install.Product != "altium-designer")
        {
            roots.Add(Path.Combine(programData, "Valtalix"));
            roots.Add(Path.Combine(install.InstallPath, "tools", "capture", "tclscripts", "capAutoLoad"));
        }
        if (install.Product == "altium-designer" && install.ExtensionsRoot is not null) roots.Add(install.ExtensionsRoot);
        if (install.RegistryFile is not null) roots.Add(Path.GetDirectoryName(install.RegistryFile)!);
        // Duplicates are removed ignoring case, as Windows paths compare.
        return [.. roots.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    private static RegistryEntryKind RegistrationKind(ToolInstallation install, string version, PayloadManifest manifest, string? root)
    {
        // For altium-designer the registration is taken as ours here. Verify inspects the
        // system-extension file itself for that product.
        if (install.Product == "altium-designer") return RegistryEntryKind.Ours;
        var programData = root is null ? @"C:\ProgramData" : Path.Combine(root, "ProgramData");
        var policy = new WritePolicy(AllowedRoots(install, programData, PayloadDirectory(install, manifest, root)));
        var capture = new CapAutoLoadStrategy(policy);
        var plan = capture.Plan(install, programData, version);
        return capture.Verify(plan) ? RegistryEntryKind.Ours : RegistryEntryKind.Missing;
    }

    private static void InstallOrcad(ToolInstallation install, string programData, PayloadManifest manifest, WritePolicy policy)
    {
        var shim = Path.Combine(programData, "Valtalix", "bin", "valtalix-token.exe");
        policy.Demand(shim); Directory.CreateDirectory(Path.GetDirectoryName(shim)!);
        // Locate the embedded shim by its file name rather than by a namespace-qualified
        // resource name.
        var resource = typeof(Cli).Assembly.GetManifestResourceNames().SingleOrDefault(
            name => name.EndsWith("valtalix-token.exe", StringComparison.OrdinalIgnoreCase));
        if (resource is null)
            throw new InvalidDataException("shim-missing: this agent build does not embed valtalix-token.exe.");
        // "N" gives 32 hex digits without dashes, and CreateNew fails rather than reuse an
        // existing staging file.
        var temporary = shim + ".staging-" + Guid.NewGuid().ToString("N");
        using (var source = typeof(Cli).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidDataException("shim-missing: embedded valtalix-token.exe is unreadable."))
        using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { source.CopyTo(destination); destination.Flush(true); }
        if (OperatingSystem.IsWindows())
        {
            // The staged copy is verified before it replaces the live shim. A refused copy is
            // deleted and the current shim is left as it was.
            try { EmbeddedShimTrust.Verify(temporary, BrokerTrustPublisher, EmbeddedShimTrust.Timeout); }
            catch (InvalidDataException) { File.Delete(temporary); throw; }
        }
        // The Windows replacer is used only when there is a shim to replace. A first install is a
        // plain move.
        IAtomicReplacer replacer = OperatingSystem.IsWindows() && File.Exists(shim)
            ? new WindowsAtomicReplacer()
            : new PortableAtomicReplacer();
        if (File.Exists(shim)) replacer.Replace(temporary, shim);
        else File.Move(temporary, shim);
        var capture = new CapAutoLoadStrategy(policy);
        var plan = capture.Plan(install, programData, manifest.Version);
        // The pointer file holds the absolute shim path.
        File.WriteAllText(plan.ShimPointerPath, Path.GetFullPath(shim));
        capture.Install(plan);
    }

    /// <summary>
    /// Runs the current subcommand again in an elevated child and relays its result. The
    /// child's result is printed exactly as it wrote it, not re-serialized.
    /// </summary>
    private static async Task<int> ElevateAsync(Options options, ToolInstallation install, PayloadFolder? folder, InstallLog? log = null)
    {
        // The child gets the opaque id, or "all" together with `--all`, never the raw install id.
        var arguments = new List<string> { options.Command ?? throw new InvalidDataException("A subcommand is required."), "--product", install.Product, "--install-id", options.InstallId == "all" ? "all" : InstallIdentity.OpaqueId(install.Id) };
        if (options.InstallId == "all") arguments.Add("--all");
        // An elevated install needs the same payload folder this process was given.
        if (options.Command == "install" && folder is not null) { arguments.Add("--payload"); arguments.Add(folder.Manifest.Id + "@" + folder.Manifest.Version); arguments.Add("--payload-dir"); arguments.Add(folder.Directory); }
        var outcome = await RunElevatedAsync(arguments, log);
        if (outcome.Document is null) return Error(outcome.Code, outcome.Message, outcome.Exit);
        // The child's JSON is relayed verbatim, so fields this build does not model are kept.
        Console.Out.WriteLine(outcome.Document.RootElement.GetRawText());
        return outcome.Exit;
    }

    /// <summary>
    /// `install-all` performs every supported install once, in-process. A record is kept
    /// per tool: already current (`current`), changed (`installed`), left alone on purpose
    /// (`skipped`), or blocked (`failed`). Tools that are running are `skipped`, not
    /// `failed`, so fixing the rest still succeeds. Installations that need administrator
    /// rights are handed to one elevated child together.
    /// </summary>
    private static async Task<int> InstallAllAsync(Options options, IEnumerable<ToolInstallation> discovery)
    {
        var mode = InstallAllModes.Parse(options.Mode) ?? throw new InvalidDataException("--mode first-run|update is required.");
        var log = OpenLog(options);
        var elevated = IsElevated();
        var appData = AppDataRoot(options.Root);
        var firstRunMarker = appData is null ? null : FirstRunMarker.PathFor(appData);

        // `--mode` carries what the broker asked for; an elevated child keeps it as given instead
        // of drawing its own conclusion from the user's record.
        var effective = options.ElevatedChild || firstRunMarker is null
            ? mode : InstallAllModes.Effective(mode, FirstRunMarker.Exists(firstRunMarker));
        if (effective != mode)
            log.Line("No record of an earlier installer run for this user: this update counts as a first install, so every supported tool gets the extension.");
        log.Line($"install-all {InstallAllModes.Name(effective)}{(effective == mode ? "" : $" (requested {InstallAllModes.Name(mode)})")}: agent {AgentVersion()}, {(options.ElevatedChild ? "elevated child" : elevated ? "running elevated" : "running as the user")}.");

        var installs = discovery.ToArray();
        RecoverDiscovery(installs, options);
        string[]? wanted = options.Targets?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Every supported host that could still be missing the extension: the sweep is idempotent.
        var targets = installs
            .Where(i => wanted is null || wanted.Contains(InstallIdentity.OpaqueId(i.Id), StringComparer.Ordinal))
            .OrderBy(i => i.Product == "altium-designer" ? 0 : 1).ThenBy(i => i.Id, StringComparer.Ordinal).ToArray();
        // Example: three requested ids and two found gives "1 requested installation(s) were not
        // found". A repeated id in --targets also counts toward the requested number.
        if (wanted is not null && targets.Length != wanted.Length)
            log.Line($"{wanted.Length - targets.Length} requested installation(s) were not found by detection.");
        log.Line($"{targets.Length} installation(s) detected.");

        var results = new List<InstallAllTarget>();
        void Record(InstallAllTarget target)
        {
            results.Add(target);
            log.Line(target.Describe() + ".");
            // Also forwarded through the result pipe, the only channel an elevated child has
            // to its parent.
            SendProgress(new Progress("target", JsonSerializer.Serialize(target, AgentJsonContext.Default.InstallAllTarget)));
        }
        void Skip(ToolInstallation install, string action, string reason, InstallState? state) =>
            Record(new InstallAllTarget(install.Id, install.Product, InstallAllPolicy.ToolName(install), install.InstallPath, action, reason, state));
        string Count(string action) => $"{results.Count(t => t.Action == action)} {action}";

        var needsElevation = new List<ToolInstallation>();
        foreach (var install in targets)
        {
            Cancellation.Token.ThrowIfCancellationRequested();
            InstallState? state = null;
            try
            {
                var folder = FolderFor(options, install.Product);
                if (folder is null)
                {
                    Skip(install, "skipped", InstallAllPolicy.NoPayloadReason(install), null);
                    continue;
                }
                var manifest = folder.Manifest;

                // `valtalix plan` plus the receipt, reported back so the broker never re-implements planning.
                var plan = install.Extension?.State != "unsupported" && install.Confidence != "incomplete"
                    ? Plan(manifest, install, options.Root) : null;
                state = plan?.State;
                var decision = InstallAllPolicy.Decide(effective, install, manifest,
                    StubPolicy.ShouldRegister(manifest, options.Root is not null), plan);
                if (!decision.Install) { Skip(install, decision.Action, decision.Reason, state); continue; }
                log.Line($"{InstallAllPolicy.ToolName(install)}: {decision.Reason}.");

                if (install.Running)
                {
                    Skip(install, "skipped", InstallAllPolicy.RunningReason(install), state);
                    continue;
                }
                var preflight = Preflight(install, manifest, options.Root);
                if (!preflight.CanProceed)
                {
                    // An unelevated run asks for administrator rights once, for every installation
                    // that needs them, unless it was told not to. An elevated child that still
                    // cannot write did not get those rights, which is a failure, not a skip.
                    if (!elevated && options.Root is null && options.NoElevate)
                        Skip(install, "skipped", InstallAllPolicy.NeedsAdministratorReason(install), state);
                    else if (!elevated && options.Root is null && options.ElevatedChild)
                        Skip(install, "failed", "the elevated Valtalix agent did not get administrator rights (User Account Control may be off, or the agent was started with a restricted account)", state);
                    else if (!elevated && options.Root is null && OrcadDiscovery.FoundOnlyThroughUserRoot(install))
                        Skip(install, "skipped", "found only through your own CDSROOT setting, which an install with administrator rights does not use; set CDSROOT for the computer instead", state);
                    // Deferred to the one elevation below.
                    else if (!elevated && options.Root is null)
                    {
                        log.Line($"{InstallAllPolicy.ToolName(install)}: needs administrator rights ({string.Join("; ", preflight.Blockers)}).");
                        needsElevation.Add(install);
                    }
                    else Skip(install, "failed", "cannot write " + string.Join("; ", preflight.Blockers), state);
                    continue;
                }

                Cancellation.Token.ThrowIfCancellationRequested();
                // seed is false because layouts are seeded once for the whole run, after every
                // target.
                var outcome = InstallInProcess(options, install, folder, seed: false);
                Record(InstallAllPolicy.AfterInstall(install, state, manifest.Version,
                    PayloadDirectory(install, manifest, options.Root), outcome));
            }
            catch (Exception exception) { Skip(install, "failed", exception.Message, state); }
        }
        if (needsElevation.Count > 0)
        {
            log.Line($"{needsElevation.Count} installation(s) need administrator rights; asking once.");
            var arguments = new List<string> { "install-all", "--mode", InstallAllModes.Name(effective), "--targets", string.Join(",", needsElevation.Select(i => InstallIdentity.OpaqueId(i.Id))) };
            // Only the folders of the products actually being elevated. Each folder was already
            // sealed when its manifest was read, so the child re-opens an unchanged seal.
            foreach (var product in needsElevation.Select(i => i.Product).Distinct(StringComparer.Ordinal))
            {
                arguments.Add("--payload-dir");
                // Each deferred installation passed the folder check above, so FolderFor returns a
                // folder here.
                arguments.Add(FolderFor(options, product)!.Directory);
            }
            var outcome = await RunElevatedAsync(arguments, log);
            InstallAllResult? child = null;
            if (outcome.Document is not null)
            {
                // The raw JSON is parsed again into InstallAllResult. A summary that cannot be
                // read leaves `child` null, so every deferred target is recorded as failed below.
                try { child = JsonSerializer.Deserialize(outcome.Document.RootElement.GetRawText(), AgentJsonContext.Default.InstallAllResult); }
                catch (JsonException exception) { log.Line("The elevated agent's summary could not be read: " + exception.Message); }
            }
            foreach (var install in needsElevation)
            {
                // Child records are matched by raw id. Any deferred installation the child did not
                // report counts as failed, with the elevation's code and message.
                var target = child?.Targets?.FirstOrDefault(t => string.Equals(t.Id, install.Id, StringComparison.Ordinal));
                if (target is not null) results.Add(target);
                else Skip(install, "failed", InstallAllPolicy.DeferredFailureReason(outcome.Code, outcome.Message), null);
            }
        }
        Cancellation.Token.ThrowIfCancellationRequested();
        // Layouts are seeded by the process that runs as the user, never by an elevated child.
        if (InstallAllPolicy.SeedsAltium(results) && !options.ElevatedChild)
        {
            // Running as Administrator, RoamingAppData is not the account that logs on, so the
            // layout would be written into a profile the customer's Altium never reads.
            if (elevated) log.Line("Altium panel layout seed skipped: the installer ran elevated, so the user's own profile is not known for certain; Altium shows the panel floating once.");
            else SeedAltiumLayouts(options, log.Line);
        }

        if (!options.ElevatedChild && firstRunMarker is not null)
        {
            // The marker is written only when RecordsRun accepts the results, so the next update
            // retries the tools this run missed.
            if (!InstallAllPolicy.RecordsRun(results)) log.Line("This run is not recorded for this user because an install was skipped or failed; the next update installs the extension where this one could not.");
            else try { FirstRunMarker.Write(firstRunMarker, effective, AgentVersion(), DateTimeOffset.UtcNow); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { log.Line("The installer run could not be recorded for this user: " + exception.Message); }
        }

        var exitCode = InstallAllPolicy.ExitCode(results);
        var summary = string.Join(", ", new[] { "installed", "current", "skipped", "failed" }.Select(Count));
        log.Line($"install-all finished: {summary}; exit code {exitCode}.");
        // The JSON "ok" is false when any target failed. The exit code comes from the policy, not
        // from Write.
        Write(new InstallAllResult(results.All(t => t.Action != "failed"), InstallAllModes.Name(effective), results),
            AgentJsonContext.Default.InstallAllResult);
        return exitCode;
    }

    /// <summary>
    /// Removes the per-user "this installer ran before" record after a whole-computer
    /// uninstall, so a later reinstall counts as a first install again. Harmless
    /// when the record does not exist.
    /// </summary>
    private static void RemoveFirstRunMarker(Options options, InstallLog log)
    {
        var appData = AppDataRoot(options.Root);
        if (appData is null) return;
        try { FirstRunMarker.Delete(FirstRunMarker.PathFor(appData)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { log.Line("The record of the installer run could not be removed: " + exception.Message); }
    }

    /// <summary>
    /// An elevated child forwards its log lines to the parent over the result pipe; any other
    /// run writes to the log given with --log.
    /// </summary>
    private static InstallLog OpenLog(Options options) =>
        options.ElevatedChild
            ? InstallLog.Forwarding(text => SendProgress(new Progress("log", text)))
            : InstallLog.Open(options.Log);

    /// <summary>Writes a progress line to stderr and, when there is one, to the result pipe.</summary>
    private static void Report(string phase, string message)
    {
        Console.Error.WriteLine($"Valtalix agent: {message} ({phase}).");
        SendProgress(new Progress(phase, message));
    }

    /// <summary>
    /// A progress line that cannot be written must not undo work that already succeeded:
    /// the failure is reported on stderr and swallowed. No-op without a result pipe.
    /// </summary>
    private static void SendProgress(Progress progress)
    {
        if (_resultPipe is null) return;
        // Blocks on the async write. Only IO and disposal errors are swallowed; any other
        // exception reaches the caller.
        try { ResultPipe.WriteAsync(_resultPipe, progress, AgentJsonContext.Default.Progress).GetAwaiter().GetResult(); }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        { Console.Error.WriteLine("Valtalix agent: progress could not be reported: " + exception.Message); }
    }

    /// <summary>
    /// Starts the agent again with administrator rights and a result pipe of its own, and waits
    /// for the result the child writes there. A declined prompt, a child that exits without
    /// connecting and a child that reports a failure each map to their exit code.
    /// </summary>
    private static async Task<ElevatedOutcome> RunElevatedAsync(List<string> arguments, InstallLog? log)
    {
        Cancellation.Token.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows()) return new(null, InvalidArgs, "permission_denied", "Elevation is only available on Windows.");
        var refusal = ElevatedChildArguments.RefuseElevation(_elevatedChild);
        // A process that is already an elevated child does not start another elevation.
        if (refusal is not null) return new(null, InvalidArgs, "permission_denied", refusal);
        var guid = Guid.NewGuid().ToString("N");
        // A fresh GUID per call gives every elevation its own pipe name, so two concurrent runs
        // never connect to each other's result pipe.
        var pipeName = "valtalix-agent-" + InstallIdentity.OpaqueId("result-pipe:" + guid);
        // maxNumberOfServerInstances is 1, so only one client, the elevated child, can connect.
        await using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        arguments = ElevatedChildArguments.Complete(arguments, $"\\\\.\\pipe\\{pipeName}");
        // No sink of its own while elevated: its child's output goes to a hidden console the
        // parent does not even know the process of. The parent writes the lines it forwards.
        var childLog = log ?? InstallLog.Open(null);
        Report(ElevationPhase.WaitingForPermission, ElevationPhase.WaitingForPermissionMessage);
        ElevatedProcess process;
        try
        {
            process = await new WindowsElevator(Environment.ProcessPath ?? throw new InvalidOperationException("Agent path is unavailable.")).ElevateAsync(arguments);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223) { return new(null, UacRefused, "uac_refused", "Administrator approval was declined."); }
        Report(ElevationPhase.PermissionGranted, ElevationPhase.PermissionGrantedMessage);
        using (process)
        {
            // The child has two minutes to connect; after that, its work gets ElevatedWorkTimeout.
            using var connectTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            using var workTimeout = new CancellationTokenSource();
            // CancellationToken.None is used so the exit task never cancels on its own. A child
            // that dies without connecting is caught by the WhenAny below.
            var completed = process.WaitForExitAsync(CancellationToken.None);
            Task? cancellation = null;
            try
            {
                var connected = server.WaitForConnectionAsync(connectTimeout.Token);
                var first = await Task.WhenAny(connected, completed);
                ElevatedOutcome outcome;
                if (ReferenceEquals(first, completed))
                {
                    var exitCode = await completed;
                    outcome = new(null, Internal, "elevation_failed", $"Elevated agent exited before connecting (exit {exitCode}).");
                }
                else
                {
                    await connected;
                    cancellation = Cancellation.ForwardAndWaitAsync(server, completed);
                    // The 12-minute work timeout counts from the moment of connection, not from
                    // when the prompt was shown, so time spent at the prompt is not charged
                    // against the work.
                    workTimeout.CancelAfter(ElevatedWorkTimeout);
                    var document = await ResultPipe.ReadResultAsync(server, (stage, text) =>
                    {
                        // Log lines go to the shared log, target records are passed on, and
                        // anything else is only written to stderr.
                        if (stage == "log") childLog.Line("elevated: " + text);
                        else if (stage == "target") SendProgress(new Progress(stage, text));
                        else Console.Error.WriteLine($"Valtalix agent (elevated): {text} ({stage}).");
                    }, workTimeout.Token);
                    if (document is null)
                        outcome = new(null, Internal, "elevation_failed", "Elevated agent did not return a result.");
                    else if (ElevatedChildResult.IsCompleted(document.RootElement))
                        outcome = new(document, Ok, "ok", "");
                    else
                    {
                        var root = document.RootElement;
                        // When there is no "error" property, `error` stays a default JsonElement
                        // whose ValueKind is Undefined. The object check on the next line then
                        // yields null instead of throwing, and the outcome falls back to
                        // "internal" and a generic message.
                        var code = root.TryGetProperty("error", out var error) && error.TryGetProperty("code", out var codeElement) ? codeElement.GetString() : null;
                        var message = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var messageElement) ? messageElement.GetString() : null;
                        // A code outside this list, or no code at all, maps to Internal.
                        var exit = code switch
                        {
                            "tool_running" => ToolRunning,
                            "uac_refused" => UacRefused,
                            "not_found" => NotFound,
                            "invalid_args" => InvalidArgs,
                            "busy" => Busy,
                            _ => Internal,
                        };
                        outcome = new(document, exit, code ?? "internal", message ?? "The elevated agent reported a failure.");
                    }
                }
                return outcome;
            }
            finally
            {
                // Closing the pipe releases a read still waiting on the child; then wait for the
                // forwarding (or the child itself) to finish.
                if (cancellation is null || !completed.IsCompleted) await server.DisposeAsync();
                await (cancellation ?? completed);
            }
        }
    }

    /// <summary>
    /// Connects the agent's own end of the per-call named pipe created by the broker.
    /// Same trust boundary as the command pipe: per-process pipe, ACLed to the
    /// installing user/SYSTEM by the broker.
    /// </summary>
    private static async Task<Stream> ConnectResultPipe(string value)
    {
        if (!value.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid result pipe.");
        // Example: `\\.\pipe\abc` becomes the pipe name "abc". The prefix check ignores case.
        var client = new NamedPipeClientStream(".", value[@"\\.\pipe\".Length..], PipeDirection.InOut, PipeOptions.Asynchronous);
        // 120000 ms is two minutes, the same window the parent gives its elevated child to
        // connect.
        await client.ConnectAsync(120000);
        return client;
    }

    private static bool IsElevated()
    {
        // Off Windows the process is never treated as elevated.
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static int Write<T>(T value, JsonTypeInfo<T> typeInfo)
    {
        Console.Out.WriteLine(JsonSerializer.Serialize(value, typeInfo));
        // Writes synchronously to both outputs and always returns 0. Callers that want another
        // exit code pass it through Error.
        if (_resultPipe is not null) ResultPipe.WriteAsync(_resultPipe, value, typeInfo, CancellationToken.None).GetAwaiter().GetResult();
        return Ok;
    }

    private static int Error(string code, string message, int exit)
    {
        Write(new ErrorResult(false, new ErrorDetail(code, message)), AgentJsonContext.Default.ErrorResult);
        return exit;
    }

    /// <summary>
    /// The agent's informational version, without any build metadata after '+'.
    /// </summary>
    private static string AgentVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(Cli).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? assembly.GetName().Version?.ToString() ?? string.Empty;
        // Example: "1.4.0+3f2a" becomes "1.4.0". A version without '+' comes back unchanged, and a
        // missing version gives "".
        return version.Split('+', 2)[0];
    }

    private sealed class Options
    {
        public string? Command, Root, Product, InstallId, Payload, ResultPipe, Mode, Log, Targets;
        // Every payload folder handed in. A tool must only ever be matched against its own folder,
        // so these are opened and kept in separate hands rather than guessed at from file content.
        public List<string> PayloadDirs { get; } = new();
        public bool ElevatedChild, NoElevate;
    }

    private static Options Parse(string[] args)
    {
        var options = new Options();
        var index = 0;
        // Only a first argument that does not start with '-' is taken as the command. Otherwise
        // Command stays null and RunAsync rejects the call.
        if (index < args.Length && !args[index].StartsWith('-')) options.Command = args[index++];
        while (index < args.Length)
        {
            var name = args[index++];
            if (name == "--json" || name == "--quiet") continue;
            if (name == "--all") {
                // The same as `--install-id all`.
                options.InstallId = "all";
                continue;
            }
            if (name == "--elevated-child") { options.ElevatedChild = true; continue; }
            // Reports installations that need administrator rights instead of asking for them.
            if (name == "--no-elevate") { options.NoElevate = true; continue; }
            // Any other flag needs a value. A flag at the very end is an error, not an empty
            // value.
            if (index == args.Length) throw new InvalidDataException("Missing value for " + name + ".");
            var value = args[index++];
            switch (name)
            {
                case "--root": options.Root = value; break;
                case "--product": options.Product = value; break;
                case "--install-id": options.InstallId = value; break;
                case "--payload": options.Payload = value; break;
                // Repeatable. Each occurrence adds one folder.
                case "--payload-dir": options.PayloadDirs.Add(value); break;
                case "--result-pipe": options.ResultPipe = value; break;
                case "--mode": options.Mode = value; break;
                case "--log": options.Log = value; break;
                case "--targets": options.Targets = value; break;
                default: throw new InvalidDataException("Unknown argument " + name + ".");
            }
        }
        return options;
    }

    private sealed class EmptyProcesses : IProcessLister { public IEnumerable<ProcessImage> List() => []; }
    /// <summary>
    /// A file without version resources gives a null FileVersion.
    /// </summary>
    private sealed class FileVersions : IFileVersionReader { public string? GetVersion(string path) => File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileVersion : null; }
    private sealed class RealFiles : IFileSystem
    {
        public bool FileExists(string path) => File.Exists(path);
        public bool DirectoryExists(string path) => Directory.Exists(path);
        public IEnumerable<string> EnumerateDirectories(string path) => Directory.Exists(path) ? Directory.EnumerateDirectories(path) : [];
    }
    private sealed class FixtureRegistry : IRegistry
    {
        private readonly JsonDocument? _document;
        /// <summary>
        /// Without registry.json under the root, every lookup returns no keys and no values.
        /// </summary>
        public FixtureRegistry(string? root) => _document = root is not null && File.Exists(Path.Combine(root, "registry.json"))
            ? JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "registry.json"))) : null;
        public IEnumerable<string> SubKeys(string path, bool view32 = false) { var node = Find(path); return node.ValueKind == JsonValueKind.Object ? node.EnumerateObject().Select(p => p.Name) : []; }
        public string? GetValue(string path, string name, bool view32 = false)
        {
            var node = Find(path);
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(name, out var value)) return null;
            // A non-string value comes back as its JSON text; a number 5 reads as "5".
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        }
        private JsonElement Find(string path)
        {
            if (_document is null) return default;
            var node = _document.RootElement;
            // HKLM\ and HKCU\ are both 5 characters and share one fixture tree. Example:
            // `HKLM\SOFTWARE\X` walks "SOFTWARE" then "X". The view32 flag is ignored.
            foreach (var segment in path.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase) || path.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase)
                ? path[5..].Split('\\', StringSplitOptions.RemoveEmptyEntries) : path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(segment, out node)) return default;
            return node;
        }
    }
}
