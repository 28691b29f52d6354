/*
 * Four outcomes of a seal check, including a distinct timed-out result.
 */
namespace Valtalix.Agent.Core.Security;

public enum SealVerdict
{
    Valid,
    Missing,
    Invalid,
    TimedOut,
}
