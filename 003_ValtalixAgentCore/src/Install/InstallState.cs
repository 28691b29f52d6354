namespace Valtalix.Agent.Core.Install;

/// <summary>
/// NotInstalled is the zero value, so default(InstallState) reads as NotInstalled.
/// </summary>
public enum InstallState
{
    NotInstalled,
    Current,
    Outdated,
    NewerThanBundled,
    Broken,
    ForeignEntry,
    Unsupported,
}
