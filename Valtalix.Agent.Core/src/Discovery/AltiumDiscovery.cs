namespace Valtalix.Agent.Core.Discovery;

/// <summary>
/// Discovers every configured Altium Designer installation from durable registry data.
/// A running process supplies state; it never supplies the install or ProgramData path.
/// </summary>
public sealed class AltiumDiscovery(
    IRegistry registry,
    IFileVersionReader versions,
    IProcessLister processes,
    IFileSystem files,
    string programData = @"C:\ProgramData") : IToolDiscovery
{
    public const string ExecutableName = "X2.exe";

    private const string DataFolderPrefix = "Altium Designer ";

    public IEnumerable<ToolInstallation> Discover()
    {
        // Keyed by UniqueID, so a build listed in both registry views gives one entry. The 32-bit
        // pass runs second and overwrites the first.
        var result = new Dictionary<string, ToolInstallation>(StringComparer.OrdinalIgnoreCase);
        var discoveredFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var useWow in new[] { false, true })
        {
            const string buildsKey = @"HKLM\SOFTWARE\Altium\Builds";
            foreach (var build in registry.SubKeys(buildsKey, useWow))
            {
                var key = buildsKey + @"\" + build;
                var installPath = registry.GetValue(key, "ProgramsInstallPath", useWow);
                var uniqueId = registry.GetValue(key, "UniqueID", useWow);
                // A build without an install path or a UniqueID can be neither located nor keyed,
                // so it is skipped.
                if (string.IsNullOrWhiteSpace(installPath) || string.IsNullOrWhiteSpace(uniqueId)) continue;

                // The product name comes from "Name", then "Display Name", then the build key's
                // own name.
                var developEdition = IsDevelopEdition(
                    registry.GetValue(key, "Name", useWow) ?? registry.GetValue(key, "Display Name", useWow),
                    build);
                // Both the qualified and the unqualified folder name are tried.
                var dataRoot = new[] { DataFolderPrefix + uniqueId, build }
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(name => WindowsPath.Join(programData, "Altium", name))
                    .FirstOrDefault(files.DirectoryExists)
                    // Neither exists yet: fall back to the qualified name.
                    ?? WindowsPath.Join(programData, "Altium", DataFolderPrefix + uniqueId);
                // Recorded untrimmed. The folder scan below trims before comparing, so this
                // build's own data folder is not reported a second time.
                discoveredFolders.Add(dataRoot);

                var extensionsFolder = WindowsPath.Join(dataRoot, "Extensions");
                var manifest = WindowsPath.Join(extensionsFolder, "ExtensionsRegistry.xml");
                var executable = WindowsPath.Join(installPath, ExecutableName);
                var version = ToolVersion.Normalize(versions.GetVersion(executable)
                    ?? registry.GetValue(key, "Version", useWow)) ?? "0.0.0";
                var notes = new List<string> { "discovered from HKLM\\SOFTWARE\\Altium\\Builds using ProgramsInstallPath and UniqueID" };
                if (!files.DirectoryExists(extensionsFolder)) notes.Add("Start Altium Designer once so its Extensions folder exists");

                // "high" needs the executable, the data root and the Extensions folder all
                // present. Any one missing gives "incomplete".
                result[uniqueId] = new ToolInstallation(
                    uniqueId, "altium-designer", installPath, version, key,
                    files.FileExists(manifest) ? manifest : null,
                    files.FileExists(executable) && files.DirectoryExists(dataRoot) && files.DirectoryExists(extensionsFolder)
                        ? "high" : "incomplete",
                    false, notes, extensionsFolder,
                    files.DirectoryExists(extensionsFolder) ? null
                        : new ExtensionDetection("unsupported", "Start Altium Designer once so its Extensions folder exists"),
                    false, false, developEdition);
            }
        }

        // Every install root is passed, so a process running from another installation counts as
        // accounted for rather than unknown.
        var installRoots = result.Values.Select(installation => installation.InstallPath).ToArray();
        // ToArray copies the pairs first, so entries can be replaced inside the loop.
        foreach (var (id, installation) in result.ToArray())
        {
            var (running, runningUnknown) =
                RunningProcesses.Check(processes.List(), ExecutableName, installation.InstallPath, installRoots);
            result[id] = installation with { Running = running, RunningUnknown = runningUnknown };
        }

        // Keep ProgramData folders that have no matching registry entry. They have no directly
        // readable product version, so they stay incomplete.
        var altiumFolder = WindowsPath.Join(programData, "Altium");
        if (files.DirectoryExists(altiumFolder))
        {
            foreach (var folder in files.EnumerateDirectories(altiumFolder))
            {
                var name = WindowsPath.LeafName(folder);
                if (!name.StartsWith(DataFolderPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (discoveredFolders.Contains(folder.TrimEnd('\\', '/'))) continue;
                // Only folders whose name ends in a braced GUID are kept. That GUID becomes the
                // key.
                if (!TryFolderGuid(name, out var guid)) continue;

                var extensions = WindowsPath.Join(folder, "Extensions");
                var manifest = WindowsPath.Join(extensions, "ExtensionsRegistry.xml");
                // A registry-backed entry with the same GUID wins over the folder.
                if (result.ContainsKey(guid)) continue;
                result[guid] = new ToolInstallation(
                    guid, "altium-designer", "", "0.0.0", null,
                    files.FileExists(manifest) ? manifest : null, "incomplete", false,
                    ["discovered from ProgramData without a matching Altium registry entry"], extensions,
                    files.DirectoryExists(extensions) ? null
                        : new ExtensionDetection("unsupported", "Start Altium Designer once so its Extensions folder exists"),
                    false, false, IsDevelopEdition(null, name));
            }
        }

        return result.Values;
    }

    private static string Join(params string[] parts) => WindowsPath.Join(parts);
    private static string LeafName(string path) => WindowsPath.LeafName(path);
    /// <summary>Discovers the GUID from names such as "Altium Designer VERSION {GUID}".</summary>
    private static bool TryFolderGuid(string folderName, out string guid)
    {
        // The caller has already checked the prefix, so this slice cannot go out of range.
        var withoutPrefix = folderName[DataFolderPrefix.Length..];
        var brace = withoutPrefix.LastIndexOf('{');
        // The candidate is everything from the last brace on. The "B" format accepts only the
        // braced, hyphenated form, so "Altium Designer 22" with no brace fails.
        guid = brace < 0 ? withoutPrefix : withoutPrefix[brace..];
        return brace >= 0 && Guid.TryParseExact(guid, "B", out _);
    }

    /// <summary>
    /// A case-insensitive substring test. With no product name set, the build key name or folder
    /// name is tested instead.
    /// </summary>
    private static bool IsDevelopEdition(string? productName, string fallbackName) =>
        (string.IsNullOrWhiteSpace(productName) ? fallbackName : productName)
        .Contains("Develop", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Shared path helpers for tool discovery classes.</summary>
internal static class WindowsPath
{
    /// <summary>Trims trailing path separators on each non-final component before joining.</summary>
    public static string Join(params string[] parts) =>
        string.Join('\\', parts.Select((part, index) => index == parts.Length - 1 ? part : part.TrimEnd('\\')));

    /// <summary>Returns the last component of a path, ignoring trailing separators.</summary>
    public static string LeafName(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');
        // With no separator LastIndexOfAny gives -1, so the +1 keeps the whole string. For example
        // "C:\ProgramData\Altium\X\" gives "X".
        var separator = trimmed.LastIndexOfAny(['\\', '/']) + 1;
        return trimmed[separator..];
    }

    /// <summary>True only for <paramref name="path"/> strictly inside <paramref name="root"/>.</summary>
    public static bool IsChildOf(string path, string root) =>
        path.StartsWith(root.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Identifies the running users of one installation. A process without a readable image
/// path cannot be used without risk, so it is retained as running-but-unknown.
/// </summary>
internal static class RunningProcesses
{
    public static (bool Running, bool RunningUnknown) Check(
        IEnumerable<ProcessImage> processes,
        string executableName,
        string root,
        IReadOnlyCollection<string> installRoots)
    {
        var named = processes.Where(p => p.Name.Equals(executableName, StringComparison.OrdinalIgnoreCase)).ToArray();
        // An image under this root proves this installation is running and settles the answer. The
        // appended backslash in IsChildOf keeps "C:\Altium2" from counting as inside "C:\Altium".
        if (named.Any(p => p.Path is not null && WindowsPath.IsChildOf(p.Path, root))) return (true, false);
        // Any unresolved path cannot prove that it serves another installation.
        // Keep every configuration protected until the process can be identified safely.
        bool unknown = named.Any(p => p.Path is not { } path || !installRoots.Any(other => WindowsPath.IsChildOf(path, other)));
        // An X2.exe inside another known root leaves this one neither running nor unknown. One
        // with no path marks every installation unknown.
        return (false, unknown);
    }
}
