/*
 * Holds whether a target should be installed, with its action and reason.
 */
namespace Valtalix.Agent.Core.Install;

public sealed record InstallAllDecision(
    bool Install,
    string Action,
    string Reason);
