/*
 * Reads the install receipt kept in a payload folder and checks that the folder still matches it.
 * ReceiptMatches requires the receipt's payload id to equal the manifest id, and requires every
 * listed file to pass the path check, to exist and to have the recorded SHA-256, with hex case
 * ignored. A receipt that lists no files matches.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Valtalix.Agent.Core.Json;
using Valtalix.Agent.Core.Manifests;

namespace Valtalix.Agent.Core.Install;

public sealed class Verify
{
    public InstallReceipt? ReadReceipt(string payloadDirectory)
    {
        var receipt = Path.Combine(payloadDirectory, ".valtalix-receipt.json");
        return File.Exists(receipt)
            ? JsonSerializer.Deserialize<InstallReceipt>(File.ReadAllText(receipt))
            : null;
    }

    public bool ReceiptMatches(string payloadDirectory, PayloadManifest manifest)
    {
        var receipt = ReadReceipt(payloadDirectory);
        if (receipt is null || receipt.PayloadId != manifest.Id)
            return false;

        return receipt.Files.All(file =>
        {
            if (!SafePaths.IsSafeRelativePath(file.Path))
                return false;
            var target = Path.Combine(payloadDirectory, file.Path);
            if (!File.Exists(target))
                return false;
            using var stream = File.OpenRead(target);
            return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), file.Sha256, StringComparison.OrdinalIgnoreCase);
        });
    }
}
