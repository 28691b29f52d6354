namespace Valtalix.Agent.Core.Install;

/// <summary>
/// The panel layout lives in the profile of the user who runs Altium, so only a process running as
/// that user seeds it: never an elevated child (its AppData is the administrator's), and only after
/// the install succeeded, because the layout names a panel the extension must already provide.
/// </summary>
public static class AltiumLayoutSeedPolicy
{
    public static bool ShouldSeed(string product, bool elevatedChild, bool succeeded) =>
        product == "altium-designer" && !elevatedChild && succeeded;
}
