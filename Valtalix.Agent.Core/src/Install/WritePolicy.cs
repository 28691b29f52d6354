namespace Valtalix.Agent.Core.Install;

/// <summary>
/// The folders one operation may change. Every write and delete asks <see cref="Demand"/> first, so
/// a path built from bad data (a manifest, a receipt, the registry) cannot reach anything else.
/// </summary>
public sealed class WritePolicy
{
    // Windows paths compare without case; elsewhere two names differing in case are two files.
    private static readonly StringComparison Comparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private readonly string[] _roots;

    /// <summary>
    /// Throws <see cref="InvalidDataException"/> for an empty root or a volume root, which would
    /// allow every write on the disk.
    /// </summary>
    public WritePolicy(IEnumerable<string> allowedRoots)
    {
        _roots = allowedRoots.Select(root =>
        {
            if (string.IsNullOrWhiteSpace(root))
                throw new InvalidDataException("An allowed write root is empty.");
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            if (Path.GetPathRoot(full) is { } volume && string.Equals(Path.TrimEndingDirectorySeparator(volume), full, Comparison))
                throw new InvalidDataException($"The allowed write root {root} is a whole volume.");
            return full;
        }).ToArray();
    }

    /// <summary>
    /// Throws <see cref="UnauthorizedAccessException"/> unless <paramref name="path"/> is an allowed
    /// root or lies under one.
    /// </summary>
    public void Demand(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        foreach (var root in _roots)
        {
            if (string.Equals(full, root, Comparison)
                || full.StartsWith(root + Path.DirectorySeparatorChar, Comparison))
                return;
        }
        throw new UnauthorizedAccessException($"Valtalix may not change {path}: it is outside the folders this operation changes.");
    }
}
