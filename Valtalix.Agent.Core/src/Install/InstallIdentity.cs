using System.Security.Cryptography;
using System.Text;

namespace Valtalix.Agent.Core.Install;

/// <summary>
/// Install ids can be paths (OrCAD) that must not travel on command lines, in pipe names or in lock
/// file names; the opaque id is a stable digest of the raw id, so the same installation always gets
/// the same opaque id and Cli can match either form.
/// </summary>
public static class InstallIdentity
{
    /// <summary>The first 32 lower-case hex digits of the SHA-256 of the UTF-8 id.</summary>
    public static string OpaqueId(string id) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..32];
}
