using System.Text.Json;
using System.Text.Json.Serialization;
using Valtalix.Agent.Core.Install;

namespace Valtalix.Agent.Core.Json
{
    /// <summary>
    /// InstalledVersion is optional and stays null unless given.
    /// </summary>
    public sealed record InstallResult(bool Ok, string InstallId, InstallState State, bool Registered, string Reason, string? InstalledVersion = null);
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
