namespace Valtalix.Agent.Core.Elevation;

/// <summary>
/// Contract of visible elevation phases — shared between
/// <see cref="Valtalix.Agent.Core.Install.StoreInstaller"/>, <c>ElevatedRunner</c>
/// and <c>CommandRunner</c>.
/// </summary>
public static class ElevationPhase
{
    /// <summary>
    /// These strings are a shared contract between three runners. Renaming one breaks every
    /// consumer that matches on it.
    /// </summary>
    public const string WaitingForPermission = "waiting-for-permission";
    public const string PermissionGranted = "permission-granted";

    /// <summary>
    /// Display text paired with the phase constants above.
    /// </summary>
    public const string WaitingForPermissionMessage = "Waiting for administrator permission";
    public const string PermissionGrantedMessage = "Administrator approval given";

    /// <summary>Field with limited stdout, length from <see cref="OutputLimit.MaxEventBytes"/>.</summary>
    public const string Log = "log";

    public const string Target = "target";
}
