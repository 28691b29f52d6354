/*
 * Turns free-form version text into a three-part major.minor.patch string, either from text that
 * starts with the numbers or from the first such run found inside a folder name.
 */
using System.Text.RegularExpressions;

namespace Valtalix.Agent.Core.Discovery;

public static partial class ToolVersion
{
    [GeneratedRegex(@"^(?<major>\d+)\.(?<minor>\d+)(?:\.(?<patch>\d+))?")]
    private static partial Regex LeadingNumericVersion();

    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var match = LeadingNumericVersion().Match(value.Trim());
        return match.Success ? $"{match.Groups["major"].Value}.{match.Groups["minor"].Value}.{(match.Groups["patch"].Success ? match.Groups["patch"].Value : "0")}" : null;
    }

    public static string? FromFolderName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Unlike Normalize, the match may start anywhere in the name: "SPB_17.4" gives "17.4.0".
        var match = Regex.Match(name, @"(?:SPB[_ -]?)?(?<version>\d+\.\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
        return match.Success ? Normalize(match.Groups["version"].Value) : null;
    }
}
