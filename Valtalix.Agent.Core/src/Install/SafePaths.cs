namespace Valtalix.Agent.Core.Install;

/// <summary>
/// Relative paths taken from a manifest, a receipt or a version string must stay inside the folder
/// they are joined to, on Windows as well as here.
/// </summary>
public static class SafePaths
{
    /// <summary>
    /// True for a relative path whose every segment is an ordinary name. Both '/' and '\' count as
    /// separators, because Windows reads both. Refused: rooted or drive paths, any ':' (a drive or an
    /// NTFS stream), empty segments and segments ending in '.' or ' ' (".", "..", and names Windows
    /// trims to something else).
    /// </summary>
    public static bool IsSafeRelativePath(string? path)
    {
        if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || path.Contains(':') || path.Contains('\0'))
            return false;
        return path.Split('/', '\\').All(segment =>
            segment.Length > 0 && !segment.EndsWith('.') && !segment.EndsWith(' '));
    }

    /// <summary>
    /// <paramref name="root"/> joined with <paramref name="relative"/>; a name that would leave the
    /// root throws <see cref="InvalidDataException"/>.
    /// </summary>
    public static string Inside(string root, string? relative)
    {
        if (!IsSafeRelativePath(relative))
            throw new InvalidDataException($"'{relative}' is not a safe relative path.");
        var path = Path.Combine(root, relative!);
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(fullRoot, StringComparison.Ordinal))
            throw new InvalidDataException($"'{relative}' leaves {root}.");
        return path;
    }
}
