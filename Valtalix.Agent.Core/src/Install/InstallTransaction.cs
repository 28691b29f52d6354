using System.Security.Cryptography;
using System.Text.Json;
using Valtalix.Agent.Core.Elevation;
using Valtalix.Agent.Core.Json;
using Valtalix.Agent.Core.Manifests;

namespace Valtalix.Agent.Core.Install;

/// <summary>
/// Puts a payload into its folder as one all-or-nothing step: the new files are written and
/// hash-checked in staging, the previous folder is copied aside, the files are swapped in, the host
/// registration runs, and the receipt is written last. Until the backup is deleted (the commit)
/// any failure, or a crash followed by <see cref="PayloadRecovery.Recover"/>, puts the previous
/// folder back exactly as it was. Every write is asked of the <see cref="WritePolicy"/> first.
/// </summary>
public sealed class InstallTransaction(IAtomicReplacer replacer, WritePolicy policy)
{
    private const string ReceiptName = ".valtalix-receipt.json";

    /// <param name="files">Each manifest file with a stream of its bytes; every stream is disposed here.</param>
    /// <param name="register">Registers the payload with its host once its files are in place.</param>
    /// <param name="undoRegister">Undoes <paramref name="register"/> when a later step fails; may be
    /// null when the registration lives inside the folder (it is rolled back with it).</param>
    /// <param name="registered">Recorded in the receipt; false marks a stub left unregistered on purpose.</param>
    /// <param name="blocker">Why the entry is left out (e.g. "stub"); when set, <paramref name="register"/> is not run.</param>
    /// <param name="installId">The OrCAD installation sharing this payload, added to the ids already recorded.</param>
    /// <param name="protect">Locks the folder down to Administrators (elevated install on a real Windows system).</param>
    public void Install(
        PayloadManifest manifest,
        IEnumerable<(PayloadFile File, Stream Content)> files,
        string directory,
        string agentVersion,
        Action register,
        Action? undoRegister,
        bool registered,
        string? blocker,
        string? installId,
        bool protect)
    {
        PayloadRecovery.Recover(directory);
        var previous = ReadPreviousReceipt(directory, manifest);
        var staging = PayloadRecovery.StagingFor(directory);
        var backup = PayloadRecovery.BackupFor(directory);
        policy.Demand(staging);
        policy.Demand(backup);
        policy.Demand(directory);
        var registerRan = false;
        FileStream? live = null;
        try
        {
            var incoming = Path.Combine(staging, "files");
            CreateDirectory(staging, protect);
            live = new FileStream(Path.Combine(staging, PayloadRecovery.LiveMarker), FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var staged = new List<(PayloadFile File, string Path)>();
            foreach (var (file, content) in files)
            {
                using (content) staged.Add((file, Stage(file, content, incoming)));
            }

            // The backup is copied in staging and renamed into place only when whole: a backup that
            // exists is always complete, which is what lets recovery trust it.
            var copy = Path.Combine(staging, "backup");
            if (Directory.Exists(directory)) CopyTree(directory, copy);
            else
            {
                Directory.CreateDirectory(copy);
                File.WriteAllBytes(Path.Combine(copy, PayloadRecovery.AbsentMarker), []);
            }
            Directory.Move(copy, backup);

            CreateDirectory(directory, protect);
            foreach (var (file, source) in staged)
            {
                var target = SafePaths.Inside(directory, file.Path);
                policy.Demand(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target)) replacer.Replace(source, target);
                else File.Move(source, target);
            }
            // Files of the previous payload that this one no longer has would otherwise stay behind
            // unlisted, and uninstall refuses a folder holding unlisted files.
            var current = new HashSet<string>(manifest.Files!.Select(file => Normalize(file.Path)), StringComparer.OrdinalIgnoreCase);
            foreach (var old in previous?.Files ?? [])
            {
                if (!SafePaths.IsSafeRelativePath(old.Path) || current.Contains(Normalize(old.Path))) continue;
                var target = SafePaths.Inside(directory, old.Path);
                policy.Demand(target);
                if (File.Exists(target)) File.Delete(target);
            }

            if (blocker is null)
            {
                registerRan = true;
                register();
            }

            var installIds = (previous?.InstallIds ?? []).Append(installId).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
            // Written as Uninstall rewrites it: default serializer options, staged and renamed so a
            // crash never leaves half a receipt.
            var receipt = Path.Combine(directory, ReceiptName);
            policy.Demand(receipt);
            Uninstall.WriteReceipt(receipt, new InstallReceipt(
                manifest.Id!, manifest.Version!, manifest.Files!, agentVersion, registered,
                installIds.Length == 0 ? null : installIds));
        }
        catch
        {
            live?.Dispose();
            PayloadRecovery.Recover(directory);
            if (registerRan) undoRegister?.Invoke();
            throw;
        }

        // The commit: once the backup is gone, recovery leaves the new folder alone.
        Directory.Delete(backup, recursive: true);
        live.Dispose();
        Directory.Delete(staging, recursive: true);
    }

    /// <summary>The receipt already there, for its install ids and old files; only if it is this payload's.</summary>
    private static InstallReceipt? ReadPreviousReceipt(string directory, PayloadManifest manifest)
    {
        try
        {
            var receipt = new Verify().ReadReceipt(directory);
            return receipt is not null && receipt.PayloadId == manifest.Id ? receipt : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes one file into staging and refuses it unless its SHA-256 is the manifest's.</summary>
    private string Stage(PayloadFile file, Stream content, string incoming)
    {
        var target = SafePaths.Inside(incoming, file.Path);
        policy.Demand(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = content.Read(buffer)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                output.Write(buffer, 0, read);
            }
            output.Flush(flushToDisk: true);
        }
        if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{file.Path} does not match the SHA-256 in the payload manifest; nothing was installed.");
        return target;
    }

    /// <summary>With protect on Windows the folder is created (or repaired) owned by Administrators,
    /// so files written into it inherit rights only Administrators and SYSTEM can change.</summary>
    private static void CreateDirectory(string directory, bool protect)
    {
        if (protect && OperatingSystem.IsWindows()) ValtalixProgramData.Ensure(directory);
        else Directory.CreateDirectory(directory);
    }

    private static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var folder in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, folder)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)));
    }

    private static string Normalize(string path) => path.Replace('\\', '/');
}
