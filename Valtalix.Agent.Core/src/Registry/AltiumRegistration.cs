namespace Valtalix.Agent.Core.Registry;

/// <summary>
/// Our registration in Altium's extension registry. The code uses
/// <see cref="Default"/>.
/// </summary>
/// <remarks>
/// The Guid is stored as <see cref="string"/> so it is written exactly as given.
/// </remarks>
public sealed record AltiumRegistration(
    string Hrid,
    string Guid,
    string Title,
    string ShortDescription,
    string LongDescription)
{
    /// <summary>
    /// Title reuses OurHrid. ElementFor writes Guid both as the Guid attribute and as VersionGuid,
    /// so one change moves both.
    /// </summary>
    public static readonly AltiumRegistration Default = new(
        Hrid: AltiumRegistrySchema.OurHrid,
        Guid: AltiumRegistrySchema.OurGuid,
        Title: AltiumRegistrySchema.OurHrid,
        ShortDescription: "Upload the active Altium project to Valtalix.",
        LongDescription: "Uploads the active Altium project to the Valtalix backend.");
}
