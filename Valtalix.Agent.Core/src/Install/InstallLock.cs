namespace Valtalix.Agent.Core.Install;

/// <summary>
/// One lock per id across processes: an exclusive handle on a lock file named by the opaque id.
/// The operating system drops the handle when a process dies, so a crash never leaves the lock held.
/// </summary>
public static class InstallLock
{
    /// <summary>
    /// False when another holder has the lock (the handle is then null). Dispose the handle to release.
    /// </summary>
    public static bool TryAcquire(string id, out IDisposable? handle)
    {
        var folder = Path.Combine(Path.GetTempPath(), "valtalix-locks");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, InstallIdentity.OpaqueId(id) + ".lock");
        try
        {
            // FileShare.None is enforced by Windows and, on Unix, by .NET's advisory lock on the
            // open file; both refuse a second holder, in this process or another.
            handle = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            handle = null;
            return false;
        }
    }
}
