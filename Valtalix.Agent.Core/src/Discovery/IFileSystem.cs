/*
 * Abstracts file checks and subdirectory listing so discovery can use a substitute.
 */
namespace Valtalix.Agent.Core.Discovery;

public interface IFileSystem
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    IEnumerable<string> EnumerateDirectories(string path);
}
