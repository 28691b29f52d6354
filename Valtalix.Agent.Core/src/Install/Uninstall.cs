/*
 * Removes an installed payload folder in one of two ways, each checked against the folder's
 * receipt and the payload manifest. The first deletes the whole folder only when every file in it
 * is listed by the manifest or the receipt, is the receipt or extension XML itself, or is a .pdb
 * or .log file. The second deletes only the receipt-listed files whose SHA-256 still matches,
 * keeps the receipt while other install ids still reference it, and then clears the empty folders.
 * WriteReceipt replaces the receipt through a staging file, and HashMatches does the hash check.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Valtalix.Agent.Core.Json;
using Valtalix.Agent.Core.Manifests;

namespace Valtalix.Agent.Core.Install;

public sealed class Uninstall
{
    private readonly WritePolicy _policy;

    public Uninstall(WritePolicy policy)
    {
        _policy = policy;
    }

    public bool RemoveAltiumFolder(string payloadDirectory, PayloadManifest manifest)
    {
        // A folder that does not exist counts as already removed.
        _policy.Demand(payloadDirectory);
        if (!Directory.Exists(payloadDirectory))
            return true;

        var receipt = new Verify().ReadReceipt(payloadDirectory);
        // A missing receipt, or a receipt for another payload id, leaves the folder in place.
        if (receipt is null || !string.Equals(receipt.PayloadId, manifest.Id, StringComparison.Ordinal))
            return false;

        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".valtalix-receipt.json",
            "AltiumSystemExtension.xml"
        };
        foreach (var file in manifest.Files.Concat(receipt.Files))
        {
            // A rooted path or a ".." segment in any listed entry makes the whole removal refuse
            // before any file on disk is examined.
            if (Path.IsPathRooted(file.Path) || file.Path.Split('/', '\\').Contains(".."))
                return false;
            allowed.Add(file.Path.Replace('\\', '/'));
        }

        foreach (var item in Directory.EnumerateFiles(payloadDirectory, "*", SearchOption.AllDirectories))
        {
            // Paths are compared with forward slashes and without regard to case, so "Bin\A.dll"
            // on disk matches a listed "bin/A.dll".
            var rel = Path.GetRelativePath(payloadDirectory, item).Replace('\\', '/');
            if (!allowed.Contains(rel)
                && !rel.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)
                && !rel.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                return false;
        }

        Directory.Delete(payloadDirectory, recursive: true);
        return true;
    }

    public bool RemoveReceiptListedFiles(
        string payloadDirectory,
        PayloadManifest manifest,
        string? removeInstallId = null)
    {
        _policy.Demand(payloadDirectory);
        var receiptPath = Path.Combine(payloadDirectory, ".valtalix-receipt.json");
        if (!File.Exists(receiptPath))
            return true;

        var receipt = JsonSerializer.Deserialize<InstallReceipt>(File.ReadAllText(receiptPath))
            ?? throw new InvalidDataException("Invalid Valtalix receipt.");

        if (!string.Equals(receipt.PayloadId, manifest.Id, StringComparison.Ordinal))
            throw new InvalidDataException("Valtalix receipt belongs to another payload.");

        // Example: ids [a, b] with removeInstallId a leave [b], so the receipt is rewritten with
        // [b] and no file is deleted. When no id is given, removal goes ahead whatever ids the
        // receipt holds.
        var remainingInstallIds = removeInstallId is null
            ? receipt.InstallIds ?? Array.Empty<string>()
            : (receipt.InstallIds ?? Array.Empty<string>())
                .Where(id => !string.Equals(id, removeInstallId, StringComparison.Ordinal))
                .ToArray();

        if (removeInstallId is not null && remainingInstallIds.Length > 0)
        {
            WriteReceipt(
                receiptPath,
                receipt with { InstallIds = remainingInstallIds });
            return false;
        }

        var complete = true;
        foreach (var file in receipt.Files)
        {
            // Unsafe paths and files whose hash has changed are kept, so edited files survive,
            // while a listed file that is already gone counts as removed.
            if (!SafePaths.IsSafeRelativePath(file.Path))
            {
                complete = false;
                continue;
            }

            var target = Path.Combine(payloadDirectory, file.Path);
            _policy.Demand(target);
            if (!File.Exists(target))
                continue;
            if (!HashMatches(target, file.Sha256))
            {
                complete = false;
                continue;
            }

            File.Delete(target);
        }

        // The receipt is kept if anything was skipped or a listed file still exists, so that it
        // still describes what remains.
        if (!complete || receipt.Files.Any(file =>
                SafePaths.IsSafeRelativePath(file.Path)
                && File.Exists(Path.Combine(payloadDirectory, file.Path))))
        {
            return false;
        }

        File.Delete(receiptPath);
        // Subfolders left empty count as nothing; the longest paths go first, so children before parents.
        foreach (var folder in Directory.EnumerateDirectories(payloadDirectory, "*", SearchOption.AllDirectories).OrderByDescending(folder => folder.Length).ToArray())
            if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        if (!Directory.EnumerateFileSystemEntries(payloadDirectory).Any())
            Directory.Delete(payloadDirectory);

        return true;
    }

    internal static bool HashMatches(string path, string sha256)
    {
        using var stream = File.OpenRead(path);
        return string.Equals(
            Convert.ToHexString(SHA256.HashData(stream)),
            sha256,
            StringComparison.OrdinalIgnoreCase);
    }

    internal static void WriteReceipt(string receiptPath, InstallReceipt receipt)
    {
        // A unique staging name opened with CreateNew cannot clash with another writer, and
        // flushing to disk before the move means the receipt is only ever replaced by a complete
        // file.
        var staging = $"{receiptPath}.staging-{Guid.NewGuid():N}";
        using (var stream = new FileStream(
            staging,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None))
        using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false), leaveOpen: true))
        {
            writer.Write(JsonSerializer.Serialize(receipt));
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }

        File.Move(staging, receiptPath, overwrite: true);
    }
}
