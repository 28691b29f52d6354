using Valtalix.Agent.Core.Discovery;

namespace Valtalix.Agent.Core.Install;

/// <summary>What seeding one Altium installation's profile did, and the layout file it looked at.</summary>
public sealed record AltiumLayoutSeedResult(string InstallId, string LayoutPath, LayoutSeedOutcome Outcome, string? Detail = null);

/// <summary>
/// Docks the Valtalix panel beside the Projects panel in each Altium profile, so it does not open
/// floating the first time. The profile of a build is <c>AppData\Altium\Altium Designer {UniqueID}</c>
/// and its panel layout is the INI file <c>PanelLayout.ini</c> there: <c>[Projects]</c> names the
/// frame the Projects panel is docked in (<c>Frame=ProjectsFrame</c>) and <c>[ProjectsFrame]</c>
/// lists that frame's panels (<c>Panels=Projects,...</c>). Only a layout where the two agree is
/// changed; anything else is reported and left as it is. Never throws for one profile.
/// </summary>
public static class AltiumLayoutSeed
{
    public const string LayoutFileName = "PanelLayout.ini";
    private const string Panel = "Valtalix";
    private const string Frame = "ProjectsFrame";

    public static IReadOnlyList<AltiumLayoutSeedResult> SeedProfiles(string appData, IReadOnlyList<ToolInstallation> installs) =>
        [.. installs.Where(install => install.Product == "altium-designer").Select(install => Seed(appData, install))];

    public static string Describe(AltiumLayoutSeedResult result) =>
        $"Valtalix layout seed for Altium Designer {result.InstallId}: " + result.Outcome switch
        {
            LayoutSeedOutcome.Missing => $"no Altium profile at {result.LayoutPath}; nothing to seed (the panel opens floating once).",
            LayoutSeedOutcome.Inserted => $"panel docked beside Projects in {result.LayoutPath}.",
            LayoutSeedOutcome.AlreadyPlaced => "panel already docked.",
            LayoutSeedOutcome.NoProjectsFrame => $"the Projects panel is not docked in [{Frame}] of {result.LayoutPath}; the panel opens floating once.",
            LayoutSeedOutcome.Malformed => $"[Projects] and [{Frame}] disagree in {result.LayoutPath}; left untouched.",
            LayoutSeedOutcome.AltiumRunning => "Altium Designer is running and would overwrite the layout when it closes; the panel opens floating once.",
            _ => $"could not update {result.LayoutPath}: {result.Detail}.",
        };

    private static AltiumLayoutSeedResult Seed(string appData, ToolInstallation install)
    {
        var path = Path.Combine(appData, "Altium", "Altium Designer " + install.Id, LayoutFileName);
        AltiumLayoutSeedResult Result(LayoutSeedOutcome outcome, string? detail = null) => new(install.Id, path, outcome, detail);
        try
        {
            if (!File.Exists(path)) return Result(LayoutSeedOutcome.Missing);
            var text = File.ReadAllText(path);
            var lines = text.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
            var sections = Parse(lines);
            if (sections is null) return Result(LayoutSeedOutcome.Malformed);
            var panels = sections.TryGetValue(Frame, out var frame) ? Panels(frame) : [];
            if (panels.Contains(Panel, StringComparer.OrdinalIgnoreCase)) return Result(LayoutSeedOutcome.AlreadyPlaced);
            var projectsInFrame = sections.TryGetValue("Projects", out var projects)
                && string.Equals(projects.GetValueOrDefault("Frame"), Frame, StringComparison.OrdinalIgnoreCase);
            // A frame that lists Projects while [Projects] says otherwise (or the reverse) is a
            // layout this code does not understand; writing into it could lose the user's panels.
            if (frame is not null && projectsInFrame != panels.Contains("Projects", StringComparer.OrdinalIgnoreCase))
                return Result(LayoutSeedOutcome.Malformed);
            if (!projectsInFrame) return Result(LayoutSeedOutcome.NoProjectsFrame);
            // Altium writes its layout back when it closes, which would drop the entry again.
            if (install.Running || install.RunningUnknown) return Result(LayoutSeedOutcome.AltiumRunning);

            if (frame is null)
            {
                // [Projects] names the frame but it has no section yet: the frame is created.
                if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
                lines.AddRange([$"[{Frame}]", $"Panels=Projects,{Panel}", ""]);
            }
            else
            {
                var start = lines.FindIndex(line => IsHeader(line, Frame));
                var index = lines.FindIndex(start + 1, line => line.Trim().StartsWith("Panels=", StringComparison.OrdinalIgnoreCase));
                // The frame lists Projects (checked above), so its Panels line exists.
                lines[index] = lines[index].TrimEnd().TrimEnd(',') + "," + Panel;
            }
            var newLine = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            var temporary = path + ".valtalix-" + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, string.Join(newLine, lines));
            File.Move(temporary, path, overwrite: true);

            var written = Parse(File.ReadAllText(path).Split('\n').Select(line => line.TrimEnd('\r')).ToList());
            return written is not null && written.TryGetValue(Frame, out var check) && Panels(check).Contains(Panel)
                ? Result(LayoutSeedOutcome.Inserted)
                : Result(LayoutSeedOutcome.Failed, "the panel entry was not found after writing");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result(LayoutSeedOutcome.Failed, exception.Message);
        }
    }

    private static bool IsHeader(string line, string name) =>
        string.Equals(line.Trim(), "[" + name + "]", StringComparison.OrdinalIgnoreCase);

    private static string[] Panels(Dictionary<string, string> section) =>
        section.GetValueOrDefault("Panels", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Sections by name, each a key/value map; null for a line that is neither a header, a key=value
    /// pair, a comment nor blank, for a key before any header, and for a repeated section.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>>? Parse(List<string> lines)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? current = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = new(StringComparer.OrdinalIgnoreCase);
                if (!sections.TryAdd(line[1..^1].Trim(), current)) return null;
                continue;
            }
            var equals = line.IndexOf('=');
            if (current is null || equals <= 0) return null;
            current[line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }
        return sections;
    }
}
