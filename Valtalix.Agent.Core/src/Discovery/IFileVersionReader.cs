/*
 * Reads a version string for a file path, or null when none.
 */
namespace Valtalix.Agent.Core.Discovery;

public interface IFileVersionReader
{
    string? GetVersion(string path);
}
