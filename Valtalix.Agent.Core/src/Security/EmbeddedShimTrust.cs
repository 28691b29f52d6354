using System.IO;
using Valtalix.Desktop.Client;

namespace Valtalix.Agent.Core.Security;

/// <summary>
/// Authenticode trust for a product binary embedded in the Agent (the standalone Sign
/// Backend shim, <c>valtalix-token.exe</c>).
/// </summary>
public static class EmbeddedShimTrust
{
    /// <summary>
    /// Distinguishable, non-empty user message for a non-trusted result.
    /// </summary>
    public const string InvalidMessage = "Embedded valtalix-token.exe Authenticode verification failed.";
    public const string TimedOutMessage =
        "Embedded valtalix-token.exe could not be verified in time: Windows did not finish checking its signature " +
        "(it may need the network to check the certificate). Check the connection and try again.";

    /// <summary>Generous bound for the signature check.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Returns only when the embedded file carries a trusted Authenticode signature. Any
    /// result other than Trusted throws with a path-free message.
    /// </summary>
    public static void Verify(
        string file,
        string publisher,
        TimeSpan timeout,
        Func<string, string, TimeSpan, SignatureVerificationResult>? verifier = null)
    {
        // A null verifier uses the shared client's path-based check directly, not this Agent's
        // facade.
        var result = (verifier ?? Valtalix.Desktop.Client.Authenticode.VerifyCodeSigning)(file, publisher, timeout);
        // Only Trusted returns; every other result throws.
        if (result == SignatureVerificationResult.Trusted) return;
        // TimedOut gets a retry hint, since the cause may be network access; every other result
        // shares InvalidMessage, and neither names the file.
        throw new InvalidDataException(result == SignatureVerificationResult.TimedOut
            ? TimedOutMessage : InvalidMessage);
    }
}
