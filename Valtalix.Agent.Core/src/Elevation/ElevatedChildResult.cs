using System.Text.Json;

namespace Valtalix.Agent.Core.Elevation;

/// <summary>
/// Reads the result document an elevated child wrote on its result pipe.
/// </summary>
public static class ElevatedChildResult
{
    /// <summary>
    /// True only for a document with <c>"ok": true</c>. A missing or non-boolean "ok" counts as a
    /// failure, so a child that wrote something unexpected never reads as a success.
    /// </summary>
    public static bool IsCompleted(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty("ok", out var ok)
        && ok.ValueKind == JsonValueKind.True;
}
