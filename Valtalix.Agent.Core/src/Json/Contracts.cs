using System.Text.Json;
using System.Text.Json.Serialization;
using Valtalix.Agent.Core.Discovery;
using Valtalix.Agent.Core.Install;

namespace Valtalix.Agent.Core.Json
{
    /// <summary>
    /// InstalledVersion is optional and stays null unless given.
    /// </summary>
    public sealed record InstallResult(bool Ok, string InstallId, InstallState State, bool Registered, string Reason, string? InstalledVersion = null);
    public sealed record VersionResult(bool Ok, string Version);
    /// <summary>Every running process by name; the path only for the tools the agent asked about.</summary>
    public sealed record ProcessesResult(bool Ok, IReadOnlyList<ProcessImage> Processes);
    public sealed record DetectResult(bool Ok, IReadOnlyList<ToolInstallation> Installations);
    public sealed record StatusResult(bool Ok, ToolInstallation Installation);
    /// <summary>
    /// Elevate is true only when installing is possible and the unelevated agent cannot write the
    /// targets, so the caller knows a prompt will follow.
    /// </summary>
    public sealed record PlanResult(bool Ok, string InstallId, InstallState State, bool CanInstall, string? Reason, bool Elevate);
    /// <summary>What verify-payload found in an intact folder; Prepared means it carries a catalog.</summary>
    public sealed record PayloadCheckResult(bool Ok, string? Id, string? Product, string? Version, bool Stub, bool Prepared);
    public sealed record Progress(string Phase, string Message);
    public sealed record ErrorDetail(string Code, string Message);
    public sealed record ErrorResult(bool Ok, ErrorDetail Error);

    public sealed class KebabCaseInstallStateConverter : JsonStringEnumConverter<InstallState>
    {
        /// <summary>
        /// Enum members are written as lower-case hyphenated strings, so a member named NotFound
        /// becomes "not-found" in JSON.
        /// </summary>
        public KebabCaseInstallStateConverter() : base(JsonNamingPolicy.KebabCaseLower) { }
    }
}
