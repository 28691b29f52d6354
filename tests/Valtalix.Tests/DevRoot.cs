using System.Security.Cryptography;
using System.Text;

namespace Valtalix.Tests;

/// <summary>
/// A temporary dev root (use with <c>--root</c> and VALTALIX_DEV_ROOT=1) holding one Altium Designer
/// build that AltiumDiscovery finds with "high" confidence, its user profile with a panel layout,
/// and payload folders made on request. Discovery joins paths with backslashes, which on Linux are
/// ordinary name characters, so the build's folders are single entries directly under the root
/// (e.g. <c>ProgramData\Altium\Altium Designer {GUID}\Extensions</c>).
/// </summary>
internal sealed class DevRoot : IDisposable
{
    public const string AltiumId = "{6C1E9F3A-2B7D-4E55-9A1C-0D4F8B2E7A10}";
    public const string PayloadId = "valtalix-altium-designer";

    public DevRoot()
    {
        Root = Path.Combine(Path.GetTempPath(), "valtalix-devroot-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "AppData"));
        var install = Path.Combine(Root, "Altium");
        var build = new Dictionary<string, string> { ["ProgramsInstallPath"] = install, ["UniqueID"] = AltiumId, ["Version"] = "24.1.2" };
        File.WriteAllText(Path.Combine(Root, "registry.json"), System.Text.Json.JsonSerializer.Serialize(
            new { SOFTWARE = new { Altium = new { Builds = new Dictionary<string, object> { ["Altium Designer 24"] = build } } } }));
        File.WriteAllText(install + "\\X2.exe", "");
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(ExtensionsRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(LayoutFile)!);
        File.WriteAllText(LayoutFile, "[Projects]\nFrame=ProjectsFrame\n[ProjectsFrame]\nPanels=Projects,Navigator\n");
    }

    public string Root { get; }
    public string DataRoot => Path.Combine(Root, "ProgramData") + @"\Altium\Altium Designer " + AltiumId;
    public string ExtensionsRoot => DataRoot + @"\Extensions";
    /// <summary>Where the extension is installed: a real folder under the literal Extensions entry.</summary>
    public string PayloadDirectory => Path.Combine(ExtensionsRoot, "Valtalix");
    /// <summary>Altium's own registry of the build's extensions (written by Altium, not by install).</summary>
    public string RegistryFile => ExtensionsRoot + @"\ExtensionsRegistry.xml";
    public string LayoutFile => Path.Combine(Root, "AppData", "Altium", "Altium Designer " + AltiumId, "PanelLayout.ini");

    /// <summary>A payload folder with one file whose content names the version; returns its path.</summary>
    public string Payload(string version, string id = PayloadId, string? content = null)
    {
        var directory = Path.Combine(Root, $"payload-{id}-{version}");
        Directory.CreateDirectory(directory);
        var bytes = Encoding.UTF8.GetBytes(content ?? "extension " + version);
        File.WriteAllBytes(Path.Combine(directory, "Valtalix.Altium.dll"), bytes);
        File.WriteAllText(Path.Combine(directory, "valtalix-payload.json"), $$"""
            {"schema":1,"id":"{{id}}","product":"altium-designer","version":"{{version}}","stub":false,
             "registration":{"strategy":"altium-system-extension","hrid":"Valtalix","guid":"C9CD38C8-865E-41DE-884B-7237F9BE25AC","title":"Valtalix"},
             "files":[{"path":"Valtalix.Altium.dll","sha256":"{{Convert.ToHexStringLower(SHA256.HashData(bytes))}}","size":{{bytes.Length}}}]}
            """);
        return directory;
    }

    public void Dispose()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true);
    }
}
