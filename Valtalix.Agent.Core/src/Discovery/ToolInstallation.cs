/*
 * Immutable value records for one tool installation: its location, an optional version and
 * registry details, a confidence string, run state and notes, plus an optional extension-detection
 * result.
 */
using System.Collections.Generic;

namespace Valtalix.Agent.Core.Discovery;

public sealed record ExtensionDetection(string State, string? Note = null);

/// <summary>
/// The trailing parameters have defaults, so positional construction can leave them out;
/// InstallPreflight reads Product, InstallPath and RegistryFile.
/// </summary>
public sealed record ToolInstallation(
    string Id,
    string Product,
    string InstallPath,
    string? Version,
    string? RegistryPath,
    string? RegistryFile,
    string Confidence,
    bool Running,
    IReadOnlyList<string> Notes,
    string? ExtensionsRoot = null,
    ExtensionDetection? Extension = null,
    bool ViewerOnly = false,
    bool RunningUnknown = false,
    bool Develop = false);
