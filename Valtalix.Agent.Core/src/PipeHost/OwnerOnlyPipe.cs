using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Valtalix.Agent.Core.PipeHost;

/// <summary>
/// The Windows attach pipe: its ACL names only the user pipe-host runs as, so no other account
/// (and no service or administrator acting as one) can attach and read the browser's messages.
/// </summary>
[SupportedOSPlatform("windows")]
public static class OwnerOnlyPipe
{
    /// <summary>
    /// With <paramref name="first"/> the pipe must not exist yet (FILE_FLAG_FIRST_PIPE_INSTANCE):
    /// a pipe someone else created first, with an ACL of their choosing, is refused instead of
    /// joined. Later instances for the next host join the pipe this process claimed.
    /// </summary>
    public static NamedPipeServerStream Create(string name, bool first)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User ?? throw new InvalidOperationException("The current user has no SID.");
        var security = new PipeSecurity();
        security.SetOwner(user);
        // Protected: nothing is inherited, so the user's rule is the only one.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, PipeHost.Instances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None), 0, 0, security);
    }
}
