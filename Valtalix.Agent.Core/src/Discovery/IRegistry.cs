/*
 * Reads registry subkeys and values by path, with a view32 flag defaulting to false.
 */
namespace Valtalix.Agent.Core.Discovery;

public interface IRegistry
{
    IEnumerable<string> SubKeys(string path, bool view32 = false);
    string? GetValue(string path, string name, bool view32 = false);
}
