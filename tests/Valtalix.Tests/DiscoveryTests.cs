/*
 * Tests the discovery side against an in-memory machine: a fake registry, file system, process
 * table and file-version source feed AltiumDiscovery and OrcadDiscovery, and each test checks the
 * installations they report, field by field. A few tests use the real system instead: the process
 * lister reads live processes, and AltiumExtensionsRegistry backs up and writes files in a
 * temporary folder. The remaining tests work on raw registry and extension bytes in memory,
 * checking that only our entry is removed and which content an update keeps.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Valtalix.Agent.Core.Discovery;
using Valtalix.Agent.Core.Manifests;
using Valtalix.Agent.Core.Registry;

namespace Valtalix.Tests;

public sealed class DiscoveryTests
{
    /// <summary>What discovery reads, in memory.</summary>
    private sealed class Machine : IRegistry, IFileSystem, IProcessLister, IFileVersionReader
    {
        /// <summary>
        /// Every lookup ignores case, so a process named "x2.EXE" or a Guid in upper case still
        /// matches the lower- or mixed-case entries the tests register.
        /// </summary>
        private static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// Maps a full key path to its named values. Parent keys need no entry of their own,
        /// because SubKeys derives children from the prefixes of the stored paths.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Keys { get; } = new(Ci);
        public HashSet<string> Files { get; } = new(Ci);
        public HashSet<string> Dirs { get; } = new(Ci);
        public Dictionary<string, string> Versions { get; } = new(Ci);
        public List<ProcessImage> Processes { get; } = [];
        // The 32-bit view is empty, so each key is seen once.
        public IEnumerable<string> SubKeys(string path, bool view32 = false) => view32 ? [] : Children(Keys.Keys, path);
        public string? GetValue(string path, string name, bool view32 = false) => Keys.GetValueOrDefault(path)?.GetValueOrDefault(name);
        public bool FileExists(string path) => Files.Contains(path);
        public bool DirectoryExists(string path) => Dirs.Contains(path);
        public IEnumerable<string> EnumerateDirectories(string path) => Children(Dirs, path).Select(name => path + "\\" + name);
        public IEnumerable<ProcessImage> List() => Processes;
        public string? GetVersion(string path) => Versions.GetValueOrDefault(path);
        /// <summary>
        /// Yields only direct children: for parent C:\ProgramData\Altium, the path
        /// C:\ProgramData\Altium\Develop 25 gives "Develop 25", while C:\ProgramData\Altium\Develop
        /// 25\Extensions is dropped because its remainder still holds a backslash.
        /// </summary>
        private static IEnumerable<string> Children(IEnumerable<string> paths, string parent) => paths
            .Where(p => p.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase))
            .Select(p => p[(parent.Length + 1)..]).Where(rest => !rest.Contains('\\'));
    }

    /// <summary>
    /// The trailing backslash lets folder names be appended directly. The directory set stores the
    /// root without it, because Children tests the parent plus one backslash.
    /// </summary>
    private const string Data = @"C:\ProgramData\Altium\";
    private const string A = "{00000000-0000-0000-0000-00000000000A}", D = "{00000000-0000-0000-0000-00000000000D}";

    /// <summary>AD24 complete, Develop 25 in an unqualified data folder without X2.exe, AD23 with nothing
    /// on disk, a build without UniqueID, and data folders without a build.</summary>
    private static Machine Altium()
    {
        var m = new Machine();
        const string builds = @"HKLM\SOFTWARE\Altium\Builds\";
        m.Keys[builds + "AD24"] = new() { ["ProgramsInstallPath"] = @"C:\AD24", ["UniqueID"] = A, ["Version"] = "24.1.2", ["Name"] = "Altium Designer" };
        m.Keys[builds + "Develop 25"] = new() { ["ProgramsInstallPath"] = @"C:\AD25", ["UniqueID"] = "{B}", ["Version"] = "25.0", ["Display Name"] = "Altium Develop" };
        m.Keys[builds + "AD23"] = new() { ["ProgramsInstallPath"] = @"C:\AD23", ["UniqueID"] = "{C}" };
        // This build has no UniqueID, and no result carries C:\AD22, so a build without an id is
        // not reported.
        m.Keys[builds + "NoId"] = new() { ["ProgramsInstallPath"] = @"C:\AD22" };
        m.Files.UnionWith([@"C:\AD24\X2.exe", Data + $@"Altium Designer {A}\Extensions\ExtensionsRegistry.xml"]);
        m.Versions[@"C:\AD24\X2.exe"] = "24.3.1.35";
        // "Altium Designer 22 {D}" has no build key, yet it is reported from its folder name
        // alone. "Altium Designer 21" carries no id and yields nothing.
        m.Dirs.UnionWith([Data.TrimEnd('\\'), Data + "Altium Designer " + A, Data + $@"Altium Designer {A}\Extensions",
            Data + "Develop 25", Data + @"Develop 25\Extensions", Data + "Altium Designer 22 " + D, Data + "Altium Designer 21"]);
        return m;
    }

    /// <summary>
    /// Ordinal order puts the ids starting "{0" before "{B}" and "{C}", because '0' sorts below the
    /// letters. This makes the expected rows fixed.
    /// </summary>
    private static ToolInstallation[] DiscoverAltium(Machine m) =>
        [.. new AltiumDiscovery(m, m, m, m, @"C:\ProgramData").Discover().OrderBy(i => i.Id, StringComparer.Ordinal)];

    [Fact]
    public void AltiumBuildsAndDataFoldersFollowTheDiscoveryRules()
    {
        // Row A is complete and has X2.exe, so it is high with a registry file. Row D comes only
        // from a data folder: no install path, version 0.0.0, and a predicted Extensions path that
        // does not exist, hence unsupported. Row B pads "25.0" to 25.0.0, is incomplete without
        // X2.exe, matches the unqualified "Develop 25" folder and is the only Develop build. Row C
        // has neither a version nor folders.
        Assert.Equal(
        [
            $@"{A}|C:\AD24|24.3.1|high|True|Altium Designer {A}\Extensions||False",
            $@"{D}||0.0.0|incomplete|False|Altium Designer 22 {D}\Extensions|unsupported|False",
            @"{B}|C:\AD25|25.0.0|incomplete|False|Develop 25\Extensions||True",
            @"{C}|C:\AD23|0.0.0|incomplete|False|Altium Designer {C}\Extensions|unsupported|False",
        ], DiscoverAltium(Altium()).Select(i =>
            $"{i.Id}|{i.InstallPath}|{i.Version}|{i.Confidence}|{i.RegistryFile is not null}|{i.ExtensionsRoot?.Replace(Data, "")}|{i.Extension?.State}|{i.Develop}"));
    }

    [Theory]
    [InlineData(@"C:\AD24\X2.exe", "True False|False False|False False|False False")]
    [InlineData(@"C:\AD240\X2.exe", "False True|False False|False True|False True")]
    [InlineData(null, "False True|False False|False True|False True")]
    public void ARunningX2CountsForTheBuildItRunsFromAndAnUnattributedOneForEvery(string? image, string expected)
    {
        var m = Altium();
        // The name differs in case from X2.exe, and the image path varies per row, with null
        // standing for a path that could not be read.
        m.Processes.Add(new ProcessImage("x2.EXE", image!));
        // Rows follow the order A, D, B, C. C:\AD240 is not inside C:\AD24, so that image counts
        // as unattributed. It marks every build with an install path as possibly running, but not
        // D, which has none.
        Assert.Equal(expected, string.Join("|", DiscoverAltium(m).Select(i => $"{i.Running} {i.RunningUnknown}")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OrcadRootsComeFromCdsrootsAndTheFolderScan(bool userRoots)
    {
        var m = new Machine();
        // The "Old" key below has only InstallPath, pointing to a folder with nothing on disk, and
        // no result comes from it.
        m.Keys[@"HKLM\SOFTWARE\Cadence Design Systems\SPB_23.1"] = new() { ["CDSROOT"] = @"C:\Cadence\SPB_23.1" };
        m.Keys[@"HKLM\SOFTWARE\Cadence Design Systems\Old"] = new() { ["InstallPath"] = @"D:\Gone" };
        m.Keys[@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Environment"] = new() { ["CDSROOT"] = @"D:\OrCAD\SPB_22.1" };
        // This per-user root is read only when userRoots is true, and it is the one result flagged
        // as found only through a user root.
        m.Keys[@"HKCU\Environment"] = new() { ["CDSROOT"] = @"E:\Mine" };
        foreach (var root in new[] { @"C:\Cadence\SPB_23.1", @"C:\Cadence\SPB_17.4", @"D:\OrCAD\SPB_22.1", @"E:\Mine" })
        {
            m.Files.Add(root + @"\tools\bin\Capture.exe");
            // Capture.exe without the Capture tree is a viewer, whatever the folder is called.
            if (!root.EndsWith("17.4")) m.Dirs.Add(root + @"\tools\capture\tclscripts\capAutoLoad");
        }
        // Scanning C:\Cadence finds SPB_23.1 a second time, along with SPB_17.4. D:\OrCAD is never
        // listed as a directory, so that root is found only through the machine-wide CDSROOT.
        m.Dirs.UnionWith([@"C:\Cadence", @"C:\Cadence\SPB_23.1", @"C:\Cadence\SPB_17.4"]);
        // Only the 22.1 root has a file version, cut to 22.1.5. SPB_23.1 and SPB_17.4 still report
        // versions matching their folder names, and E:\Mine reports 0.0.0.
        m.Versions[@"D:\OrCAD\SPB_22.1\tools\bin\Capture.exe"] = "22.1.5.4";

        var found = new OrcadDiscovery(m, m, m, m, @"C:\Cadence", @"C:\PF", @"C:\PF86", userRoots).Discover()
            .Select(i => $"{i.Id}|{i.Version}|{i.ViewerOnly}|{i.Extension?.State}|{OrcadDiscovery.FoundOnlyThroughUserRoot(i)}");
        string[] expected =
        [
            @"C:\Cadence\SPB_23.1|23.1.0|False||False", @"D:\OrCAD\SPB_22.1|22.1.5|False||False",
            @"E:\Mine|0.0.0|False||True", @"C:\Cadence\SPB_17.4|17.4.0|True|unsupported|False",
        ];
        // The order is asserted too: registry key, machine environment, user environment, then the
        // folder scan. SPB_23.1 appears once even though two sources find it.
        Assert.Equal(expected.Where(line => userRoots || !line.StartsWith("E:")), found);
    }

    [Fact]
    public void ProcessListerResolvesTheImagePathOfRequestedNamesOnly()
    {
        using var self = Process.GetCurrentProcess();
        var name = self.ProcessName + ".exe";
        // The requested name is upper-cased to show that matching ignores case. The listed names
        // keep the process's own case plus ".exe".
        var lister = new SystemProcessLister(name.ToUpperInvariant());
        var listed = lister.List();
        Assert.Contains(listed, p => p.Name == name && p.Path == Environment.ProcessPath);
        // Processes that were not requested are still listed, by name only, with no path.
        Assert.All(listed.Where(p => p.Name != name), p => Assert.Null(p.Path));

        // Each call reads the table again: a process started after the first call is listed.
        if (OperatingSystem.IsWindows()) return;
        // "sleep" is not a requested name, so only its presence under "sleep.exe" is checked. It
        // is killed in finally so it does not outlive the test.
        using var started = Process.Start("sleep", "30");
        try { Assert.Contains(lister.List(), p => p.Name == "sleep.exe"); }
        finally { started.Kill(); }
    }

    /// <summary>
    /// Our entry is recognised by both its HRID and this Guid.
    /// </summary>
    private const string Ours = "<Item HRID=\"Valtalix\" Guid=\"c9cd38c8-865e-41de-884b-7237f9be25ac\"><Path>x</Path></Item>";

    [Theory]
    // A UTF-8 byte-order mark must not shift the offsets of an entry on the first line.
    [InlineData("\uFEFF<Extensions>" + Ours + "</Extensions>", "\uFEFF<Extensions></Extensions>", RegistryEntryKind.Ours)]
    [InlineData("<Extensions>\r\n  <Item HRID=\"Other\" Guid=\"1\"/>\r\n  " + Ours + "\r\n</Extensions>\r\n",
        "<Extensions>\r\n  <Item HRID=\"Other\" Guid=\"1\"/>\r\n</Extensions>\r\n", RegistryEntryKind.Ours)]
    // Our entry self-closed ends at its own tag, not at a later sibling's close tag.
    [InlineData("<Extensions>\n  <Item HRID=\"Valtalix\" Guid=\"C9CD38C8-865E-41DE-884B-7237F9BE25AC\"/>\n  <Item HRID=\"Other\" Guid=\"1\"><Path>x</Path></Item>\n</Extensions>\n",
        "<Extensions>\n  <Item HRID=\"Other\" Guid=\"1\"><Path>x</Path></Item>\n</Extensions>\n", RegistryEntryKind.Ours)]
    // HRID and Guid must both match; one alone is someone else's entry, left byte for byte.
    [InlineData("<Extensions>\n  <Item HRID=\"Valtalix\" Guid=\"1\"><Path>x</Path></Item>\n</Extensions>\n", null, RegistryEntryKind.Foreign)]
    public void RemoveTakesOutOnlyOurEntry(string input, string? expected, RegistryEntryKind prior)
    {
        // Remove returns what it found in Prior, and the bytes after removal in Bytes.
        var result = new AltiumExtensionsRegistry().Remove(Encoding.UTF8.GetBytes(input));
        Assert.Equal(prior, result.Prior);
        // A null expected value means the input must come back byte for byte.
        Assert.Equal(expected ?? input, Encoding.UTF8.GetString(result.Bytes));
    }

    [Fact]
    public void BackupAndWriteReplacesTheFileAndKeepsTheThreeNewestBackups()
    {
        var dir = Directory.CreateTempSubdirectory("valtalix-registry-").FullName;
        try
        {
            var path = Path.Combine(dir, "ExtensionsRegistry.xml");
            File.WriteAllText(path, "v0");
            // Each call runs four hours after the previous one: at 04:00, 08:00, 12:00 and 16:00.
            var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
            // Four hours apart, so a 12-hour stamp would sort 16:00 before 08:00.
            var backups = Enumerable.Range(0, 4).Select(i => new AltiumExtensionsRegistry()
                .BackupAndWrite(path, Encoding.UTF8.GetBytes("v" + (i + 1)), now: start.AddHours(4 * i + 4))).ToArray();
            // Each call backs up the content it replaces, so backups[0] holds v0 and backups[3]
            // holds v3.
            Assert.Equal("v4", File.ReadAllText(path));
            // With four backups made, the oldest one, holding v0, is pruned.
            Assert.False(File.Exists(backups[0]));
            Assert.Equal(["v1", "v2", "v3"], backups[1..].Select(File.ReadAllText));
            // One live file plus three backups.
            Assert.Equal(4, Directory.GetFiles(dir).Length);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Theory]
    [InlineData("2", true)]
    [InlineData("4", false)]
    public void UpdateKeepsOtherContentUnlessStatusFourAsksForAFreshEntry(string status, bool kept)
    {
        // Only the registration is taken from the payload built by FromReceipt.
        var registration = InstalledPayload.FromReceipt("altium-designer", null).Registration;
        var now = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        // The old entry is dated one day earlier. Its status is set to the row's value, and an
        // extra element is inserted before the closing Item tag, so the test can see whether that
        // element survives.
        var old = Encoding.UTF8.GetString(AltiumSystemExtension.Create(registration, "1.0.0", now.AddDays(-1)))
            .Replace("<Status>0</Status>", $"<Status>{status}</Status>").Replace("  </Item>", "    <ExtensionImplementation/>\r\n  </Item>");
        var updated = Encoding.UTF8.GetString(AltiumSystemExtension.Update(Encoding.UTF8.GetBytes(old), registration, "2.0.1-rc.1", now));
        // The version "2.0.1-rc.1" loses its prerelease suffix and is padded to four parts.
        Assert.Contains("<Version>2.0.1.0</Version>", updated);
        Assert.Contains("<Status>0</Status>", updated);
        // The install date is stored as an OLE Automation date, written in round-trip form with
        // the invariant culture.
        Assert.Contains("<DateInstalled>" + now.ToOADate().ToString("R", CultureInfo.InvariantCulture) + "</DateInstalled>", updated);
        // Status 2 keeps the extra element. Status 4 rebuilds the entry, so the element is gone.
        Assert.Equal(kept, updated.Contains("<ExtensionImplementation/>"));
    }
}
