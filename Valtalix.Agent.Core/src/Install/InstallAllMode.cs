/*
 * Two install-all modes, FirstRun and Update; no other values exist.
 */
namespace Valtalix.Agent.Core.Install;

public enum InstallAllMode
{
    FirstRun,
    Update
}
