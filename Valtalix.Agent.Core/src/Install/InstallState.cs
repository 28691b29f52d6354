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
    /// <summary>The receipt names another payload id; install refuses to overwrite it.</summary>
    DifferentPayload,
    /// <summary>A stub payload in place that is deliberately not registered; verify counts it as success.</summary>
    StubOnly,
}
