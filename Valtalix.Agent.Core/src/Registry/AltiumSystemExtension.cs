using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Valtalix.Agent.Core.Manifests;

namespace Valtalix.Agent.Core.Registry;

public sealed record AltiumSystemExtensionState(
    RegistryEntryKind Identity,
    int? Status,
    string? Version)
{
    public bool Exists => Identity != RegistryEntryKind.Missing;
}

public static class AltiumSystemExtension
{
    public static AltiumSystemExtensionState Inspect(string path, PayloadRegistration registration)
    {
        if (!File.Exists(path))
        {
            return new(RegistryEntryKind.Missing, null, null);
        }

        return Inspect(File.ReadAllBytes(path), registration);
    }

    public static AltiumSystemExtensionState Inspect(byte[] bytes, PayloadRegistration registration)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        // Prohibiting DTDs makes a file that declares a DOCTYPE throw instead of being parsed.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        string? hrid = null;
        string? guid = null;
        string? version = null;
        string? rawStatus = null;
        while (reader.Read())
        {
            // If several Item, Status or Version elements appear, the last one read wins.
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "Item")
            {
                hrid = reader.GetAttribute("HRID");
                guid = reader.GetAttribute("Guid");
                continue;
            }

            if (reader.NodeType == XmlNodeType.Element && reader.Name is "Status" or "Version")
            {
                var name = reader.Name;
                var value = reader.ReadElementContentAsString();
                if (name == "Status")
                {
                    rawStatus = value;
                }
                else
                {
                    version = value;
                }
            }
        }

        // A file with no Item carrying HRID or Guid counts as missing.
        if (hrid is null && guid is null)
        {
            return new(RegistryEntryKind.Missing, null, null);
        }

        // HRID must match exactly, while Guid is compared ignoring case.
        var identity = string.Equals(hrid, registration.Hrid, StringComparison.Ordinal)
            && string.Equals(guid, registration.Guid, StringComparison.OrdinalIgnoreCase)
            ? RegistryEntryKind.Ours
            : RegistryEntryKind.Foreign;
        // An absent or non-numeric Status becomes null.
        return new(
            identity,
            int.TryParse(rawStatus, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedStatus)
                ? parsedStatus
                : null,
            version);
    }

    public static byte[] Create(PayloadRegistration registration, string version, DateTime now)
    {
        // The round-trip format with invariant culture keeps full precision and a '.' decimal
        // point.
        var oaDate = now.ToOADate().ToString("R", CultureInfo.InvariantCulture);
        var xml = string.Join("\r\n", new[]
        {
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>",
            "<Extensions>",
            $"  <Item HRID=\"{Escape(registration.Hrid)}\" Guid=\"{Escape(registration.Guid)}\">",
            "    <Status>0</Status>",
            "    <VaultGuid></VaultGuid>",
            "    <CreatedBy>" + Escape(registration.CreatedBy) + "</CreatedBy>",
            "    <CategoryGuid>" + Escape(registration.CategoryGuid) + "</CategoryGuid>",
            "    <CategoryName></CategoryName>",
            "    <ReadMe></ReadMe>",
            "    <Help></Help>",
            "    <Requirements></Requirements>",
            "    <Title>" + Escape(registration.Title) + "</Title>",
            "    <ShortDescription>" + Escape(registration.ShortDescription) + "</ShortDescription>",
            "    <LongDescription>" + Escape(registration.LongDescription) + "</LongDescription>",
            "    <SmallImage></SmallImage>",
            "    <LargeImage></LargeImage>",
            "    <Version>" + Escape(FourPartVersion(version)) + "</Version>",
            "    <VersionGuid>" + Escape(registration.VersionGuid) + "</VersionGuid>",
            "    <ReleasedDate>" + oaDate + "</ReleasedDate>",
            "    <ReleaseNotes></ReleaseNotes>",
            "    <DateInstalled>" + oaDate + "</DateInstalled>",
            "    <PlatformVersions>",
            "      <DXP BuildNumber=\"1.0.16.60\"/>",
            "      <EDP BuildNumber=\"10.0.16.60\"/>",
            "      <MaxDXP BuildNumber=\"0.0.0.0\"/>",
            "      <MaxEDP BuildNumber=\"0.0.0.0\"/>",
            "    </PlatformVersions>",
            "  </Item>",
            "</Extensions>",
        });
        return new UTF8Encoding(false).GetBytes(xml + "\r\n");
    }

    public static byte[] Update(byte[] current, PayloadRegistration registration, string version, DateTime now)
    {
        var state = Inspect(current, registration);
        // Update requires an existing entry that belongs to this add-on. Missing and foreign
        // entries both throw.
        if (state.Identity != RegistryEntryKind.Ours)
        {
            throw new InvalidDataException("Altium system extension XML belongs to another extension.");
        }

        // Status 4 discards the existing file and writes a complete fresh entry.
        if (state.Status == 4)
        {
            return Create(registration, version, now);
        }

        // Invalid UTF-8 throws here rather than being replaced. The BOM is stripped first so it
        // does not survive as a leading U+FEFF character.
        var trusted = new UTF8Encoding(false, true).GetString(RemoveUtf8Bom(current));
        var oaDate = now.ToOADate().ToString("R", CultureInfo.InvariantCulture);
        // Every matching tag in the file is replaced, not only the first. Tags that carry
        // attributes or hold child elements do not match and are left as they are.
        trusted = Regex.Replace(
            trusted,
            "<Version>[^<]*</Version>",
            "<Version>" + Escape(FourPartVersion(version)) + "</Version>");
        trusted = Regex.Replace(
            trusted,
            "<DateInstalled>[^<]*</DateInstalled>",
            "<DateInstalled>" + oaDate + "</DateInstalled>");
        trusted = Regex.Replace(
            trusted,
            "<Status>[^<]*</Status>",
            "<Status>0</Status>");

        // CRLF is folded to LF first so existing CRLF pairs do not turn into CR CR LF. The output
        // always ends up using CRLF only.
        return new UTF8Encoding(false).GetBytes(
            trusted.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace("\n", "\r\n", StringComparison.Ordinal));
    }

    public static string FourPartVersion(string version)
    {
        var release = version.Split(['-', '+'], 2)[0];
        var parts = release.Split('.');
        if (parts.Length is < 3 or > 4 || parts.Any(part => !int.TryParse(part, out _)))
        {
            throw new InvalidDataException("Invalid Altium extension version.");
        }

        return parts.Length == 4 ? string.Join('.', parts) : string.Join('.', parts) + ".0";
    }

    private static byte[] RemoveUtf8Bom(byte[] bytes)
        => bytes.AsSpan().StartsWith(Encoding.UTF8.GetPreamble())
            ? bytes[Encoding.UTF8.GetPreamble().Length..]
            : bytes;

    /// <summary>
    /// Null is written as empty text.
    /// </summary>
    private static string Escape(string value) => SecurityElement.Escape(value ?? string.Empty) ?? string.Empty;
}
