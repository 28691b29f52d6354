/*
 * A lock probe that reports no external lock for any paths.
 */
namespace Valtalix.Agent.Core.Processes;
public sealed class NoopFileLockProbe:IFileLockProbe
{
 public bool HasExternalLock(IEnumerable<string> paths)=>false;
}
