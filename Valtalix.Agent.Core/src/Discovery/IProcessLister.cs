/*
 * Supplies the process images to inspect, as one enumerable sequence.
 */
namespace Valtalix.Agent.Core.Discovery;

public interface IProcessLister
{
    IEnumerable<ProcessImage> List();
}
