namespace Valtalix.Agent.Core.Orcad;

/// <summary>
/// Every OrCAD installation on the machine loads the payload, the pointer file and the shim from
/// the one ProgramData\Valtalix folder. The payload receipts' install ids are the reference count:
/// only the last installation may remove what they share.
/// </summary>
public static class OrcadReceiptReferences
{
    /// <summary>
    /// True when a receipt in any payload version folder still names an installation other than
    /// <paramref name="installId"/>. Every version counts, so a superseded folder that could not be
    /// removed, or that an installation not yet updated still loads, keeps the shared files for it.
    /// </summary>
    public static bool HasOtherInstall(string programData, string installId) =>
        CapAutoLoadStrategy.VersionFolders(programData).Any(directory =>
            CapAutoLoadStrategy.InstallIds(directory).Any(id => !string.Equals(id, installId, StringComparison.Ordinal)));
}
