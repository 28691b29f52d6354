namespace Valtalix.Agent.Core.Install;

/// <summary>
/// A failed replace must not leave destination partly written.
/// </summary>
public interface IAtomicReplacer
{
    /// <summary>
    /// Atomically replace <paramref name="destination"/> with contents of <paramref name="source"/>.
    /// </summary>
    void Replace(string source, string destination);
}
