namespace Valtalix.Agent.Core.Orcad;

/// <summary>
/// Where one OrCAD Capture installation's hook goes and what it says, computed before anything
/// is written so that install, verify and uninstall work from the same paths.
/// </summary>
/// <param name="PayloadVersion">The payload version the hook loads.</param>
/// <param name="HookDirectory">The installation's capAutoLoad folder, which Capture reads at start.</param>
/// <param name="ScriptPath">The autoload script in <paramref name="HookDirectory"/>.</param>
/// <param name="MarkerPath">agent-marker.json beside it: the strategy id and the files it wrote.</param>
/// <param name="ShimPointerPath">The machine-wide file holding the absolute path of valtalix-token.exe.
/// Cli writes it; the script reads it, so moving the shim never means rewriting every hook.</param>
/// <param name="ScriptContent">The exact script this plan writes; a script on disk that differs is not this plan's.</param>
public sealed record OrcadHookPlan(
    string PayloadVersion,
    string HookDirectory,
    string ScriptPath,
    string MarkerPath,
    string ShimPointerPath,
    string ScriptContent);
