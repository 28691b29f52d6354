using Valtalix.Agent.Core.Discovery;

namespace Valtalix.Agent.Core.Orcad;

/// <summary>Stable extensibility point: how one tool gets connected to Valtalix.</summary>
public interface IOrcadHookStrategy
{
    /// <summary>Stable strategy identifier written into agent-marker.json.</summary>
    string Id { get; }

    /// <summary>Whether this strategy fits the specific tool installation.</summary>
    bool Applicable(ToolInstallation install);

    /// <summary>Computes the hook plan: paths, entries, and files to write.</summary>
    OrcadHookPlan Plan(ToolInstallation install, string programData, string payloadVersion);

    /// <summary>Installs the hook atomically. Idempotent: re-installation does not duplicate entries.</summary>
    void Install(OrcadHookPlan plan);

    /// <summary>
    /// Removes only what was written by this agent. Shared files (DLL, manifest.bin)
    /// are left in place when <paramref name="removeSharedState"/> is false — other agents share them.
    /// </summary>
    void Uninstall(OrcadHookPlan plan, bool removeSharedState = true);

    /// <summary>Verifies the hook against the marker: plugin file, hash, and registry entry belong to us.</summary>
    bool Verify(OrcadHookPlan plan);
}
