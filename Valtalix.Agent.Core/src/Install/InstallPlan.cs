namespace Valtalix.Agent.Core.Install;

/// <summary>
/// The planner's verdict for one installation. Reason is a snake_case code (install reports it as
/// the error code when it refuses), and InstalledVersion is what the receipt says, null without one.
/// </summary>
public sealed record InstallPlan(InstallState State, bool CanInstall, string? Reason, string? InstalledVersion);
