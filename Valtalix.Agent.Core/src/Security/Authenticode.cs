using System.Formats.Asn1;
using Microsoft.Win32.SafeHandles;
using Valtalix.Desktop.Client;

namespace Valtalix.Agent.Core.Security;

/// <summary>
/// Thin facade: each member forwards to the shared client's Authenticode with the same arguments,
/// so behaviour lives there.
/// </summary>
public static class Authenticode
{
    /// <summary>
    /// Extended key usage object identifier for code signing (id-kp-codeSigning).
    /// </summary>
    public const string CodeSigningEku = "1.3.6.1.5.5.7.3.3";

    public static bool VerifyCodeSigning(string file, string expectedPublisher)
        => Valtalix.Desktop.Client.Authenticode.VerifyCodeSigning(file, expectedPublisher);

    /// <summary>Verify the open handle, bounded by the timeout.</summary>
    public static SignatureVerificationResult VerifyCodeSigning(
        FileStream held, string expectedPublisher, TimeSpan timeout)
        => Valtalix.Desktop.Client.Authenticode.VerifyCodeSigning(
            held.Name, held.SafeFileHandle, expectedPublisher, timeout);

    /// <summary>Verify an open handle of the named file, bounded by the timeout; the shape
    /// PayloadSeal takes as its signature check.</summary>
    public static SignatureVerificationResult VerifyCodeSigning(
        string file, SafeFileHandle handle, string expectedPublisher, TimeSpan timeout)
        => Valtalix.Desktop.Client.Authenticode.VerifyCodeSigning(file, handle, expectedPublisher, timeout);

    public static string? ExactCommonName(string distinguishedName)
        => Valtalix.Desktop.Client.Authenticode.ExactCommonName(distinguishedName);

    public static bool RunWithTimeout(
        Func<CancellationToken, bool> verify, TimeSpan timeout)
        => Valtalix.Desktop.Client.Authenticode.RunWithTimeout(verify, timeout);
}
