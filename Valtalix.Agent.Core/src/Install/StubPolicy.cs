using Valtalix.Agent.Core.Manifests;

namespace Valtalix.Agent.Core.Install;

/// <summary>
/// A stub payload only holds the place of the real extension: registering it on a real system
/// would make the CAD tool load an extension that does nothing, so its files are copied and it
/// stays unregistered (the planner then reports StubOnly). Under a dev root nothing real is
/// touched, so a stub is registered there and the whole flow can be tried.
/// </summary>
public static class StubPolicy
{
    public static bool ShouldRegister(PayloadManifest manifest, bool devRoot) => !manifest.Stub || devRoot;
}
