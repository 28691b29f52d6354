using System.IO.Pipes;
using System.Net.Sockets;

namespace Valtalix.Agent.Core.PipeHost;

/// <summary>
/// The attach endpoint off Windows: a Unix socket at an absolute path. A socket file carries no
/// ACL of its own, so its folder is the access control and must be open to this user only.
/// </summary>
public static class UnixOwnerOnlyPipe
{
    private const UnixFileMode OthersAccess =
        UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
        UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;

    /// <summary>
    /// Creates the folder owner-only (0700) when it is missing and refuses one that others can
    /// open. With <paramref name="first"/> a socket another pipe-host still serves is refused; a
    /// socket file left by one that was killed is removed, since it would block the path for good.
    /// </summary>
    public static NamedPipeServerStream Create(string path, bool first)
    {
        // Windows has ACLs on the pipe itself: OwnerOnlyPipe.
        if (OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var folder = Path.GetDirectoryName(path) ?? throw new IOException(path + " has no folder.");
        Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        if ((File.GetUnixFileMode(folder) & OthersAccess) != 0)
            throw new UnauthorizedAccessException(folder + " must be open to this user only (mode 0700).");
        if (first && File.Exists(path))
        {
            if (Served(path)) throw new IOException(path + " is already served by another pipe-host.");
            File.Delete(path);
        }
        // Without FirstPipeInstance .NET replaces whatever socket file is there, even a live one.
        return new NamedPipeServerStream(path, PipeDirection.InOut, PipeHost.Instances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None));
    }

    private static bool Served(string path)
    {
        using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try { probe.Connect(new UnixDomainSocketEndPoint(path)); return true; }
        catch (SocketException) { return false; }
    }
}
