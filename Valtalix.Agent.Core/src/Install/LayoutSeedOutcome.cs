namespace Valtalix.Agent.Core.Install;

/// <summary>
/// Only Inserted and AlreadyPlaced leave the layout in the profile. Missing is the zero value and
/// is therefore what default(LayoutSeedOutcome) yields.
/// </summary>
public enum LayoutSeedOutcome
{
    /// <summary>Altium profile not found — nothing to seed.</summary>
    Missing,

    /// <summary>Frame created and entry inserted — PC Layout is in the profile.</summary>
    Inserted,

    /// <summary>PC Layout is already present at the effective path.</summary>
    AlreadyPlaced,

    /// <summary>Profile intact, but no writable [ProjectsFrame] and file has no consistent layout.</summary>
    NoProjectsFrame,

    /// <summary>The file has an inconsistent [Projects]/[ProjectsFrame] layout — not touching it.</summary>
    Malformed,

    /// <summary>Altium is running: we cannot insert (a closing Altium would overwrite it).</summary>
    AltiumRunning,

    /// <summary>Write error (exception or failed verification of the inserted entry).</summary>
    Failed,
}
