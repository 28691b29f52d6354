using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Valtalix.Agent.Core.Elevation;

/// <summary>
/// The elevated child's side of the result pipe, written one JSON document per line (UTF-8,
/// '\n'): any number of progress documents (<c>{"phase", "message"}</c>), then one result
/// document, which always carries "ok". The other direction carries only the parent's cancel
/// byte (see <see cref="InstallationCancellation"/>), so lines never mix with it.
/// </summary>
public static class ResultPipe
{
    public static async Task WriteAsync<T>(Stream stream, T value, JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken = default)
    {
        // Serialized JSON escapes every newline inside strings, so '\n' only ever ends a document.
        byte[] line = [.. JsonSerializer.SerializeToUtf8Bytes(value, typeInfo), (byte)'\n'];
        await stream.WriteAsync(line, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Hands each progress document to <paramref name="onProgress"/> (phase, message) and returns
    /// the first document that carries "ok", or null when the child closed the pipe without one.
    /// </summary>
    public static async Task<JsonDocument?> ReadResultAsync(Stream stream, Action<string, string> onProgress, CancellationToken cancellationToken = default)
    {
        using var reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            if (line.Length == 0) continue;
            var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out _)) return document;
            using (document)
            {
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("phase", out var phase) && root.TryGetProperty("message", out var message))
                    onProgress(phase.GetString() ?? "", message.GetString() ?? "");
            }
        }
        return null;
    }
}
