/*
 * Single check of whether any of the given paths has an external lock.
 */
namespace Valtalix.Agent.Core.Processes;

public interface IFileLockProbe
{
    bool HasExternalLock(IEnumerable<string> paths);
}
