/*
 * Single contract for producing the tool installations found by discovery.
 */
namespace Valtalix.Agent.Core.Discovery;

public interface IToolDiscovery
{
    IEnumerable<ToolInstallation> Discover();
}
