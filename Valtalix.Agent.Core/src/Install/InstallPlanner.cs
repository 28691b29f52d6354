using Valtalix.Agent.Core.Json;
using Valtalix.Agent.Core.Manifests;
using Valtalix.Agent.Core.Registry;

namespace Valtalix.Agent.Core.Install;

/// <summary>
/// The single place that decides an installation's state from what is on disk, so plan, install,
/// verify and install-all never disagree. The receipt decides ownership and version first; only a
/// receipt of this payload at this version is then checked file by file and entry by entry.
/// </summary>
public sealed class InstallPlanner
{
    /// <param name="receipt">The receipt in the payload folder, null when there is none.</param>
    /// <param name="receiptMatches">Whether that receipt names this payload and every file it lists matches.</param>
    /// <param name="registration">The host registration; Cli passes Ours for Altium, whose entry is
    /// <paramref name="systemExtension"/> instead.</param>
    /// <param name="systemExtension">Altium's AltiumSystemExtension.xml in the payload folder; null for other products.</param>
    public InstallPlan Plan(
        PayloadManifest manifest,
        string? toolVersion,
        InstallReceipt? receipt,
        bool receiptMatches,
        RegistryEntryKind registration,
        AltiumSystemExtensionState? systemExtension,
        bool payloadDirectoryExists)
    {
        if (!PayloadTargets.Accepts(manifest.TargetVersions, toolVersion))
            return new(InstallState.Unsupported, false, "unsupported_version", receipt?.Version);
        var foreign = registration == RegistryEntryKind.Foreign || systemExtension?.Identity == RegistryEntryKind.Foreign;
        if (receipt is null)
        {
            // Without a receipt nothing is ours: an empty spot is not installed, an entry someone
            // else wrote is foreign, and our own entry or payload folder without a receipt is broken.
            if (foreign) return new(InstallState.ForeignEntry, true, "foreign_entry", null);
            if (systemExtension?.Identity == RegistryEntryKind.Ours || payloadDirectoryExists) return new(InstallState.Broken, true, "receipt_missing", null);
            return new(InstallState.NotInstalled, true, null, null);
        }
        var installed = receipt.Version;
        if (!string.Equals(receipt.PayloadId, manifest.Id, StringComparison.Ordinal))
            return new(InstallState.DifferentPayload, false, "different_payload", installed);
        var order = PayloadVersions.Compare(installed, manifest.Version);
        if (order > 0) return new(InstallState.NewerThanBundled, false, "newer_than_bundled", installed);
        if (foreign) return new(InstallState.ForeignEntry, true, "foreign_entry", installed);
        if (order < 0) return new(InstallState.Outdated, true, "outdated", installed);
        if (!receiptMatches) return new(InstallState.Broken, true, "files_changed", installed);
        var registered = systemExtension is null ? registration == RegistryEntryKind.Ours : systemExtension.Identity == RegistryEntryKind.Ours;
        if (registered) return new(InstallState.Current, true, null, installed);
        // A receipt written without registering (a stub on a real system) left the entry out on
        // purpose; any other missing entry is damage that install repairs.
        return receipt.Registered
            ? new(InstallState.Broken, true, "registration_missing", installed)
            : new(InstallState.StubOnly, true, "stub", installed);
    }
}

/// <summary>
/// The manifest's <c>targetVersions</c>: absent, empty or <c>*</c> accepts every tool version;
/// otherwise comma-separated alternatives, each one or more space-separated conditions that must
/// all hold: <c>&gt;=V</c>, <c>&gt;V</c>, <c>&lt;=V</c>, <c>&lt;V</c>, or a bare <c>V</c> that
/// matches every version starting with those parts ("24" accepts 24.1.3). An unknown tool version
/// (none, or the "0.0.0" discovery records when it cannot read one) is accepted, since nothing can
/// be checked against it.
/// </summary>
internal static class PayloadTargets
{
    public static bool Accepts(string? targetVersions, string? toolVersion)
    {
        if (string.IsNullOrWhiteSpace(targetVersions) || targetVersions.Trim() == "*" || toolVersion is null or "0.0.0") return true;
        return targetVersions.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(alternative =>
            alternative.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(condition =>
            {
                var op = new string(condition.TakeWhile(c => c is '<' or '>' or '=').ToArray());
                var version = condition[op.Length..];
                var order = PayloadVersions.Compare(toolVersion, version);
                return op switch
                {
                    ">=" => order >= 0,
                    ">" => order > 0,
                    "<=" => order <= 0,
                    "<" => order < 0,
                    // A bare version compares only as many parts as it gives.
                    _ => PayloadVersions.Compare(string.Join('.', toolVersion.Split('.').Take(version.Split('.').Length)), version) == 0,
                };
            }));
    }
}

/// <summary>
/// Orders release versions numerically part by part ("1.10.0" after "1.9.0"); a missing part counts
/// as 0, and a pre-release ("1.0.0-beta") comes before its release.
/// </summary>
internal static class PayloadVersions
{
    public static int Compare(string? left, string? right)
    {
        var (leftParts, leftTag) = Split(left);
        var (rightParts, rightTag) = Split(right);
        for (var i = 0; i < Math.Max(leftParts.Length, rightParts.Length); i++)
        {
            var order = leftParts.ElementAtOrDefault(i).CompareTo(rightParts.ElementAtOrDefault(i));
            if (order != 0) return order;
        }
        if (leftTag is null || rightTag is null) return (leftTag is null).CompareTo(rightTag is null);
        return Math.Sign(string.CompareOrdinal(leftTag, rightTag));
    }

    private static (long[] Parts, string? Tag) Split(string? version)
    {
        var text = (version ?? "").Split('+', 2)[0];
        var dash = text.IndexOf('-');
        var release = dash < 0 ? text : text[..dash];
        return (release.Split('.').Select(part => long.TryParse(part, out var value) ? value : 0).ToArray(),
            dash < 0 ? null : text[(dash + 1)..]);
    }
}
