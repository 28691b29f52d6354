namespace Valtalix.Desktop.Client;

/// <summary>
/// All settings are init-only, so they are fixed once the options object is built.
/// </summary>
public sealed class ValtalixDesktopClientOptions
{
    /// <summary>
    /// Required: creating the options without these four strings does not compile.
    /// </summary>
    public required string Product { get; init; }
    public required string ProductVersion { get; init; }
    public required string ExtensionId { get; init; }
    public required string ExtensionVersion { get; init; }
    /// <summary>
    /// Left unset, the connect, launch and request timeouts are 5, 20 and 30 seconds respectively.
    /// </summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan LaunchTimeout { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Whether an unreachable broker may recover by launching the
    /// desktop application.  Set false to fail closed when the broker is
    /// unexpectedly absent.</summary>
    public bool LaunchDesktopIfNotRunning { get; init; } = true;

    /// <summary>Whether to accept a signed extension bundle whose broker is *not*
    /// Authenticode-signed.  Release builds trust only a signed broker and fail
    /// closed otherwise.  This exists for development builds, sideloaded
    /// installs, and the test suite, so it defaults to enforced.</summary>
    public bool AllowUnsignedBroker { get; init; }

    /// <summary>Test-only override for the broker's pipe name.</summary>
    internal string? PipeNameOverride { get; init; }

    /// <summary>Test-only override for the macOS designated-requirement check.</summary>
    internal string? MacCodeRequirementOverride { get; init; }

    /// <summary>Test-only deadline/trust override. Production never sets it.</summary>
    internal Func<string, string, TimeSpan, SignatureVerificationResult>?
        SignatureVerifierOverride { get; init; }

    /// <summary>Test-only override for the broker server identity.</summary>
    internal Func<System.IO.Pipes.NamedPipeClientStream, BrokerServerIdentity?>?
        ServerIdentityOverride { get; init; }

    /// <summary>How long one signature check may block before it is treated as
    /// failed.</summary>
    public TimeSpan SignatureVerificationTimeout { get; init; }
        = BrokerTrustPolicy.DefaultSignatureVerificationTimeout;

    /// <summary>How old a trust grant may be before the next validation decision
    /// spends a fresh signature check.</summary>
    public TimeSpan TrustCacheMaxAge { get; init; }
        = BrokerTrustPolicy.DefaultTrustCacheMaxAge;

    /// <summary>Minimum remaining lifetime the client requires for an issued
    /// token, in seconds.  The client enforces this bound at validation time
    /// instead of handing out an undersized token.</summary>
    public int MinimumTokenTtlSeconds { get; init; } = 300;
}
