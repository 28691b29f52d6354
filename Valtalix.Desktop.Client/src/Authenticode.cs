/*
 * Checks on Windows that a file has a valid Authenticode signature from a named publisher, and
 * reports Valid, Invalid or TimedOut. The public overloads lead to the internal VerifyCodeSigning.
 * That method holds a reference on an optional file handle and passes the native check to
 * RunWithDeadline, which runs it on a background thread and stops waiting once the timeout passes.
 * VerifyWinTrustNative calls WinVerifyTrust, takes the signer certificate from the returned state
 * through SignerCertificate, and requires an exact common-name match plus the code-signing EKU.
 * Each verify call that leaves state data is followed by a close call, and WinTrustData.Dispose
 * frees the unmanaged file record.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Valtalix.Desktop.Client;

public static class Authenticode
{
    public const string CodeSigningEku = "1.3.6.1.5.5.7.3.3";
    public static readonly TimeSpan DefaultWinVerifyTrustTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// ManualResetEventSlim.Wait takes at most int.MaxValue milliseconds, so RunWithDeadline
    /// rejects any longer timeout before it starts a thread.
    /// </summary>
    private static readonly TimeSpan MaxWaitTimeout = TimeSpan.FromMilliseconds(int.MaxValue);
    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint WtdStateActionVerify = 0x00000001;
    private const uint WtdStateActionClose = 0x00000002;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;

        /// <summary>
        /// The path is copied into CoTaskMem memory here and freed only by WinTrustData.Dispose.
        /// That method reads this struct back from pFile to find the pointer.
        /// </summary>
        public WinTrustFileInfo(string file, nint handle)
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>();
            pcwszFilePath = Marshal.StringToCoTaskMemUni(file);
            hFile = handle;
            pgKnownSubject = 0;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustData : IDisposable
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSipClientData;
        public uint dwUiChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUiContext;
        public nint pSignatureSettings;

        public WinTrustData(string file, nint handle)
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustData>();
            pPolicyCallbackData = pSipClientData = 0;
            dwUiChoice = 2; // WTD_UI_NONE
            fdwRevocationChecks = 0; // WTD_REVOKE_NONE
            dwUnionChoice = 1; // WTD_CHOICE_FILE
            var fileInfo = new WinTrustFileInfo(file, handle);
            // The file record lives in unmanaged memory because the native structure holds a
            // pointer to it rather than embedding it.
            pFile = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, pFile, false);
            dwStateAction = 0;
            hWVTStateData = pwszURLReference = 0;
            dwProvFlags = 0;
            dwUiContext = 0; // WTD_UICONTEXT_EXECUTE
            pSignatureSettings = 0;
        }

        /// <summary>
        /// Setting pFile to zero at the end makes a second Dispose return early instead of freeing
        /// the same memory twice.
        /// </summary>
        public void Dispose()
        {
            if (pFile == 0)
            {
                return;
            }

            var fileInfo = Marshal.PtrToStructure<WinTrustFileInfo>(pFile);
            Marshal.FreeCoTaskMem(fileInfo.pcwszFilePath);
            Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
            Marshal.FreeCoTaskMem(pFile);
            pFile = 0;
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern uint WinVerifyTrust(
        nint hwnd,
        [In] ref Guid actionId,
        [In, Out] WinTrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint providerData,
        uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        uint counterSignerIndex);

    /// <summary>
    /// Both TimedOut and Invalid become false, so callers of this overload cannot tell a slow check
    /// from a failed one.
    /// </summary>
    public static bool VerifyCodeSigning(string file, string expectedPublisher)
    {
        return VerifyCodeSigning(file, expectedPublisher, DefaultWinVerifyTrustTimeout) ==
               SignatureVerificationResult.Valid;
    }

    public static SignatureVerificationResult VerifyCodeSigning(
        string file,
        string expectedPublisher,
        TimeSpan timeout)
    {
        return VerifyCodeSigning(file, null, expectedPublisher, timeout);
    }

    /// <summary>
    /// A null handle makes the native check open the file by path. The claimed flag lets exactly
    /// one of the worker and this method's finally own the handle reference. If the worker claims
    /// it, the worker releases it after the native call, even after a timeout. If the finally
    /// claims it first, the worker later returns false without touching the handle or the file.
    /// </summary>
    internal static SignatureVerificationResult VerifyCodeSigning(
        string file,
        SafeFileHandle? handle,
        string expectedPublisher,
        TimeSpan timeout)
    {
        // On any other platform the answer is Invalid, never an exception.
        if (!OperatingSystem.IsWindows())
        {
            return SignatureVerificationResult.Invalid;
        }

        var referenced = false;
        var claimed = 0;
        try
        {
            // Hold a native file-handle reference for the blocking
            // WinVerifyTrust call so the caller can safely release and close
            // its handle on timeout.
            handle?.DangerousAddRef(ref referenced);
            return RunWithDeadline(_ =>
            {
                // A timed-out native call can finish later on its daemon
                // worker.  Its caller-owned handle and file may already be
                // closed or replaced, so that late worker must return before
                // touching either.
                if (Interlocked.Exchange(ref claimed, 1) != 0)
                {
                    return false;
                }

                try
                {
                    return VerifyWinTrustNative(
                        file,
                        referenced ? handle!.DangerousGetHandle() : 0,
                        expectedPublisher);
                }
                finally
                {
                    if (referenced)
                    {
                        handle!.DangerousRelease();
                    }
                }
            }, timeout);
        }
        catch
        {
            // This also catches the ArgumentOutOfRangeException thrown by RunWithDeadline. For
            // example, a zero timeout yields Invalid here instead of reaching the caller.
            return SignatureVerificationResult.Invalid;
        }
        finally
        {
            // If the deadline claimed the use first, the worker skipped native
            // access and this thread is the only releaser.
            if (Interlocked.Exchange(ref claimed, 1) == 0 && referenced)
            {
                handle!.DangerousRelease();
            }
        }
    }

    private static bool VerifyWinTrustNative(string file, nint handle, string expectedPublisher)
    {
        var actionId = WinTrustActionGenericVerifyV2;
        var data = new WinTrustData(file, handle) { dwStateAction = WtdStateActionVerify };
        try
        {
            // Zero is the only return value treated as a trusted signature. Any nonzero status
            // fails without reading a certificate.
            var result = WinVerifyTrust(0, ref actionId, data);
            if (result != 0)
            {
                return false;
            }

            using var certificate = SignerCertificate(data.hWVTStateData);
            // The common name must match expectedPublisher ordinally, so a difference in case or
            // an extra prefix fails. A certificate without the code-signing EKU fails too.
            return certificate is not null &&
                   string.Equals(
                       ExactCommonName(certificate.Subject),
                       expectedPublisher,
                       StringComparison.Ordinal) &&
                   HasCodeSigningEku(certificate);
        }
        finally
        {
            // The close call has to come before Dispose, because WinVerifyTrust still receives the
            // same data, including pFile.
            if (data.hWVTStateData != 0)
            {
                // https://learn.microsoft.com/en-us/windows/win32/api/wintrust/ns-wintrust-wintrust_data
                data.dwStateAction = WtdStateActionClose;
                WinVerifyTrust(0, ref actionId, data);
            }

            data.Dispose();
        }
    }

    /// <summary>
    /// Takes the first signer (index 0, not a countersigner) from the provider data. Any null
    /// pointer along the way yields null, which VerifyWinTrustNative treats as a failure.
    /// </summary>
    private static X509Certificate2? SignerCertificate(nint stateData)
    {
        var provider = WTHelperProvDataFromStateData(stateData);
        if (provider == 0)
        {
            return null;
        }

        var signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
        if (signer == 0)
        {
            return null;
        }

        // The signer record is read at fixed offsets: a count at 12 and a pointer at 16. A count
        // below 1 means no certificate, and the pointer is not read.
        var certificateCount = Marshal.ReadInt32(signer, 12);
        var certificateRoot = certificateCount < 1 ? 0 : Marshal.ReadIntPtr(signer, 16);
        if (certificateRoot == 0)
        {
            return null;
        }

        // The certificate pointer is read one pointer size into the first chain element.
        var certificateInfo = Marshal.ReadIntPtr(certificateRoot, nint.Size);
        return certificateInfo == 0 ? null : new X509Certificate2(certificateInfo);
    }

    /// <summary>
    /// Returns the first CN value after the start of the string or a comma, trimmed. "CN=Example
    /// Signer , O=Org" gives "Example Signer". A CN containing a comma ends at the comma, and no
    /// match returns null.
    /// </summary>
    public static string? ExactCommonName(string distinguishedName)
    {
        var match = Regex.Match(
            distinguishedName,
            @"(?:^|,)\s*CN\s*=\s*(?<cn>[^,]+)\s*(?:,|$)",
            RegexOptions.CultureInvariant);
        return match.Success ? match.Groups["cn"].Value.Trim() : null;
    }

    /// <summary>
    /// Both Invalid and TimedOut map to false. An out-of-range timeout still throws here, because
    /// the argument check runs before RunWithDeadline's try block.
    /// </summary>
    public static bool RunWithTimeout(
        Func<CancellationToken, bool> verify,
        TimeSpan timeout)
    {
        return RunWithDeadline(verify, timeout) == SignatureVerificationResult.Valid;
    }

    public static SignatureVerificationResult RunWithDeadline(
        Func<CancellationToken, bool> verify,
        TimeSpan timeout)
    {
        // The range is checked before any thread or event is created, so a rejected timeout leaves
        // nothing to clean up.
        if (timeout <= TimeSpan.Zero || timeout > MaxWaitTimeout)
        {
            throw new ArgumentOutOfRangeException(
                nameof(timeout),
                "Timeout must be positive and at most int.MaxValue milliseconds.");
        }

        var completed = new ManualResetEventSlim();
        var cancellation = new CancellationTokenSource();
        // The worker and the waiting thread each increment this counter once. Whichever reaches 2
        // disposes the event and the token source, so neither is disposed while the other side may
        // still use it.
        var finished = 0;
        var result = false;
        var worker = new Thread(() =>
        {
            try
            {
                // An exception from verify becomes false, so a crashing check reads as Invalid,
                // not as a thread fault.
                result = verify(cancellation.Token);
            }
            catch
            {
                result = false;
            }
            finally
            {
                try
                {
                    completed.Set();
                }
                catch (ObjectDisposedException)
                {
                    // The waiter already settled on a timeout.
                }

                // Whichever side finishes second disposes them.
                if (Interlocked.Increment(ref finished) == 2)
                {
                    completed.Dispose();
                    cancellation.Dispose();
                }
            }
        })
        {
            // As a background thread, a worker stuck in native code after a timeout does not keep
            // the process alive at exit.
            IsBackground = true,
            Name = "Valtalix WinVerifyTrust"
        };

        try
        {
            worker.Start();
            // completed.Set runs after result is written, so reading result after a successful
            // wait sees the worker's value.
            var finishedInTime = completed.Wait(timeout);
            if (!finishedInTime)
            {
                try
                {
                    // The token only asks verify to stop. The check in VerifyCodeSigning ignores
                    // it, so that worker runs on until the native call returns.
                    cancellation.Cancel();
                }
                catch
                {
                    // Also ignore late cancellation throws after the timeout has
                    // already been reported to this caller.
                }

                // A blocking WinVerifyTrust cannot be made safe by killing the
                // thread, so the only safe behavior is to return failure while
                // this daemon worker fully resolves in the background.
                Console.Error.WriteLine(
                    $"Valtalix WinVerifyTrust timed out after {timeout.TotalMilliseconds:0} ms; verification worker will continue in the background.");
            }

            // Safe to dispose when the worker has already completed or when this
            // wait did not time out.
            if (Interlocked.Increment(ref finished) == 2)
            {
                completed.Dispose();
                cancellation.Dispose();
            }

            // The timeout takes precedence: a result the worker sets after the deadline is never
            // reported.
            return !finishedInTime
                ? SignatureVerificationResult.TimedOut
                : result ? SignatureVerificationResult.Valid : SignatureVerificationResult.Invalid;
        }
        catch
        {
            if (Interlocked.Increment(ref finished) == 2)
            {
                completed.Dispose();
                cancellation.Dispose();
            }

            // This path covers failures such as worker.Start throwing, and reports them as Invalid
            // rather than as an exception.
            return SignatureVerificationResult.Invalid;
        }
    }

    /// <summary>
    /// Only the first EKU extension is inspected. A certificate with no EKU extension fails.
    /// </summary>
    private static bool HasCodeSigningEku(X509Certificate2 certificate)
    {
        var enhancedKeyUsage = certificate.Extensions
            .OfType<X509EnhancedKeyUsageExtension>()
            .FirstOrDefault();
        return enhancedKeyUsage is not null && enhancedKeyUsage.EnhancedKeyUsages
            .Cast<System.Security.Cryptography.Oid>()
            .Any(usage => usage.Value == CodeSigningEku);
    }
}
