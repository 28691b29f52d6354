using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;

namespace Valtalix.Agent.Core.Security;

using Valtalix.Agent.Core.Manifests;
using Valtalix.Desktop.Client;
using Microsoft.Win32.SafeHandles;

/// <summary>Decides whether an extension download is really from Valtalix:
/// its catalog must be validly signed and must list the digest of the
/// download's manifest.</summary>
public static class PayloadSeal
{
    public const string MissingMessage =
        "The extension download is not sealed by Valtalix (it has no valtalix-payload.cat). " +
        "Nothing was installed.";
    public const string InvalidMessage =
        "The extension download is not validly signed by Valtalix. Nothing was installed.";
    public const string TimedOutMessage =
        "The extension download could not be checked in time: Windows did not finish checking its " +
        "signature (it may need the network to check the certificate). Check the connection and try again.";

    /// <summary>
    /// Upper bound on the catalog: 4 MiB = 4,194,304 bytes. It is checked before the whole file is
    /// read into memory.
    /// </summary>
    private const int MaxCatalogBytes = 4 * 1024 * 1024;
    private const string SignedDataOid = "1.2.840.113549.1.7.2";
    private const string CtlOid = "1.3.6.1.4.1.311.10.1";                 // the trust list
    private const string CatalogListOid = "1.3.6.1.4.1.311.12.1.1";       // ... which is a catalog
    private const string IndirectDataOid = "1.3.6.1.4.1.311.2.1.4";        // a member's own signature
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";

    /// <summary>No seal is required for the fixture root or when unsigned
    /// payloads are allowed. Otherwise a Stub payload needs a seal only in an
    /// elevated process, and every other payload always needs one.</summary>
    public static bool Required(PayloadManifest manifest, bool elevated, bool fixtureRoot, bool unsignedAllowed) =>
        !(fixtureRoot || unsignedAllowed) && (!manifest.Stub || elevated);

    /// <summary>Proves the extension seal of a staged folder.</summary>
    public static SealVerdict Check(
        PayloadFolder folder,
        string publisher,
        TimeSpan timeout,
        Func<string, SafeFileHandle, string, TimeSpan, SignatureVerificationResult>? signature = null,
        Func<byte[], IReadOnlyCollection<string>>? members = null)
    {
        var catalog = Path.Combine(folder.Directory, "valtalix-payload.cat");
        // Only an absent catalog counts as Missing. Every later failure gives Invalid, including a
        // catalog that vanishes before it is opened (FileNotFoundException is an IOException).
        if (!File.Exists(catalog))
        {
            return SealVerdict.Missing;
        }

        FileStream opened;
        // FileShare.Read keeps other writers out while the stream is open. So the bytes parsed
        // below and the handle whose signature is checked hold the same file content.
        try { opened = new FileStream(catalog, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (IOException) { return SealVerdict.Invalid; }
        using var stream = opened;

        // An empty catalog, or one over the bound, is rejected before a buffer is allocated for
        // it.
        if (stream.Length is > MaxCatalogBytes or 0)
        {
            return SealVerdict.Invalid;
        }

        var data = new byte[stream.Length];
        stream.ReadExactly(data);
        stream.Seek(0, SeekOrigin.Begin); // WinVerifyTrust reads the handle, not the bytes above.

        // The signature delegate can be swapped for tests. By default it is the Authenticode
        // code-signing check against the publisher, bounded by the timeout.
        var result = (signature ?? Authenticode.VerifyCodeSigning)(catalog, stream.SafeFileHandle, publisher, timeout);
        // A timeout proves nothing about the signature, so it keeps its own verdict and a retry
        // message. Every other non-Valid result is Invalid.
        if (result == SignatureVerificationResult.TimedOut)
        {
            return SealVerdict.TimedOut;
        }
        if (result != SignatureVerificationResult.Valid)
        {
            return SealVerdict.Invalid;
        }

        // Read only after the signature has passed.
        var digests = members ?? MemberDigests;
        try
        {
            // The listed digests are lowercase hex, so the comparison ignores case. An empty list
            // never matches.
            return digests(data).Contains(folder.ManifestSha256, StringComparer.OrdinalIgnoreCase)
                ? SealVerdict.Valid
                : SealVerdict.Invalid;
        }
        catch (InvalidDataException) { return SealVerdict.Invalid; }
    }

    /// <summary>Throws the message the caller surfaces for every verdict but Valid.</summary>
    public static void Require(
        PayloadFolder folder,
        string publisher,
        TimeSpan timeout,
        Func<string, SafeFileHandle, string, TimeSpan, SignatureVerificationResult>? signature = null,
        Func<byte[], IReadOnlyCollection<string>>? members = null)
    {
        switch (Check(folder, publisher, timeout, signature, members))
        {
            case SealVerdict.Valid:
                return;
            case SealVerdict.Missing:
                throw new InvalidDataException(MissingMessage);
            case SealVerdict.TimedOut:
                throw new InvalidDataException(TimedOutMessage);
            default:
                throw new InvalidDataException(InvalidMessage);
        }
    }

    /// <summary>The sha256 member digests a catalog lists, read from the
    /// indirect-data attribute of each trusted subject. A catalog that cannot
    /// be parsed raises <see cref="InvalidDataException"/>.</summary>
    public static IReadOnlyCollection<string> MemberDigests(byte[] catalog)
    {
        // Reader errors are rethrown as InvalidDataException, so Check needs one catch for every
        // malformed catalog. The structural checks in Digests already throw that type.
        try
        {
            return Digests(catalog);
        }
        catch (AsnContentException error)
        {
            throw new InvalidDataException($"The catalog could not be read: {error.Message}", error);
        }
        catch (ArgumentException error)
        {
            throw new InvalidDataException($"The catalog could not be read: {error.Message}", error);
        }
    }

    private static List<string> Digests(byte[] catalog)
    {
        // BER also accepts DER input. ThrowIfNotEmpty rejects any bytes after the outer
        // ContentInfo.
        var pkcs7 = new AsnReader(catalog, AsnEncodingRules.BER);
        var contentInfo = pkcs7.ReadSequence();
        pkcs7.ThrowIfNotEmpty();
        if (contentInfo.ReadObjectIdentifier() != SignedDataOid)
            throw new InvalidDataException("Not a PKCS #7 signed-data message.");
        var signedData = contentInfo.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
        signedData.ReadInteger();                      // version
        signedData.ReadSetOf();                        // digestAlgorithms
        var trustList = signedData.ReadSequence();     // encapContentInfo
        if (trustList.ReadObjectIdentifier() != CtlOid)
            throw new InvalidDataException("Not a certificate trust list.");
        // The content is either wrapped in an OCTET STRING or given directly.
        var content = trustList.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
        var trust = content.PeekTag().HasSameClassAndValue(Asn1Tag.PrimitiveOctetString) ||
                    content.PeekTag().HasSameClassAndValue(Asn1Tag.ConstructedOctetString)
            ? new AsnReader(content.ReadOctetString(), AsnEncodingRules.BER).ReadSequence()
            : content.ReadSequence();

        // The version, list identifier and sequence number are optional, so each is read only when
        // its tag is present.
        if (trust.PeekTag().HasSameClassAndValue(Asn1Tag.Integer)) trust.ReadInteger();          // version
        var subjectUsage = trust.ReadSequence();       // subject usage
        var usages = new List<string>();
        while (subjectUsage.HasData) usages.Add(subjectUsage.ReadObjectIdentifier());
        // A trust list whose subject usage lacks the catalog-list identifier is refused, even when
        // validly signed.
        if (!usages.Contains(CatalogListOid))
            throw new InvalidDataException("The trust list is not a catalog.");
        if (trust.PeekTag().HasSameClassAndValue(Asn1Tag.PrimitiveOctetString)) trust.ReadOctetString();
        if (trust.PeekTag().HasSameClassAndValue(Asn1Tag.Integer)) trust.ReadInteger();
        // The first update time is required; SkipTime throws when it is absent.
        SkipTime(trust);  // this update
        if (trust.HasData && IsTime(trust.PeekTag())) SkipTime(trust);  // optional next update
        trust.ReadSequence(); // subjectAlgorithm

        var digests = new List<string>();
        // A catalog with no subject list yields no digests, which Check turns into Invalid.
        if (!trust.HasData || !trust.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence)) return digests;
        var subjects = trust.ReadSequence();
        while (subjects.HasData)
        {
            var entry = subjects.ReadSequence();       // subject identifier, attributes
            entry.ReadOctetString();                   // subject identifier
            if (!entry.HasData) continue;              // no member attributes

            var attributes = entry.ReadSetOf();
            while (attributes.HasData)
            {
                var attribute = attributes.ReadSequence();
                var attributeType = attribute.ReadObjectIdentifier();
                var values = attribute.ReadSetOf();
                while (values.HasData)
                {
                    if (attributeType != IndirectDataOid)
                    {
                        // Values of other attribute types are skipped whole, so the reader stays
                        // aligned on the next value.
                        values.ReadEncodedValue();
                        continue;
                    }

                    // SpcIndirectDataContent: data, then the digest info that
                    // holds the member's algorithm and hash.
                    var indirect = values.ReadSequence();
                    // Skips the data part; only the digest info after it is used.
                    indirect.ReadSequence();
                    var digestInfo = indirect.ReadSequence();
                    var algorithm = digestInfo.ReadSequence().ReadObjectIdentifier();
                    var hash = digestInfo.ReadOctetString();
                    // Only SHA-256 hashes of exactly 32 bytes are kept, as 64 lowercase hex
                    // characters. Other algorithms are ignored.
                    if (algorithm == Sha256Oid && hash.Length == 32) digests.Add(Convert.ToHexString(hash).ToLowerInvariant());
                }
            }
        }
        return digests;
    }

    private static bool IsTime(Asn1Tag tag) =>
        tag.HasSameClassAndValue(Asn1Tag.UtcTime) || tag.HasSameClassAndValue(Asn1Tag.GeneralizedTime);

    private static void SkipTime(AsnReader reader)
    {
        if (!IsTime(reader.PeekTag())) throw new InvalidDataException("The trust list has no update time.");
        reader.ReadEncodedValue();
    }

    /// <summary>How long we wait for WinVerifyTrust to finish; the same bound
    /// the embedded shim check uses.</summary>
    public static readonly TimeSpan Timeout = EmbeddedShimTrust.Timeout;
}
