using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valtalix.Agent.Core.Discovery;
using Valtalix.Agent.Core.Install;
using Valtalix.Agent.Core.Manifests;

namespace Valtalix.Agent.Core.Orcad;

/// <summary>
/// Hooks OrCAD Capture through its capAutoLoad folder: Capture sources every Tcl script there at
/// start, so one script of ours loads the shared payload from ProgramData\Valtalix\orcad\&lt;version&gt;.
/// No file of Capture's own is edited, so removing our script and its marker undoes the hook whole.
/// </summary>
public sealed class CapAutoLoadStrategy(WritePolicy policy) : IOrcadHookStrategy
{
    /// <summary>Capture sources the folder in name order; "zz-" puts ours after the tool's own scripts.</summary>
    public const string ScriptName = "zz-valtalix-autoload.tcl";
    public const string MarkerName = "agent-marker.json";
    /// <summary>The payload's Tcl entry point, sourced from the version folder.</summary>
    public const string EntryScript = "valtalix.tcl";
    private const string ReceiptName = ".valtalix-receipt.json";

    /// <summary>The same id the payload manifest's registration names.</summary>
    public string Id => "cap-autoload";

    /// <summary>A viewer has Capture.exe but no capAutoLoad tree to hook.</summary>
    public bool Applicable(ToolInstallation install) => install.Product == "orcad-capture" && !install.ViewerOnly;

    public OrcadHookPlan Plan(ToolInstallation install, string programData, string payloadVersion)
    {
        var orcad = Path.Combine(programData, "Valtalix", "orcad");
        var payload = Path.GetFullPath(SafePaths.Inside(orcad, payloadVersion));
        var pointer = Path.GetFullPath(Path.Combine(orcad, "valtalix-token.path"));
        // Joined as Cli's write roots and NothingInstalled join it, so the policy admits it.
        var hook = Path.Combine(install.InstallPath, "tools", "capture", "tclscripts", "capAutoLoad");
        // Tcl braces keep backslashes literal, so Windows paths go in as they are.
        var script =
            "# Written by the Valtalix agent (" + Id + "); `valtalix uninstall` removes it with " + MarkerName + ".\n"
            + "# Capture sources this at start; it loads the Valtalix payload " + payloadVersion + ".\n"
            + "namespace eval ::valtalix {\n"
            + "    variable payload {" + payload + "}\n"
            + "    variable shimPointer {" + pointer + "}\n"
            + "}\n"
            + "if {[file exists [file join $::valtalix::payload " + EntryScript + "]]} {\n"
            + "    source [file join $::valtalix::payload " + EntryScript + "]\n"
            + "}\n";
        return new OrcadHookPlan(payloadVersion, hook, Path.Combine(hook, ScriptName), Path.Combine(hook, MarkerName), pointer, script);
    }

    /// <summary>
    /// The script first, the marker last, each through a staging file: a stop in between leaves a
    /// script without a marker, which Verify reports and the next install completes. Unchanged
    /// files are not rewritten, so a second install leaves exactly one script and one marker.
    /// </summary>
    public void Install(OrcadHookPlan plan)
    {
        policy.Demand(plan.ScriptPath);
        policy.Demand(plan.MarkerPath);
        Directory.CreateDirectory(plan.HookDirectory);
        var script = Encoding.UTF8.GetBytes(plan.ScriptContent);
        var marker = new Marker(Id, plan.PayloadVersion, [new PayloadFile(ScriptName, Hash(script), script.Length)]);
        WriteIfChanged(plan.ScriptPath, script);
        WriteIfChanged(plan.MarkerPath, JsonSerializer.SerializeToUtf8Bytes(marker));
    }

    /// <summary>
    /// Removes only files the marker names whose bytes are still the ones it recorded. An edited
    /// script is somebody's work: it stays, and so does the marker, so a later run can retry.
    /// </summary>
    public void Uninstall(OrcadHookPlan plan, bool removeSharedState = true)
    {
        if (ReadMarker(plan.MarkerPath) is { } marker && marker.Strategy == Id)
        {
            var kept = false;
            foreach (var file in marker.Files ?? [])
            {
                // The marker lies in the tool's folder; a name that leaves it is not followed.
                if (!SafePaths.IsSafeRelativePath(file.Path)) { kept = true; continue; }
                var path = Path.Combine(plan.HookDirectory, file.Path);
                policy.Demand(path);
                if (!File.Exists(path)) continue;
                if (!string.Equals(Hash(File.ReadAllBytes(path)), file.Sha256, StringComparison.OrdinalIgnoreCase)) { kept = true; continue; }
                File.Delete(path);
            }
            if (!kept) { policy.Demand(plan.MarkerPath); File.Delete(plan.MarkerPath); }
        }
        if (!removeSharedState) return;
        policy.Demand(plan.ShimPointerPath);
        if (File.Exists(plan.ShimPointerPath)) File.Delete(plan.ShimPointerPath);
    }

    /// <summary>
    /// Ours and current only when the marker is this strategy's, it recorded the script's present
    /// bytes, and those are what this plan writes (so a hook loading another version is not current).
    /// </summary>
    public bool Verify(OrcadHookPlan plan)
    {
        if (ReadMarker(plan.MarkerPath) is not { } marker || marker.Strategy != Id || !File.Exists(plan.ScriptPath)) return false;
        var actual = Hash(File.ReadAllBytes(plan.ScriptPath));
        return actual == Hash(Encoding.UTF8.GetBytes(plan.ScriptContent))
            && (marker.Files ?? []).Any(file => file.Path == ScriptName && string.Equals(file.Sha256, actual, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The payload folder to plan against when the bundled one is not what is installed: the
    /// folder <see cref="InstalledPayloadPath"/> gives for <paramref name="installId"/>, with its
    /// version. Null when that is the bundled folder itself, or when nothing is installed.
    /// </summary>
    public static (string Directory, string Version)? InstalledToPlanAgainst(string programData, string payloadDirectory, string bundledVersion, string? installId = null)
    {
        var installed = InstalledPayloadPath(programData, installId);
        if (installed is null || string.Equals(Path.GetFullPath(installed), Path.GetFullPath(payloadDirectory), StringComparison.Ordinal))
            return null;
        return (installed, Path.GetFileName(installed));
    }

    /// <summary>
    /// The installed payload: the highest version folder under ProgramData\Valtalix\orcad whose
    /// receipt names <paramref name="installId"/>, since an installation not yet moved to a newer
    /// version still loads its own; else the highest holding a receipt (a staging or emptied folder
    /// has none). Null when there is none.
    /// </summary>
    public static string? InstalledPayloadPath(string programData, string? installId = null)
    {
        var receipted = VersionFolders(programData)
            .Where(directory => File.Exists(Path.Combine(directory, ReceiptName)))
            .OrderByDescending(directory => Path.GetFileName(directory), Comparer<string>.Create(PayloadVersions.Compare))
            .ToArray();
        return receipted.FirstOrDefault(directory => installId is not null && InstallIds(directory).Contains(installId)) ?? receipted.FirstOrDefault();
    }

    /// <summary>
    /// Moves the installations that <paramref name="currentVersion"/>'s receipt names off every
    /// older payload folder, as an uninstall drops one id. A folder no installation is left in
    /// loses its files through its receipt, as an uninstall would: only listed files with their
    /// recorded hash go, and a folder with anything else in it stays. One that still names an
    /// installation keeps its files, since that installation's hook still loads them. Runs after
    /// the install, so problems are reported, never thrown.
    /// </summary>
    public static void RemoveSupersededVersions(string programData, string currentVersion, Action<string> report)
    {
        var orcad = Path.Combine(programData, "Valtalix", "orcad");
        var uninstall = new Uninstall(new WritePolicy([orcad]));
        var moved = InstallIds(SafePaths.Inside(orcad, currentVersion));
        foreach (var directory in VersionFolders(programData))
        {
            var version = Path.GetFileName(directory);
            if (PayloadVersions.Compare(version, currentVersion) >= 0) continue;
            try
            {
                if (new Verify().ReadReceipt(directory) is not { } receipt) continue;
                var remaining = (receipt.InstallIds ?? []).Where(id => !moved.Contains(id)).ToArray();
                if (remaining.Length > 0)
                {
                    if (remaining.Length < (receipt.InstallIds ?? []).Length)
                        Valtalix.Agent.Core.Install.Uninstall.WriteReceipt(Path.Combine(directory, ReceiptName), receipt with { InstallIds = remaining });
                    report("kept superseded OrCAD payload " + version + ": " + remaining.Length + " other installation(s) still load it.");
                    continue;
                }
                var removed = uninstall.RemoveReceiptListedFiles(directory, InstalledPayload.FromReceipt("orcad-capture", receipt), null);
                report(removed ? "removed superseded OrCAD payload " + version + "." : "kept superseded OrCAD payload " + version + ": it holds files Valtalix did not install or that changed.");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
            {
                report("could not remove superseded OrCAD payload " + version + ": " + exception.Message);
            }
        }
    }

    /// <summary>
    /// The payload version folders under ProgramData\Valtalix\orcad, walked the same way by every
    /// caller: a transaction's backup copy is not an installed version.
    /// </summary>
    internal static IEnumerable<string> VersionFolders(string programData)
    {
        var orcad = Path.Combine(programData, "Valtalix", "orcad");
        if (!Directory.Exists(orcad)) return [];
        return Directory.EnumerateDirectories(orcad).Where(directory => !directory.EndsWith(".valtalix-backup", StringComparison.Ordinal));
    }

    /// <summary>
    /// The installations a version folder's receipt names; none when it has no receipt, and a
    /// receipt that cannot be read names nobody either.
    /// </summary>
    internal static string[] InstallIds(string directory)
    {
        try { return new Verify().ReadReceipt(directory)?.InstallIds ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>A marker that cannot be read is not ours.</summary>
    private static Marker? ReadMarker(string path)
    {
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<Marker>(File.ReadAllBytes(path)); }
        catch (JsonException) { return null; }
    }

    private static void WriteIfChanged(string path, byte[] bytes)
    {
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) return;
        var staging = path + ".staging-" + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(staging, bytes);
        File.Move(staging, path, overwrite: true);
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>agent-marker.json, with the default JSON options like the receipt.</summary>
    private sealed record Marker(string Strategy, string PayloadVersion, PayloadFile[]? Files);
}
