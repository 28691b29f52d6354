using Valtalix.Agent.Core.Discovery;
using Valtalix.Agent.Core.Manifests;

namespace Valtalix.Agent.Core.Install;

/// <summary>
/// The decisions and the wording of `install-all` and `uninstall --all`, kept apart from the
/// command so the rules can be read and tested without touching a tool. Reasons are written to be
/// read after "Tool (path): action: ", and so start in lower case and carry no full stop.
/// </summary>
public static class InstallAllPolicy
{
    /// <summary>The exit code of a run with a failed target: the agent's "internal" code.</summary>
    private const int FailedExitCode = 11;

    private const string ViewerOnlyReason = "viewer-only installation; the Valtalix extension is not installed into viewers";
    private const string NotInUpdateReason = "the extension is not installed here, and an update changes only tools that already have it";

    public static string ProductName(string product) => product switch
    {
        "altium-designer" => "Altium Designer",
        "orcad-capture" => "OrCAD Capture",
        _ => product,
    };

    /// <summary>
    /// "0.0.0" is what discovery records when no version could be read, so it is left out.
    /// </summary>
    public static string ToolName(ToolInstallation install) =>
        install.Version is null or "0.0.0" ? ProductName(install.Product) : ProductName(install.Product) + " " + install.Version;

    /// <summary>
    /// Without Running the tool was not seen from this installation: either a process whose
    /// location could not be read, or something else holding its files.
    /// </summary>
    public static string RunningReason(ToolInstallation install) => install.Running
        ? ProductName(install.Product) + " is running; close it and run this again"
        : ProductName(install.Product) + " may be running (a process could not be identified, or its files are in use); close it and run this again";

    public static string NeedsAdministratorReason(ToolInstallation install) =>
        "changing " + ProductName(install.Product) + " needs administrator rights, and this run was told not to ask for them";

    public static string NoPayloadReason(ToolInstallation install) => NoPayload(install.Product);

    private static string NoPayload(string product) => "no " + ProductName(product) + " extension was given to install (--payload-dir)";

    /// <summary>
    /// For installations handed to the elevated agent that it did not report back. A child that
    /// finished ("ok", no message) but left a target out, or whose summary could not be read, has
    /// no failure of its own to name.
    /// </summary>
    public static string DeferredFailureReason(string code, string message) => message.Length == 0
        ? "the elevated Valtalix agent did not report it (" + code + ")"
        : "the elevated Valtalix agent did not install it: " + message.TrimEnd('.') + " (" + code + ")";

    /// <summary>
    /// Whether install-all changes this installation. Only a first run gives the extension to a
    /// tool without it; an update refreshes the tools that have it and leaves the others as the
    /// user left them. A newer or different extension is never replaced.
    /// </summary>
    public static InstallAllDecision Decide(InstallAllMode mode, ToolInstallation install, PayloadManifest manifest, bool registers, InstallPlan? plan)
    {
        // Viewer-only is checked first: discovery also marks it unsupported, with a note meant for
        // the detect output.
        if (install.ViewerOnly) return Skip(ViewerOnlyReason);
        if (install.Extension?.State == "unsupported") return Skip(install.Extension.Note ?? "extension installation is unsupported here");
        if (install.Confidence == "incomplete") return Skip("the installation was not completely detected");
        if (plan is null) return Skip("the installation could not be planned");
        // A stub that is deliberately left unregistered is as far as this payload goes.
        if (plan.State == InstallState.Current || plan.State == InstallState.StubOnly && !registers)
            return new(false, InstallAllTarget.Current, "extension " + (plan.InstalledVersion ?? manifest.Version) + " is already installed");
        if (plan.State == InstallState.NewerThanBundled)
            return Skip("a newer extension (" + plan.InstalledVersion + ") is installed; left alone");
        if (plan.State == InstallState.DifferentPayload)
            return Skip("a different Valtalix extension is installed; left alone");
        if (!plan.CanInstall) return Skip("the extension cannot be installed here (" + (plan.Reason ?? plan.State.ToString()) + ")");
        // Without a receipt the tool does not have the extension, even where someone else's entry sits.
        if (mode == InstallAllMode.Update && plan.InstalledVersion is null && plan.State is InstallState.NotInstalled or InstallState.ForeignEntry)
            return Skip(NotInUpdateReason);
        return new(true, InstallAllTarget.Installed, plan.State switch
        {
            InstallState.NotInstalled => "installing extension " + manifest.Version,
            InstallState.Outdated => "updating extension " + plan.InstalledVersion + " to " + manifest.Version,
            _ => "repairing extension " + manifest.Version + " (" + (plan.Reason ?? plan.State.ToString()) + ")",
        });

        static InstallAllDecision Skip(string reason) => new(false, InstallAllTarget.Skipped, reason);
    }

    /// <summary>
    /// The record of one in-process install. <paramref name="state"/> is the planned state before
    /// the install; the record carries the state the install left on disk. A running tool is a
    /// skip, as everywhere in install-all; any other refusal, or an install that does not read
    /// back as installed, is a failure.
    /// </summary>
    public static InstallAllTarget AfterInstall(ToolInstallation install, InstallState? state, string? version, string directory, InstallOutcome outcome)
    {
        InstallAllTarget Target(string action, string reason, InstallState? after) =>
            new(install.Id, install.Product, ToolName(install), install.InstallPath, action, reason, after);
        if (!outcome.Ok)
            return outcome.Code == "tool_running"
                ? Target(InstallAllTarget.Skipped, RunningReason(install), state)
                : Target(InstallAllTarget.Failed, outcome.Message.TrimEnd('.'), state);
        var result = outcome.Result;
        // StubOnly is the finished state of a stub payload that was not registered on purpose.
        if (result.State == InstallState.Current || result.State == InstallState.StubOnly && !result.Registered)
            return Target(InstallAllTarget.Installed,
                (state is null or InstallState.NotInstalled ? "extension " + version + " installed in " : "extension updated to " + version + " in ") + directory,
                result.State);
        return Target(InstallAllTarget.Failed, "after installing, the extension reads as " + result.State + " (" + result.Reason + ")", result.State);
    }

    /// <summary>Panel layouts are seeded only once an Altium Designer build got the extension in this run.</summary>
    public static bool SeedsAltium(IReadOnlyList<InstallAllTarget> results) =>
        results.Any(target => target.Product == "altium-designer" && target.Action == InstallAllTarget.Installed);

    /// <summary>
    /// The run is recorded only when it missed nothing a later update would have to catch up on:
    /// with the record, an update skips every tool without the extension, so a tool this run
    /// could not reach (running, no rights, not yet started, failed) must keep the next update a
    /// first run. Tools left alone by design (viewers, a newer or different extension, a product
    /// whose extension was not given, a tool an update does not touch) do not hold it back.
    /// </summary>
    public static bool RecordsRun(IReadOnlyList<InstallAllTarget> results) =>
        results.All(target => target.Action is InstallAllTarget.Installed or InstallAllTarget.Current
            || target.Action == InstallAllTarget.Skipped
               && (target.State is InstallState.NewerThanBundled or InstallState.DifferentPayload
                   || target.Reason is ViewerOnlyReason or NotInUpdateReason
                   || target.Reason == NoPayload(target.Product)));

    /// <summary>A skipped target never fails the run; a failed one does.</summary>
    public static int ExitCode(IReadOnlyList<InstallAllTarget> results) =>
        results.Any(target => target.Action == InstallAllTarget.Failed) ? FailedExitCode : 0;

    /// <summary>
    /// The log line for one uninstalled target. Files not removed means another OrCAD
    /// installation's receipt still refers to the shared payload, so those files stay for it.
    /// </summary>
    public static string UninstallOutcome(ToolInstallation target, bool filesRemoved, string directory, string? hookDirectory)
    {
        var outcome = ToolName(target) + ": " + (filesRemoved
            ? "extension removed from " + directory
            : "extension removed from this installation; the files in " + directory + " stay for another OrCAD installation that uses them");
        return hookDirectory is null ? outcome : outcome + ", hook removed from " + hookDirectory;
    }
}
