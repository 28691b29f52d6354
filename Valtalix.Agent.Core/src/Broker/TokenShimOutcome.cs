/*
 * Pairs a broker response with the exit code the shim reports.
 */
using Valtalix.Desktop.Client;

namespace Valtalix.Agent.Core.Broker;

public sealed record TokenShimOutcome(BrokerResponse Response, int ExitCode);
