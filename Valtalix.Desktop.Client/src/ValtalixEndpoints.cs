namespace Valtalix.Desktop.Client;

/// <summary>
/// Where Valtalix Desktop listens. On Windows these are pipe names (the pipe's own ACL and
/// CurrentUserOnly guard them). Elsewhere a pipe is a Unix socket, and a socket file is guarded by
/// its folder: so these are absolute paths in a per-user folder only the user can open.
/// NamedPipeClientStream takes a rooted name as the socket path itself, and pipe-host refuses a
/// relative one.
/// </summary>
public static class ValtalixEndpoints
{
    /// <summary>The broker that answers hello, getToken and the other requests.</summary>
    public static string Broker => Endpoint("Valtalix.Desktop.Broker", "broker.sock");

    /// <summary>The endpoint browser hosts attach to through the agent's pipe-host.</summary>
    public static string HostAttach => Endpoint("Valtalix.Desktop.HostAttach", "host-attach.sock");

    private static string Endpoint(string pipeName, string socketName) =>
        OperatingSystem.IsWindows() ? pipeName : Path.Combine(UserSocketFolder(), socketName);

    /// <summary>
    /// The session's runtime folder where the OS gives one (XDG_RUNTIME_DIR), else the user's own
    /// temporary folder on macOS or the home folder; in it a ".valtalix" folder created owner-only
    /// (0700). Socket paths are limited to about 100 bytes, which rules out deeper folders.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private static string UserSocketFolder()
    {
        var root = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (string.IsNullOrEmpty(root) || !Path.IsPathRooted(root))
        {
            // macOS gives each user a private temporary folder; a home folder is the user's too.
            root = OperatingSystem.IsMacOS()
                ? Path.GetTempPath()
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        var folder = Path.Combine(root, ".valtalix");
        Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return folder;
    }
}
