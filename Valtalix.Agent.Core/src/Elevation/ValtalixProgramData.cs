using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Valtalix.Agent.Core.Elevation;

/// <summary>
/// The shared <c>ProgramData\Valtalix</c> folder. Capture loads code from it into every user's
/// session, so on Windows it must be owned by Administrators and writable only by Administrators and
/// SYSTEM; ProgramData's own inherited rights would let any user add files there.
/// </summary>
public static class ValtalixProgramData
{
    /// <summary>
    /// Whether <c>Valtalix</c> can be created under <paramref name="programData"/> with Administrators
    /// as its owner, tried with a throwaway folder carrying the same protection. Off Windows there is
    /// no such owner, so being able to create it is enough.
    /// </summary>
    public static bool CanCreateProtected(string programData)
    {
        if (!OperatingSystem.IsWindows())
            return new DryRunPermissionProbe().CanWrite(Path.Combine(programData, "Valtalix"));
        var probe = Path.Combine(programData, ".valtalix-probe-" + Guid.NewGuid().ToString("N"));
        try
        {
            new DirectoryInfo(probe).Create(ProtectedSecurity());
            Directory.Delete(probe);
            return true;
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException or PrivilegeNotHeldException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Creates <paramref name="directory"/> protected, or repairs its owner and rights when anyone
    /// but Administrators and SYSTEM could change it. A repair this process may not make throws
    /// <see cref="InvalidDataException"/>: the folder is not used while others can write it.
    /// </summary>
    public static void Ensure(string directory)
    {
        // Off Windows there is no Administrators owner to give it; the install creates the folder
        // as it writes.
        if (!OperatingSystem.IsWindows())
            return;
        var info = new DirectoryInfo(directory);
        if (!info.Exists)
        {
            info.Create(ProtectedSecurity());
            return;
        }
        if (IsProtected(info.GetAccessControl()))
            return;
        try
        {
            info.SetAccessControl(ProtectedSecurity());
        }
        catch (Exception error) when (error is UnauthorizedAccessException or PrivilegeNotHeldException or InvalidOperationException)
        {
            throw new InvalidDataException(
                directory + " can be changed by users other than Administrators; run the Valtalix installer as an administrator to repair it.", error);
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool IsProtected(DirectorySecurity security)
    {
        // Any of these lets the holder add, replace or remove what Capture loads, or take the folder over.
        const FileSystemRights WriteRights =
            FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteAttributes
            | FileSystemRights.WriteExtendedAttributes | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles
            | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !IsTrusted(owner))
            return false;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // CREATOR OWNER counts as untrusted too: whoever created a child would control it.
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & WriteRights) != 0
                && !(rule.IdentityReference is SecurityIdentifier sid && IsTrusted(sid)))
                return false;
        }
        return true;
    }

    [SupportedOSPlatform("windows")]
    private static bool IsTrusted(SecurityIdentifier sid) =>
        sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.IsWellKnown(WellKnownSidType.LocalSystemSid);

    /// <summary>
    /// Owner Administrators; inheritance from ProgramData cut; full control for Administrators and
    /// SYSTEM, read and execute for Users, for the folder and everything below it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static DirectorySecurity ProtectedSecurity()
    {
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

        var security = new DirectorySecurity();
        security.SetOwner(administrators);
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }
}
