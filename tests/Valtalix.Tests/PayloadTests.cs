/*
 * Tests for payload folders: opening and damage-checking a manifest and its files, choosing and
 * checking the catalog seal, refusing unsafe relative paths, limiting writes to allowed roots, and
 * round-tripping the install receipt. Each test class gets its own temporary directory, deleted
 * again on dispose, and MakeFolder writes the shared fixture. The second class runs the
 * verify-payload command line against the same fixture and reads the JSON error it prints.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using Valtalix.Agent.Core.Install;
using Valtalix.Agent.Core.Json;
using Valtalix.Agent.Core.Manifests;
using Valtalix.Agent.Core.Security;
using Valtalix.Desktop.Client;

namespace Valtalix.Tests;

/// <summary>Payload folders, their seal, safe paths, the write policy and the receipt.</summary>
public sealed class PayloadTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("valtalix-payload-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Writes one payload file and a manifest listing it (with its real hash and size
    /// unless <paramref name="files"/> overrides the list).</summary>
    internal static void MakeFolder(string dir, string? files = null, string extra = "")
    {
        var content = Encoding.UTF8.GetBytes("payload");
        Directory.CreateDirectory(Path.Combine(dir, "bin"));
        File.WriteAllBytes(Path.Combine(dir, "bin", "Valtalix.Altium.dll"), content);
        File.WriteAllText(Path.Combine(dir, "readme.txt"), "hello");
        // The dll digest is lowercase and the readme digest uppercase, yet the intact-folder test
        // expects no problems, so digests are matched regardless of case.
        var dll = Convert.ToHexStringLower(SHA256.HashData(content));
        var readme = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("hello")));
        // The default list gives the readme no size, so size is optional per entry.
        files ??= $$"""
            [{ "path": "bin/Valtalix.Altium.dll", "sha256": "{{dll}}", "size": {{content.Length}} }, { "path": "readme.txt", "sha256": "{{readme}}" }]
            """;
        // The $$ raw string keeps single braces as literal JSON, and extra is appended after the
        // files array, so it must begin with a comma.
        File.WriteAllText(Path.Combine(dir, PayloadFolder.ManifestFileName), $$"""
            { "schema": 1, "id": "valtalix-altium-designer", "product": "altium-designer", "version": "1.0.0", "stub": false,
              "registration": { "strategy": "altium-system-extension", "hrid": "Valtalix" }, "files": {{files}} {{extra}} }
            """);
    }

    [Fact]
    public void IntactFolderHasNoProblemsAndNamesItsOwnBinaries()
    {
        MakeFolder(_dir, extra: """, "runtime": { "kind": "dotnet", "framework": ["net48", "net10.0"], "path": "bin" }""");
        var folder = PayloadFolder.Open(_dir);

        Assert.Empty(folder.Problems());
        // Only the dll under bin is reported, not readme.txt.
        Assert.Equal(["bin/Valtalix.Altium.dll"], folder.ValtalixBinaries().Select(f => f.Path));
        Assert.Equal(["net48", "net10.0"], folder.Manifest.Runtime!.Framework);
        // ManifestSha256 is the lowercase hex SHA-256 of the manifest file's raw bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(_dir, PayloadFolder.ManifestFileName)))), folder.ManifestSha256);
        Assert.Throws<InvalidDataException>(() => folder.Resolve("../readme.txt"));
        using var stream = folder.OpenFile(folder.Manifest.Files![0]);
        // Seven bytes, the length of "payload".
        Assert.Equal(7, stream.Length);
    }

    [Theory]
    [InlineData("missing", "bin/Valtalix.Altium.dll is missing")]
    [InlineData("changed", "bin/Valtalix.Altium.dll has the wrong SHA-256")]
    [InlineData("grown", "bin/Valtalix.Altium.dll has the wrong size")]
    [InlineData("unsafe", "../outside.txt is not a safe path")]
    [InlineData("expected", "Altium.SDK.dll is missing")]
    public void DamagedFolderNamesEachProblem(string damage, string problem)
    {
        // optional.dll has required set to false, so only Altium.SDK.dll is expected to be
        // reported as missing.
        MakeFolder(_dir, extra: damage == "expected" ? """, "expectedFiles": [{ "path": "Altium.SDK.dll" }, { "path": "optional.dll", "required": false }]""" : "");
        var file = Path.Combine(_dir, "bin", "Valtalix.Altium.dll");
        if (damage == "missing") File.Delete(file);
        // "PAYLOAD" keeps the 7-byte length, so only the digest differs.
        if (damage == "changed") File.WriteAllText(file, "PAYLOAD");
        // "payload!" is 8 bytes, and the test expects the size problem alone, with no separate
        // digest problem.
        if (damage == "grown") File.WriteAllText(file, "payload!");
        // The manifest is rewritten to list only the unsafe path, so no other problem can appear.
        if (damage == "unsafe") MakeFolder(_dir, """[{ "path": "../outside.txt", "sha256": "00" }]""");

        Assert.Equal([problem], PayloadFolder.Open(_dir).Problems());
    }

    /// <summary>
    /// In order: no manifest file, malformed JSON, a JSON null, no id, no files, no registration,
    /// and a framework that is a number instead of an array.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("""{ "schema": 1, "product": "altium-designer", "version": "1.0.0", "registration": { "strategy": "x" }, "files": [] }""")]
    [InlineData("""{ "schema": 1, "id": "p", "product": "altium-designer", "version": "1.0.0", "registration": { "strategy": "x" } }""")]
    [InlineData("""{ "schema": 1, "id": "p", "product": "altium-designer", "version": "1.0.0", "files": [] }""")]
    [InlineData("""{ "schema": 1, "id": "p", "product": "altium-designer", "version": "1.0.0", "registration": { "strategy": "x" }, "files": [], "runtime": { "kind": "k", "framework": 4, "path": "p" } }""")]
    public void BadManifestIsRefused(string? manifest)
    {
        if (manifest is not null) File.WriteAllText(Path.Combine(_dir, PayloadFolder.ManifestFileName), manifest);
        Assert.Throws<InvalidDataException>(() => PayloadFolder.Open(_dir));
    }

    [Theory]
    [InlineData(false, false, false, false, true)]
    [InlineData(true, false, false, false, false)]
    [InlineData(true, true, false, false, true)]
    [InlineData(false, false, true, false, false)]
    [InlineData(false, false, false, true, false)]
    public void SealIsRequiredUnlessStubUnelevatedDevRootOrUnsignedAllowed(bool stub, bool elevated, bool fixtureRoot, bool unsigned, bool required)
    {
        // A receipt-less manifest serves as the base record, and only Stub is varied.
        var manifest = InstalledPayload.FromReceipt("altium-designer", null) with { Stub = stub };
        // The rows show a seal is required unless the payload is a stub installed unelevated, or
        // the fixture root or unsigned flag is set.
        Assert.Equal(required, PayloadSeal.Required(manifest, elevated, fixtureRoot, unsigned));
    }

    [Theory]
    [InlineData(false, SignatureVerificationResult.Valid, true, SealVerdict.Missing)]
    [InlineData(true, SignatureVerificationResult.TimedOut, true, SealVerdict.TimedOut)]
    [InlineData(true, SignatureVerificationResult.Invalid, true, SealVerdict.Invalid)]
    [InlineData(true, SignatureVerificationResult.Valid, false, SealVerdict.Invalid)]
    [InlineData(true, SignatureVerificationResult.Valid, true, SealVerdict.Valid)]
    public void SealChecksSignatureThenManifestDigest(bool catalog, SignatureVerificationResult signature, bool listed, SealVerdict verdict)
    {
        MakeFolder(_dir);
        // The catalog bytes are never parsed here, because Members ignores its argument and
        // supplies the member list.
        if (catalog) File.WriteAllBytes(Path.Combine(_dir, "valtalix-payload.cat"), [0x30, 0x00]);
        var folder = PayloadFolder.Open(_dir);
        string? publisher = null;
        // Records the publisher name that Check passes, which shows whether the signature was
        // checked at all.
        Func<string, SafeFileHandle, string, TimeSpan, SignatureVerificationResult> check = (_, _, name, _) => { publisher = name; return signature; };
        // The catalog lists lowercase digests; the other entry stands for another folder's manifest.
        IReadOnlyCollection<string> Members(byte[] _) => listed ? [new string('0', 64), folder.ManifestSha256.ToUpperInvariant()] : [new string('0', 64)];

        // The uppercase digest still gives Valid, so catalog members are compared regardless of
        // case.
        Assert.Equal(verdict, PayloadSeal.Check(folder, "Valtalix Inc", TimeSpan.FromSeconds(1), check, Members));
        // With no catalog, Check returns Missing before the signature delegate runs.
        Assert.Equal(catalog ? "Valtalix Inc" : null, publisher);
    }

    /// <summary>
    /// Cases: empty, rooted, UNC, drive-absolute, drive-relative, a colon stream suffix, parent
    /// steps with either separator, a doubled separator, a dot segment, a trailing dot and a
    /// segment with a trailing space.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData(@"\\server\share\x.dll")]
    [InlineData(@"C:\Windows\x.dll")]
    [InlineData("C:x.dll")]
    [InlineData("a.dll:stream")]
    [InlineData("../x.dll")]
    [InlineData(@"bin\..\..\x.dll")]
    [InlineData("bin//x.dll")]
    [InlineData("bin/./x.dll")]
    [InlineData("bin/x.dll.")]
    [InlineData("bin /x.dll")]
    public void UnsafeRelativePathsAreRefused(string path)
    {
        Assert.False(SafePaths.IsSafeRelativePath(path));
        Assert.Throws<InvalidDataException>(() => SafePaths.Inside(_dir, path));
    }

    [Fact]
    public void SafePathStaysInsideItsRoot()
    {
        Assert.True(SafePaths.IsSafeRelativePath("bin/Valtalix.Altium.dll"));
        // A safe path resolves to the plain combination with the root.
        Assert.Equal(Path.Combine(_dir, "1.2.0"), SafePaths.Inside(_dir, "1.2.0"));
    }

    [Fact]
    public void WritePolicyRefusesPathsOutsideItsRoots()
    {
        var root = Path.Combine(_dir, "root");
        var policy = new WritePolicy([root, Path.Combine(_dir, "other")]);

        // A root itself is writable, not only paths below it.
        policy.Demand(root);
        policy.Demand(Path.Combine(root, "sub", "file.dll"));
        // "rootless" starts with the same text as "root" but is refused, so containment is judged
        // by whole path segments.
        Assert.Throws<UnauthorizedAccessException>(() => policy.Demand(Path.Combine(_dir, "rootless", "file.dll")));
        // The ".." is resolved before checking, which puts this path outside root.
        Assert.Throws<UnauthorizedAccessException>(() => policy.Demand(Path.Combine(root, "..", "file.dll")));
        Assert.Throws<UnauthorizedAccessException>(() => policy.Demand(_dir));
        // A volume root is refused as an allowed root when the policy is built.
        Assert.Throws<InvalidDataException>(() => new WritePolicy([root, Path.GetPathRoot(_dir)!]));
    }

    [Fact]
    public void ReceiptIsWrittenAndReadBack()
    {
        // Uninstall drops one OrCAD id and writes the receipt back while another install still uses it.
        File.WriteAllText(Path.Combine(_dir, "a.tcl"), "x");
        // The receipt lists one file with an uppercase digest and size 1, and two install ids.
        var receipt = new InstallReceipt("valtalix-orcad-capture", "1.0.0",
            [new PayloadFile("a.tcl", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("x"))), 1)], "2.0.0", true, ["one", "two"]);
        File.WriteAllText(Path.Combine(_dir, ".valtalix-receipt.json"), JsonSerializer.Serialize(receipt));
        var manifest = InstalledPayload.FromReceipt("orcad-capture", receipt);

        // Returns false because install "two" still uses the payload, so the files stay and the
        // receipt is rewritten without "one".
        Assert.False(new Uninstall(new WritePolicy([_dir])).RemoveReceiptListedFiles(_dir, manifest, "one"));

        var read = new Verify().ReadReceipt(_dir)!;
        Assert.Equal(["two"], read.InstallIds);
        Assert.Equal(receipt.Files, read.Files);
        Assert.Equal((receipt.PayloadId, receipt.Version, receipt.AgentVersion), (read.PayloadId, read.Version, read.AgentVersion));
        // The receipt still matches because a.tcl is untouched and its digest agrees.
        Assert.True(new Verify().ReceiptMatches(_dir, manifest));
        // A manifest built from a receipt takes its id and version from the receipt.
        Assert.Equal(("valtalix-orcad-capture", "1.0.0"), (manifest.Id, manifest.Version));
    }
}

/// <summary>
/// Tests in the same xUnit collection never run in parallel with each other.
/// </summary>
[Collection("Cli")]
public sealed class VerifyPayloadCliTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("valtalix-verify-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData("good", "unsupported")]
    [InlineData("damaged", "payload_damaged")]
    [InlineData("invalid", "payload_invalid")]
    [InlineData("relative", "invalid_args")]
    public async Task VerifyPayloadReportsTheFolderState(string state, string code)
    {
        PayloadTests.MakeFolder(_dir);
        if (state == "damaged") File.Delete(Path.Combine(_dir, "readme.txt"));
        // "{}" parses as JSON but lacks every required field, so the manifest is invalid rather
        // than damaged.
        if (state == "invalid") File.WriteAllText(Path.Combine(_dir, PayloadFolder.ManifestFileName), "{}");

        // A relative --dir is refused as invalid arguments before the folder is read.
        var (exit, stdout, _) = await CliRunner.RunAsync("verify-payload", "--dir", state == "relative" ? "payload" : _dir);

        // Off Windows an intact folder passes every payload check and then stops at the signature
        // check, which needs Authenticode.
        Assert.Equal(5, exit);
        // Every state asserts the same exit code, so only the error code in the JSON output tells
        // the states apart.
        Assert.Equal(code, JsonDocument.Parse(stdout).RootElement.GetProperty("error").GetProperty("code").GetString());
    }
}
