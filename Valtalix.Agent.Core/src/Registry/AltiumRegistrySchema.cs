using System;
using System.Globalization;
using System.Security;

namespace Valtalix.Agent.Core.Registry;

/// <summary>
/// The element Altium Designer reads from its extension registry, and the
/// element this agent writes for its own registration.
/// </summary>
public static class AltiumRegistrySchema

{
    /// <summary>The element each registration is written in.</summary>
    public const string Element = "Item";

    /// <summary>The attribute whose value names the registration.</summary>
    public const string HridAttribute = "HRID";

    /// <summary>The second attribute of the element.</summary>
    public const string GuidAttribute = "Guid";

    public const string OurHrid = "Valtalix";

    /// <summary>
    /// Kept as a string and written verbatim in the Guid attribute and in VersionGuid, so its exact
    /// letters and case are what the registry receives.
    /// </summary>
    public const string OurGuid = "C9CD38C8-865E-41DE-884B-7237F9BE25AC";

    /// <summary>
    /// The text of one element: its start tag through its end tag, lines
    /// joined by <paramref name="newLine"/> with no trailing line terminator.
    /// </summary>
    /// <example><code>
    /// var element = AltiumRegistrySchema.ElementFor(
    ///     AltiumRegistration.Default,
    ///     @"C:\ProgramData\Altium\Altium Designer {id}\Extensions\Valtalix",
    ///     "0.1.0", "1.0.16.60", "  ", "\n", DateTime.UtcNow);
    /// </code></example>
    public static string ElementFor(
        AltiumRegistration registration,
        string extensionPath,
        string version,
        string dxpVersion,
        string indent,
        string newLine,
        DateTime now,
        AltiumPlatformVersions? platformVersions = null)
    {
        // Without explicit platform versions, DXP and EDP both get dxpVersion and the two maximums
        // get 0.0.0.0.
        var versions = platformVersions ?? new AltiumPlatformVersions(dxpVersion, dxpVersion, "0.0.0.0", "0.0.0.0");
        // Nested lines step in by two spaces each. With indent "  ", child lines start with four
        // spaces and PlatformVersions entries with six.
        var child = indent + "  ";
        var align = child + "  ";
        // Dates are written as OLE automation dates in invariant culture.
        var date = now.ToOADate().ToString("0.##############", CultureInfo.InvariantCulture);
        // For the Unix epoch the OLE date is 25569 and the format drops the empty fraction, giving
        // "25569". The same value fills ReleasedDate and DateInstalled.
        var lines = new[]
        {
            $"<{Element} {HridAttribute}=\"{Escape(registration.Hrid)}\" {GuidAttribute}=\"{Escape(registration.Guid)}\">",
            child + "<Path>" + Escape(extensionPath) + "</Path>",
            child + "<Status>0</Status>",
            child + "<VaultGuid></VaultGuid>",
            child + "<CreatedBy>Valtalix</CreatedBy>",
            child + "<CategoryGuid></CategoryGuid>",
            child + "<CategoryName></CategoryName>",
            child + "<ReadMe></ReadMe>",
            child + "<Help></Help>",
            child + "<Requirements></Requirements>",
            child + "<Title>" + Escape(registration.Title) + "</Title>",
            child + "<ShortDescription>" + Escape(registration.ShortDescription) + "</ShortDescription>",
            child + "<LongDescription>" + Escape(registration.LongDescription) + "</LongDescription>",
            child + "<SmallImage></SmallImage>",
            child + "<LargeImage></LargeImage>",
            child + "<Version>" + Escape(version) + "</Version>",
            child + "<VersionGuid>" + Escape(registration.Guid) + "</VersionGuid>",
            child + "<ReleasedDate>" + date + "</ReleasedDate>",
            child + "<ReleaseNotes></ReleaseNotes>",
            child + "<DateInstalled>" + date + "</DateInstalled>",
            child + "<PlatformVersions>",
            align + "<DXP BuildNumber=\"" + Escape(versions.Dxp) + "\"/>",
            align + "<EDP BuildNumber=\"" + Escape(versions.Edp) + "\"/>",
            align + "<MaxDXP BuildNumber=\"" + Escape(versions.MaxDxp) + "\"/>",
            align + "<MaxEDP BuildNumber=\"" + Escape(versions.MaxEdp) + "\"/>",
            child + "</PlatformVersions>",
            $"</{Element}>",
        };

        // The text ends at the end tag with no terminator. Joining with "\r\n" gives the CRLF form
        // used by CanonicalElement.
        return string.Join(newLine, lines);
    }

    /// <summary>
    /// XML escaping of the five reserved characters and nothing else.
    /// </summary>
    private static string Escape(string value) => SecurityElement.Escape(value) ?? string.Empty;

    /// <summary>
    /// <see cref="ElementFor"/> for the default registration with CRLF line
    /// ends and the Unix epoch as date; exposed for tests.
    /// </summary>
    public static readonly string CanonicalElement = ElementFor(
        AltiumRegistration.Default,
        @"C:\ProgramData\Altium\Altium Designer {fixture}\Extensions\Valtalix",
        "0.1.0", "1.0.16.60", "  ", "\r\n",
        DateTime.UnixEpoch);
}
