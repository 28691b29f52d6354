namespace Valtalix.Agent.Core.Install;

/// <summary>
/// Replaces by renaming the source over the destination, which is atomic on one volume: a reader
/// sees the old file or the new one, never a mix.
/// </summary>
public sealed class PortableAtomicReplacer : IAtomicReplacer
{
    public void Replace(string source, string destination) =>
        File.Move(source, destination, overwrite: true);
}
