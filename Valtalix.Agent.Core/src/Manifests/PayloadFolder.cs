using System.Security.Cryptography;
using System.Text.Json;
using Valtalix.Agent.Core.Install;

namespace Valtalix.Agent.Core.Manifests;

/// <summary>
/// An extracted extension download: the manifest <see cref="ManifestFileName"/>, the files it lists
/// and, when sealed, the catalog <c>valtalix-payload.cat</c> that lists the manifest's SHA-256. The
/// manifest names every file with its hash, so sealing the manifest seals the whole folder.
/// </summary>
public sealed class PayloadFolder
{
    public const string ManifestFileName = "valtalix-payload.json";

    private PayloadFolder(string directory, PayloadManifest manifest, string manifestSha256)
    {
        Directory = directory;
        Manifest = manifest;
        ManifestSha256 = manifestSha256;
    }

    /// <summary>The folder as a full path, so an elevated child is handed the same folder.</summary>
    public string Directory { get; }

    public PayloadManifest Manifest { get; }

    /// <summary>Lowercase hex SHA-256 of the manifest file's bytes, as the seal catalog lists it.</summary>
    public string ManifestSha256 { get; }

    /// <summary>
    /// Reads the manifest. A missing or unreadable manifest, or one without id, product, version,
    /// files or registration, throws <see cref="InvalidDataException"/>; read errors stay <see cref="IOException"/>.
    /// </summary>
    public static PayloadFolder Open(string directory)
    {
        // An empty name is a folder without the manifest, not a bad argument to GetFullPath.
        if (directory.Length == 0) throw new InvalidDataException($"An empty payload folder name has no {ManifestFileName}.");
        var full = Path.GetFullPath(directory);
        var path = Path.Combine(full, ManifestFileName);
        if (!File.Exists(path))
            throw new InvalidDataException($"{full} has no {ManifestFileName}.");

        // The bytes are hashed and parsed from one read, so the digest belongs to the manifest used.
        var bytes = File.ReadAllBytes(path);
        PayloadManifest? manifest;
        try { manifest = JsonSerializer.Deserialize(bytes, PayloadJsonContext.Default.PayloadManifest); }
        catch (JsonException error) { throw new InvalidDataException($"{ManifestFileName} is not a valid manifest: {error.Message}", error); }

        if (manifest is null
            || string.IsNullOrWhiteSpace(manifest.Id)
            || string.IsNullOrWhiteSpace(manifest.Product)
            || string.IsNullOrWhiteSpace(manifest.Version)
            || manifest.Files is null
            || manifest.Registration is null)
            throw new InvalidDataException($"{ManifestFileName} lacks its id, product, version, files or registration.");

        return new PayloadFolder(full, manifest, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    /// <summary>
    /// What is wrong with the folder: each listed file that has an unsafe path, is missing, or whose
    /// size or SHA-256 differs, and each required expected file that is absent. Empty when intact.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        var problems = new List<string>();
        foreach (var file in Manifest.Files!)
        {
            if (!SafePaths.IsSafeRelativePath(file.Path)) { problems.Add($"{file.Path} is not a safe path"); continue; }
            var path = Path.Combine(Directory, file.Path);
            if (!File.Exists(path)) { problems.Add($"{file.Path} is missing"); continue; }
            // The size is optional; when given it is checked before the file is hashed.
            if (file.Size is { } size && new FileInfo(path).Length != size) { problems.Add($"{file.Path} has the wrong size"); continue; }
            if (!Uninstall.HashMatches(path, file.Sha256))
                problems.Add($"{file.Path} has the wrong SHA-256");
        }
        foreach (var expected in Manifest.ExpectedFiles ?? [])
        {
            if (!SafePaths.IsSafeRelativePath(expected.Path)) problems.Add($"{expected.Path} is not a safe path");
            else if (expected.Required && !File.Exists(Path.Combine(Directory, expected.Path))) problems.Add($"{expected.Path} is missing");
        }
        return problems;
    }

    /// <summary>
    /// The listed .dll and .exe files whose name starts with "Valtalix": ours, so each must carry
    /// Valtalix's own signature. Other listed binaries are covered by the seal alone.
    /// </summary>
    public IEnumerable<PayloadFile> ValtalixBinaries() =>
        Manifest.Files!.Where(file =>
        {
            var name = file.Path.Split('/', '\\')[^1];
            return name.StartsWith("valtalix", StringComparison.OrdinalIgnoreCase)
                && (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        });

    /// <summary>A path inside the folder; an unsafe relative path throws <see cref="InvalidDataException"/>.</summary>
    public string Resolve(string relativePath) => SafePaths.Inside(Directory, relativePath);

    /// <summary>A read stream over one listed file; other writers are kept out while it is open.</summary>
    public Stream OpenFile(PayloadFile file) =>
        new FileStream(Resolve(file.Path), FileMode.Open, FileAccess.Read, FileShare.Read);
}
