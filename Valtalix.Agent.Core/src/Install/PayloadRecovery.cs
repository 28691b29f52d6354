namespace Valtalix.Agent.Core.Install;

/// <summary>
/// Undoes what an interrupted <see cref="InstallTransaction"/> left beside a payload folder. The
/// two share this layout of sibling folders, so a process that died at any step can be rolled back
/// by the next one:
/// <list type="bullet">
/// <item><c>{folder}.valtalix-staging</c>: scratch space (new files, the backup being copied);
/// never holds the only copy of anything, so it is simply deleted. Its <c>.valtalix-live</c> file
/// is held open by the running transaction, so a plan in another process leaves that one alone.</item>
/// <item><c>{folder}.valtalix-backup</c>: the complete previous folder, renamed into place only
/// once the copy is whole. While it exists the transaction has not committed, so the folder is
/// replaced by it; a backup holding only <c>.valtalix-absent</c> means there was no folder before.</item>
/// </list>
/// </summary>
public static class PayloadRecovery
{
    internal const string AbsentMarker = ".valtalix-absent";
    internal const string LiveMarker = ".valtalix-live";

    internal static string StagingFor(string directory) => Path.TrimEndingDirectorySeparator(directory) + ".valtalix-staging";

    internal static string BackupFor(string directory) => Path.TrimEndingDirectorySeparator(directory) + ".valtalix-backup";

    /// <summary>
    /// Restores the folder from its backup when a transaction did not commit, and clears staging.
    /// Safe to repeat: each step leaves a state the next call can finish.
    /// </summary>
    public static void Recover(string directory)
    {
        var staging = StagingFor(directory);
        if (IsLive(staging)) return;
        var backup = BackupFor(directory);
        if (Directory.Exists(backup))
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
            if (File.Exists(Path.Combine(backup, AbsentMarker))) Directory.Delete(backup, recursive: true);
            else Directory.Move(backup, directory);
        }
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
    }

    /// <summary>Whether a transaction is still running: its marker cannot be opened exclusively.</summary>
    private static bool IsLive(string staging)
    {
        var marker = Path.Combine(staging, LiveMarker);
        if (!File.Exists(marker)) return false;
        try
        {
            using (new FileStream(marker, FileMode.Open, FileAccess.Read, FileShare.None)) return false;
        }
        catch (IOException)
        {
            return true;
        }
    }
}
