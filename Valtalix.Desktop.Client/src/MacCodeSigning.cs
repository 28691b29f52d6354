using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Valtalix.Desktop.Client;

/// <summary>
/// macOS broker check: the code signature of the process at the other end of the connected broker
/// socket must satisfy a code requirement. The process is named by the kernel's audit token for
/// the connection, not by a process id, so a process id handed over after the connect cannot
/// stand in for the broker.
/// </summary>
internal static class MacCodeSigning
{
    /// <summary>
    /// The published placeholder requirement. It pins a leaf certificate hash of all zeros, which
    /// no certificate has, so by design no broker satisfies it: a build that does not set its real
    /// requirement fails closed unless it allows an unsigned broker for development.
    /// </summary>
    internal const string DefaultRequirement =
        "identifier \"com.valtalix.desktop\" and anchor apple generic and " +
        "certificate leaf = H\"0000000000000000000000000000000000000000\"";

    private const string SecurityFramework = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundationFramework = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    // <sys/un.h>: SOL_LOCAL and LOCAL_PEERTOKEN (the peer's audit_token_t, eight 32-bit words).
    private const int SolLocal = 0;
    private const int LocalPeerToken = 0x006;
    private const int AuditTokenSize = 32;
    private const uint KCFStringEncodingUtf8 = 0x08000100;
    private const uint KSecCSDefaultFlags = 0;

    /// <summary>
    /// Trusted only when every step succeeds and the requirement holds; any failure is Invalid.
    /// Not on macOS the answer is Invalid, never Valid.
    /// </summary>
    internal static SignatureVerificationResult VerifyPeer(SafePipeHandle handle, string requirement)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return SignatureVerificationResult.Invalid;
        }

        var referenced = false;
        try
        {
            // Holds the socket open for the check, so its descriptor cannot be closed and reused
            // by another connection meanwhile.
            handle.DangerousAddRef(ref referenced);
            return CheckPeer((int)handle.DangerousGetHandle(), requirement)
                ? SignatureVerificationResult.Valid
                : SignatureVerificationResult.Invalid;
        }
        catch
        {
            return SignatureVerificationResult.Invalid;
        }
        finally
        {
            if (referenced)
            {
                handle.DangerousRelease();
            }
        }
    }

    [SupportedOSPlatform("macos")]
    private static unsafe bool CheckPeer(int socket, string requirement)
    {
        var token = stackalloc byte[AuditTokenSize];
        var length = (uint)AuditTokenSize;
        if (getsockopt(socket, SolLocal, LocalPeerToken, token, ref length) != 0 || length != AuditTokenSize)
        {
            return false;
        }

        nint tokenData = 0, attributes = 0, guest = 0, requirementText = 0, compiled = 0;
        try
        {
            tokenData = CFDataCreate(0, token, AuditTokenSize);
            if (tokenData == 0)
            {
                return false;
            }

            // kSecGuestAttributeAudit and the dictionary callbacks are exported data symbols: the
            // attribute key is a CFStringRef stored there, the callbacks are the structures themselves.
            var security = NativeLibrary.Load(SecurityFramework);
            var coreFoundation = NativeLibrary.Load(CoreFoundationFramework);
            var key = Marshal.ReadIntPtr(NativeLibrary.GetExport(security, "kSecGuestAttributeAudit"));
            var keyCallBacks = NativeLibrary.GetExport(coreFoundation, "kCFTypeDictionaryKeyCallBacks");
            var valueCallBacks = NativeLibrary.GetExport(coreFoundation, "kCFTypeDictionaryValueCallBacks");
            attributes = CFDictionaryCreate(0, &key, &tokenData, 1, keyCallBacks, valueCallBacks);
            if (attributes == 0)
            {
                return false;
            }

            // A null host asks the system for the guest: the code running in the audited process.
            if (SecCodeCopyGuestWithAttributes(0, attributes, KSecCSDefaultFlags, out guest) != 0 || guest == 0)
            {
                return false;
            }

            requirementText = CFStringCreateWithCString(0, requirement, KCFStringEncodingUtf8);
            if (requirementText == 0 ||
                SecRequirementCreateWithString(requirementText, KSecCSDefaultFlags, out compiled) != 0 ||
                compiled == 0)
            {
                return false;
            }

            // Checks the running code's dynamic validity (not only the file on disk) and the
            // requirement together; errSecSuccess (0) is the only pass.
            return SecCodeCheckValidity(guest, KSecCSDefaultFlags, compiled) == 0;
        }
        finally
        {
            foreach (var reference in new[] { compiled, requirementText, guest, attributes, tokenData })
            {
                if (reference != 0)
                {
                    CFRelease(reference);
                }
            }
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern unsafe int getsockopt(int socket, int level, int optionName, byte* optionValue, ref uint optionLength);

    [DllImport(CoreFoundationFramework)]
    private static extern unsafe nint CFDataCreate(nint allocator, byte* bytes, nint length);

    [DllImport(CoreFoundationFramework)]
    private static extern unsafe nint CFDictionaryCreate(
        nint allocator, nint* keys, nint* values, nint count, nint keyCallBacks, nint valueCallBacks);

    [DllImport(CoreFoundationFramework)]
    private static extern nint CFStringCreateWithCString(
        nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, uint encoding);

    [DllImport(CoreFoundationFramework)]
    private static extern void CFRelease(nint reference);

    [DllImport(SecurityFramework)]
    private static extern int SecCodeCopyGuestWithAttributes(nint host, nint attributes, uint flags, out nint guest);

    [DllImport(SecurityFramework)]
    private static extern int SecRequirementCreateWithString(nint text, uint flags, out nint requirement);

    [DllImport(SecurityFramework)]
    private static extern int SecCodeCheckValidity(nint code, uint flags, nint requirement);
}
