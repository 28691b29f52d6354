/*
 * Converts install modes to and from their text names and decides which mode actually runs, while
 * the records carry each target's action and reason, the overall result and a single install
 * outcome. Effective runs an Update request as FirstRun when no marker exists.
 */
using System;
using System.Collections.Generic;

namespace Valtalix.Agent.Core.Install;

public static class InstallAllModes
{
    /// <summary>
    /// Every value other than FirstRun, even an undefined enum value, is named "update".
    /// </summary>
    public static string Name(InstallAllMode mode) => mode switch
    {
        InstallAllMode.FirstRun => "first-run",
        _ => "update"
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so null or any other text, such as "Update", gives
    /// null.
    /// </summary>
    public static InstallAllMode? Parse(string? value) => value switch
    {
        "first-run" => InstallAllMode.FirstRun,
        "update" => InstallAllMode.Update,
        _ => null
    };

    public static InstallAllMode Effective(InstallAllMode requested, bool markerExists)
    {
        return requested == InstallAllMode.Update && !markerExists
            ? InstallAllMode.FirstRun
            : requested;
    }
}

public sealed record InstallAllTarget(
    string Id,
    string Product,
    string Tool,
    string InstallPath,
    string Action,
    string Reason,
    InstallState? State)
{
    public const string Installed = "installed";
    public const string Current = "current";
    public const string Skipped = "skipped";
    public const string Failed = "failed";

    public string Describe() => $"{Tool} ({InstallPath}): {Action}: {Reason}";
}

public sealed record InstallAllResult(
    bool Ok,
    string Mode,
    IReadOnlyList<InstallAllTarget> Targets);

public sealed record InstallOutcome(
    bool Ok,
    string Code,
    string Message,
    int Exit,
    Json.InstallResult Result);
