using Valtalix.Agent.Core.Manifests;

namespace Valtalix.Agent.Core.Json;

/// <summary>
/// The receipt <c>.valtalix-receipt.json</c> the install writes last into the payload folder. Verify
/// and Uninstall read it with the default <see cref="System.Text.Json.JsonSerializer"/> options, so it
/// is always written with them too (PascalCase names).
/// </summary>
/// <param name="PayloadId">The manifest id of the installed payload; removal is refused for any other.</param>
/// <param name="Version">The payload version that was installed.</param>
/// <param name="Files">Every file the install put there, with its SHA-256.</param>
/// <param name="AgentVersion">The agent that wrote the receipt.</param>
/// <param name="Registered">False when a stub payload was deliberately left unregistered.</param>
/// <param name="InstallIds">The OrCAD installations sharing this payload; the last one removes it.</param>
public sealed record InstallReceipt(
    string PayloadId,
    string Version,
    IReadOnlyList<PayloadFile> Files,
    string? AgentVersion = null,
    bool Registered = true,
    string[]? InstallIds = null);
