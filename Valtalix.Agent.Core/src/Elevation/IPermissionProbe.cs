/*
 * Reports whether a given directory can be written, as a boolean check.
 */
namespace Valtalix.Agent.Core.Elevation;

public interface IPermissionProbe
{
    bool CanWrite(string directory);
}
