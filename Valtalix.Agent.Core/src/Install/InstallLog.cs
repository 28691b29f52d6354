using System.Globalization;

namespace Valtalix.Agent.Core.Install;

/// <summary>
/// The lines an install or uninstall reports for the user. A normal run writes them to stderr and,
/// with --log, appends them to that file; an elevated child has no console anyone sees, so it
/// forwards every line to its parent instead.
/// </summary>
public sealed class InstallLog
{
    private readonly string? _path;
    private readonly Action<string>? _forward;

    private InstallLog(string? path, Action<string>? forward)
    {
        _path = path;
        _forward = forward;
    }

    /// <summary>True when the lines are kept somewhere beyond stderr: a log file or the parent.</summary>
    public bool Recorded => _path is not null || _forward is not null;

    public static InstallLog Open(string? path) => new(path, null);

    public static InstallLog Forwarding(Action<string> forward) => new(null, forward);

    public void Line(string text)
    {
        if (_forward is not null)
        {
            _forward(text);
            return;
        }
        Console.Error.WriteLine(text);
        if (_path is null) return;
        var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
        if (directory is not null) Directory.CreateDirectory(directory);
        File.AppendAllText(_path, DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine);
    }
}
