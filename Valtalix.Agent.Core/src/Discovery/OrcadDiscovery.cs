namespace Valtalix.Agent.Core.Discovery;

/// <summary>
/// Discovers OrCAD Capture installations only through dependable Cadence and
/// Microsoft system mechanisms. Start menus and executable caches are intentionally ignored.
/// </summary>
public sealed class OrcadDiscovery(
    IRegistry registry,
    IFileVersionReader versions,
    IProcessLister processes,
    IFileSystem files,
    string cadenceRoot = @"C:\Cadence",
    string? programFiles = null,
    string? programFilesX86 = null,
    bool userRoots = true) : IToolDiscovery
{
    public const string ExecutableName = "Capture.exe";

    /// <summary>
    /// Notes are compared exactly as Add stored them.
    /// </summary>
    public static bool FoundOnlyThroughUserRoot(ToolInstallation install) =>
        install.Notes.Contains(UserRootNote)
        // Another mechanism found the same tool, so it is not known only through the user's
        // own CDSROOT.
        && !install.Notes.Any(note => OtherSourceNotes.Contains(note));

    /// <summary>Provenance of a CDSROOT candidate found in the caller's own profile.</summary>
    public const string UserRootNote = "discovered from user CDSROOT";

    /// <summary>
    /// Why a CDSROOT found only in the caller's own profile is not enough.
    ///
    /// An elevated process reads the administrator's own HKCU rather than that of the user who
    /// launches Capture, so a CDSROOT set at user scope is unreachable from that context.
    /// </summary>
    public const string UserRootOnlyReason =
        "found only through your own CDSROOT setting, which an install with administrator rights"
        + " does not use; set CDSROOT for the computer instead";

    /// <summary>
    /// Must list every note Add records except UserRootNote. A source left out here would make
    /// FoundOnlyThroughUserRoot treat its installations as user-only.
    /// </summary>
    private static readonly string[] OtherSourceNotes =
    [
        "discovered from Cadence registry",
        "discovered from machine CDSROOT",
        "registry key not found; discovered by folder scan",
    ];

    /// <summary>
    /// This is an iterator, so the registry, folders and process list are read only when the result
    /// is enumerated, and again on each enumeration.
    /// </summary>
    public IEnumerable<ToolInstallation> Discover()
    {
        // The same installation can be reported by several mechanisms. Preserving the first
        // discovered provenance, in order, provides a deterministic and auditable result.
        var roots = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var cadenceKey = @"HKLM\SOFTWARE\Cadence Design Systems";
        foreach (var useWow in new[] { false, true })
        {
            foreach (var child in registry.SubKeys(cadenceKey, useWow))
            {
                var key = cadenceKey + @"\" + child;
                // Every value name is tried, and each non-empty one becomes a candidate root.
                foreach (var valueName in new[] { "CDSROOT", "InstallPath", "Root" })
                    Add(registry.GetValue(key, valueName, useWow), "discovered from Cadence registry");
            }
        }

        // The machine-wide CDSROOT environment value is system provenance and is sufficient on its own.
        Add(registry.GetValue(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "CDSROOT", false),
            "discovered from machine CDSROOT");

        // The caller's own CDSROOT is real provenance, but it is recorded under a note of its
        // own so that FoundOnlyThroughUserRoot can tell it from the system-wide sources above.
        if (userRoots)
            Add(registry.GetValue(@"HKCU\Environment", "CDSROOT", false), UserRootNote);

        // The constructor overrides let tests scan other folders. If both resolve to the same
        // folder, the root-keyed dictionary merges the repeated candidates.
        var programFilesRoot = programFiles ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86Root = programFilesX86 ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // A folder scan catches installations without registry provenance; every candidate
        // still needs Capture.exe below it to be reported.
        foreach (var scanRoot in new[] { cadenceRoot, WindowsPath.Join(programFilesRoot, "Cadence"), WindowsPath.Join(programFilesX86Root, "Cadence") })
        {
            if (!files.DirectoryExists(scanRoot)) continue;
            foreach (var directory in files.EnumerateDirectories(scanRoot))
                Add(directory, "registry key not found; discovered by folder scan");
        }

        // Blank roots are dropped. A note already recorded for a root is not added again, and
        // notes keep their first-seen order.
        void Add(string? root, string note)
        {
            if (string.IsNullOrWhiteSpace(root)) return;
            if (!roots.TryGetValue(root, out var notes)) roots[root] = notes = [];
            if (!notes.Contains(note, StringComparer.Ordinal)) notes.Add(note);
        }

        // Only roots that actually contain Capture.exe count as other installations when
        // attributing a running process.
        var installRoots = roots.Keys
            .Where(root => files.FileExists(WindowsPath.Join(root, "tools", "bin", ExecutableName)))
            .ToArray();
        foreach (var (root, notes) in roots)
        {
            var executable = WindowsPath.Join(root, "tools", "bin", ExecutableName);
            if (!files.FileExists(executable)) continue;

            var tclScripts = WindowsPath.Join(root, "tools", "capture", "tclscripts", "capAutoLoad");
            // Viewer installations often contain Capture.exe but never the full Capture tree.
            // Recognize the role explicitly so the agent does not confuse this with ambiguity.
            var viewerOnly = WindowsPath.LeafName(root).Contains("Viewer", StringComparison.OrdinalIgnoreCase)
                             || !files.DirectoryExists(tclScripts);
            if (viewerOnly)
                notes.Add("Viewer-only Cadence installation; the Valtalix hook is not installed into viewers");
            // Falls back to the folder name, for example "SPB_23.1" gives "23.1.0", and then to
            // "0.0.0".
            var version = ToolVersion.Normalize(versions.GetVersion(executable))
                ?? ToolVersion.FromFolderName(WindowsPath.LeafName(root))
                ?? "0.0.0";
            if (versions.GetVersion(executable) is null)
                notes.Add("capture.exe version unavailable; using the installation folder name");

            // A running Capture whose image path cannot be attributed is reported as
            // running-but-unknown.
            var (running, runningUnknown) = RunningProcesses.Check(processes.List(), ExecutableName, root, installRoots);

            // The root serves as both id and install path. Confidence is always "high" here
            // because Capture.exe was found above.
            yield return new ToolInstallation(
                root, "orcad-capture", root, version,
                null, null, "high", running,
                notes, tclScripts,
                viewerOnly ? new ExtensionDetection(
                    "unsupported",
                    "Viewer-only Cadence installation; the Valtalix hook is not installed into viewers") : null,
                viewerOnly, runningUnknown, false);
        }
    }

    private static string Join(params string[] parts) => WindowsPath.Join(parts);
    private static string LeafName(string path) => WindowsPath.LeafName(path);
}
