/*
 * Starts an elevated process from an argument list, asynchronously and with cancellation.
 */
namespace Valtalix.Agent.Core.Elevation;

public interface IElevator
{
    Task<ElevatedProcess> ElevateAsync(
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken = default);
}
