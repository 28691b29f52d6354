using System.Text.Json;

namespace Valtalix.Desktop.Client;

/// <summary>
/// The broker's reply. Ok carries Result; otherwise Error carries the
/// code and message.
/// </summary>
public sealed record BrokerResponse(
    bool Ok, JsonElement? Result, BrokerError? Error);

/// <summary>
/// Positional record, so equality compares Code and Message by value.
/// </summary>
public sealed record BrokerError(string Code, string Message);
