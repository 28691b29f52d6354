/*
 * Wraps a local broker protocol that host extensions use to talk to the running desktop app over a
 * named pipe. Each public request method builds a versioned request record with a fresh Guid and
 * sends it through RequestAsync. RequestAsync retries while the pipe is missing and can launch the
 * desktop app once, then hands back the raw JSON reply. Deserialize converts that reply into a
 * typed record and checks required fields, and failures surface as ValtalixDesktopException
 * subclasses carrying a string code. The constructor validates the options, an access token is
 * cached between calls, and after Dispose every request throws.
 */
using System.Text.Json;

namespace Valtalix.Desktop.Client;

/// <summary>
/// Reply to the "hello" request. Deserialize rejects it when Protocols is null or empty, or when
/// any of AppVersion, Environment, ApiBaseUrl or State is blank. Environment is read from the JSON
/// property "env", and Flags defaults to null.
/// </summary>
public sealed record DesktopHello(
    IReadOnlyList<int> Protocols,
    string AppVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("env")]
    string Environment,
    string ApiBaseUrl,
    bool SignedIn,
    string State,
    DesktopHelloFlags? Flags = null);

/// <summary>
/// Feature switches that can ride along in a hello reply. Only the first two have no default; the
/// remaining parameters default to null or false.
/// </summary>
public sealed record DesktopHelloFlags(
    bool AltiumHostMode,
    bool OrcadHostMode,
    string? ForUserId = null,
    bool AltiumAutoplace = false,
    bool KicadHostMode = false,
    bool DownloadFirstOnboarding = false,
    bool PartDatasheetFlags = false);

/// <summary>
/// Value is bound to the JSON property "accessToken". ExpiresAt is compared against Unix seconds in
/// GetAccessTokenAsync, and Deserialize rejects a token whose strings are blank or whose ExpiresAt
/// is zero or negative.
/// </summary>
public sealed record AccessToken(
        [property: System.Text.Json.Serialization.JsonPropertyName("accessToken")]
        string Value,
        string TokenType,
        long ExpiresAt,
        string ApiBaseUrl);

/// <summary>
/// Base for every failure this client raises. Code carries a short machine-readable tag next to the
/// human message, for example "broker_unavailable" or "malformed_reply" in this file.
/// </summary>
public class ValtalixDesktopException : Exception
{
    public ValtalixDesktopException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}

public sealed class NotSignedInException : ValtalixDesktopException
{
    public NotSignedInException(string code, string message) : base(code, message) { }
}

public sealed class UntrustedBrokerException : ValtalixDesktopException
{
    public UntrustedBrokerException(string code, string message) : base(code, message) { }
}

/// <summary>
/// Valtalix Desktop is running but never produced a trustworthy identity-check result for this
/// hello. A <c>getToken</c> caller must convert this to a silent <c>return null;</c>, NOT an alert -
/// see the <c>broker_verify_timeout</c> section of
/// <c>docs/desktop-client-error-semantics.md</c>.
/// </summary>
public sealed class BrokerVerificationTimeoutException : ValtalixDesktopException
{
    /// <summary>
    /// The constructor does not apply this constant; whoever throws this type passes the code in
    /// explicitly.
    /// </summary>
    public const string ErrorCode = "broker_verify_timeout";

    public BrokerVerificationTimeoutException(string code, string message) : base(code, message) { }
}

public sealed class DesktopNotInstalledException : ValtalixDesktopException
{
    public DesktopNotInstalledException(string code, string message) : base(code, message) { }
}

public sealed class BrokerProtocolException : ValtalixDesktopException
{
    public BrokerProtocolException(string code, string message, Exception? innerException = null)
        : base(code, message, innerException)
    {
    }
}

public sealed class BrokerUnavailableException : ValtalixDesktopException
{
    public BrokerUnavailableException(string code, string message, Exception? innerException = null)
        : base(code, message, innerException)
    {
    }
}

/// <summary>
/// Holds the validated options plus one cached access token that is shared by every call on the
/// instance.
/// </summary>
public sealed class ValtalixDesktopClient : IDisposable
{
    private readonly ValtalixDesktopClientOptions _options;
    /// <summary>
    /// Reused only while its remaining lifetime is greater than MinimumTokenTtlSeconds.
    /// ForgetCachedToken and Dispose clear it.
    /// </summary>
    private AccessToken? _cachedToken;
    private bool _disposed;

    public ValtalixDesktopClient(ValtalixDesktopClientOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Bad identity strings or out-of-range timeouts fail here, at construction, rather than on
        // the first request.
        ValidateOptions(options);
    }

    /// <summary>
    /// Default pipe name; RequestAsync uses PipeNameOverride instead when that option is set.
    /// </summary>
    public static string PipeName =>
        BrokerPipeName.Current;

    public async Task<DesktopHello> HelloAsync(CancellationToken cancellationToken = default)
    {
        // Protocol version 1 with a new Guid per call; the client info tells the broker which host
        // product and extension is asking.
        var result = await RequestAsync(
            new BrokerHelloRequest(
                1,
                Guid.NewGuid(),
                "hello",
                new BrokerClientInfo(
                    _options.Product,
                    _options.ProductVersion,
                    _options.ExtensionId,
                    _options.ExtensionVersion)),
            BrokerJsonContext.Default.BrokerHelloRequest,
            cancellationToken).ConfigureAwait(false);
        // Protocol mismatches and missing fields become BrokerProtocolException here.
        return Deserialize(result, "hello", BrokerJsonContext.Default.DesktopHello);
    }

    public async Task<AccessToken> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Example: ExpiresAt 1000, now 900, minimum TTL 60 gives 100 > 60, so the cached token is
        // returned; at now 950, 50 is not > 60, so a new token is requested. With a TTL of 0 the
        // token is reused up to its expiry second.
        if (_cachedToken is not null &&
            _cachedToken.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds() >
            _options.MinimumTokenTtlSeconds)
        {
            return _cachedToken;
        }

        // The same minimum TTL that gates the cache is sent in the request.
        var result = await RequestAsync(
            new BrokerGetTokenRequest(
                1,
                Guid.NewGuid(),
                "getToken",
                _options.MinimumTokenTtlSeconds),
            BrokerJsonContext.Default.BrokerGetTokenRequest,
            cancellationToken).ConfigureAwait(false);
        // The cache is only overwritten after the reply passes validation; if Deserialize throws,
        // the old value stays.
        _cachedToken = Deserialize(result, "getToken", BrokerJsonContext.Default.AccessToken);
        return _cachedToken;
    }

    /// <summary>
    /// A fire-and-acknowledge intent request: Valtalix Desktop validates the broker's signature and
    /// dispatches a validated sign-in URI to the OS (which brings the Desktop tab forward on its own
    /// authentication origin), then acknowledges. The host never opens an external browser.
    /// </summary>
    public async Task RequestSignInAsync(CancellationToken cancellationToken = default)
    {
        // The reply body is discarded; success means only that RequestAsync returned without
        // throwing.
        await RequestAsync(
            new BrokerRequest(1, Guid.NewGuid(), "requestSignIn"),
            BrokerJsonContext.Default.BrokerRequest,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks Valtalix Desktop to build a local diagnostics bundle (no network). The host MUST NOT name
    /// or reveal the produced path; Desktop shows a native Save dialog instead (ADR 054).
    /// </summary>
    public async Task RequestSupportBundleAsync(CancellationToken cancellationToken = default)
    {
        await RequestAsync(
            new BrokerRequest(1, Guid.NewGuid(), "createSupportBundle"),
            BrokerJsonContext.Default.BrokerRequest,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The host-driven one-tap flow (ADR 048): Valtalix Desktop creates the local bundle,
    /// uploads it to the bound org with its own stored token, and returns a server-issued, code-free
    /// bundle id. The host names only the bound org (who-attachment); no path, token, or URL.
    /// </summary>
    public async Task<string> UploadSupportBundleAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        // Null or empty fails before any pipe traffic; a whitespace-only id is still sent.
        if (string.IsNullOrEmpty(organizationId))
        {
            throw new ArgumentException("An organization id is required.", nameof(organizationId));
        }

        // Uses the larger of RequestTimeout and SupportBundleUploadTimeout. Example: a 30 s
        // RequestTimeout gives 5 minutes, while a 10 minute RequestTimeout stays 10 minutes.
        var timeout = _options.RequestTimeout > SupportBundleUploadTimeout
            ? _options.RequestTimeout
            : SupportBundleUploadTimeout;

        var result = await RequestAsync(
                new BrokerUploadSupportBundleRequest(
                    1,
                    Guid.NewGuid(),
                    "uploadSupportBundle",
                    organizationId),
                BrokerJsonContext.Default.BrokerUploadSupportBundleRequest,
                cancellationToken,
                requestTimeout: timeout)
            .ConfigureAwait(false);
        var upload = Deserialize(result, "uploadSupportBundle", BrokerJsonContext.Default.SupportBundleUpload);
        // A reply that parses but has a null or empty BundleId is still treated as malformed.
        if (string.IsNullOrEmpty(upload.BundleId))
        {
            throw new BrokerProtocolException("malformed_reply", "uploadSupportBundle returned no bundle id.");
        }

        return upload.BundleId;
    }

    /// <summary>
    /// Tells the broker the design's persisted revision just changed (live handoff, ADR 050). Optional
    /// hints only; the broker re-reads the authoritative state itself.
    /// </summary>
    public async Task NotifyRevisionChangedAsync(
        string? projectId = null,
        string? revisionId = null,
        CancellationToken cancellationToken = default)
    {
        // Either hint may be null; the request is sent as built.
        await RequestAsync(
            new BrokerRevisionChangedRequest(
                1,
                Guid.NewGuid(),
                "revisionChanged",
                projectId,
                revisionId),
            BrokerJsonContext.Default.BrokerRevisionChangedRequest,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Notifies Desktop that the live analysis COM/automation surface is ready for this open
    /// design only (reuse-first when already configured). Host sends only its product name.
    /// </summary>
    public async Task NotifyLiveAnalysisStartedAsync(CancellationToken cancellationToken = default)
    {
        // Only the configured product name goes with this notification.
        await RequestAsync(
            new BrokerLiveAnalysisStartedRequest(
                1,
                Guid.NewGuid(),
                "liveAnalysisStarted",
                _options.Product),
            BrokerJsonContext.Default.BrokerLiveAnalysisStartedRequest,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Makes the next GetAccessTokenAsync go to the broker no matter how long the old token had
    /// left.
    /// </summary>
    public void ForgetCachedToken() => _cachedToken = null;

    /// <summary>
    /// Only sets a flag and drops the token; later calls fail through ThrowIfDisposed with
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _cachedToken = null;
    }

    /// <summary>
    /// Sends one request and returns the raw reply. Only BrokerPipeNotFoundException leads to a
    /// retry, every 100 ms; any other exception from BrokerConnection passes through, except
    /// internal timeouts, which are rewrapped.
    /// </summary>
    private async Task<JsonElement> RequestAsync<TRequest>(
        TRequest request,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TRequest> typeInfo,
        CancellationToken cancellationToken,
        TimeSpan? requestTimeout = null)
    {
        ThrowIfDisposed();
        // Stays null until a launch happens. Without a deadline, the check after the catch never
        // fires, so the loop is bounded only by the launch timeout once a launch has taken place.
        DateTimeOffset? deadline = null;
        var launched = false;
        while (true)
        {
            try
            {
                return await BrokerConnection.RequestAsync(
                        _options.PipeNameOverride ?? PipeName,
                        request,
                        typeInfo,
                        _options.ConnectTimeout,
                        TrustPolicy,
                        cancellationToken,
                        requestTimeout: requestTimeout ?? _options.RequestTimeout)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A cancellation the caller did not ask for comes from the connect or request
                // timeout, so it is reported as broker unavailability. Caller cancellation is not
                // caught and propagates unchanged.
                throw new BrokerUnavailableException(
                    "broker_unavailable",
                    "Valtalix Desktop broker did not reply in time.");
            }
            catch (BrokerPipeNotFoundException ex)
            {
                // Gives up immediately when launching is disabled, or once the launch deadline has
                // passed while the pipe is still missing.
                if (!_options.LaunchDesktopIfNotRunning ||
                    (deadline is { } d && DateTimeOffset.UtcNow >= d))
                {
                    throw new BrokerUnavailableException(
                        "broker_unavailable",
                        "Valtalix Desktop broker is unavailable.",
                        ex);
                }

                if (!launched)
                {
                    // Happens at most once per RequestAsync call; the flag passed says whether the
                    // configured product is "kicad".
                    DesktopLauncher.LaunchRegisteredDesktop(_options.Product == "kicad");
                    launched = true;
                    // LaunchTimeout counts from the launch, not from the first attempt.
                    deadline = DateTimeOffset.UtcNow + _options.LaunchTimeout;
                }
            }

            // Reached only after a missing-pipe failure that did not throw, so it re-checks the
            // deadline before waiting again.
            if (deadline is { } awaited && DateTimeOffset.UtcNow >= awaited)
            {
                throw new BrokerUnavailableException(
                    "broker_unavailable",
                    "Valtalix Desktop broker is unavailable.");
            }

            // Waiting uses the caller's token, so cancelling during the pause ends the loop with a
            // cancellation exception.
            await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Built fresh on each access, so every request gets a new policy object from the current
    /// option values.
    /// </summary>
    private BrokerTrustPolicy TrustPolicy =>
        new(_options.AllowUnsignedBroker, _options.SignatureVerificationTimeout, _options.SignatureVerifierOverride)
        {
            // Cache is off by default (max age defaults to zero), so every request re-verifies
            // from scratch - matching the hosts' previous behaviour.
            TrustCacheMaxAge = _options.TrustCacheMaxAge,
            ServerIdentity = _options.ServerIdentityOverride,
            // Mac (ADR 057): pin the verifier leaf + institutional anchor
            // instead of the retired Apple Developer ID OID floor. A null override resolves
            // to the published placeholder requirement, which (by design) verifies nothing -
            // that is what keeps the allow-unsigned-for-development escape hatch working
            // unchanged on Mac.
            MacRequirement = _options.MacCodeRequirementOverride ?? MacCodeSigning.DefaultRequirement,
        };

    /// <summary>
    /// Turns a raw reply into T and applies per-type required-field checks. Every JsonException,
    /// from parsing or from those checks, becomes BrokerProtocolException "malformed_reply" naming
    /// the operation.
    /// </summary>
    private static T Deserialize<T>(
        JsonElement result,
        string operation,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
    {
        try
        {
            var deserialized = JsonSerializer.Deserialize<T>(result, typeInfo);
            // Happens when the reply is JSON null.
            if (deserialized is null)
                throw new JsonException("Result was empty.");
            // Type tests on the generic result, so each operation's required-field rules live in
            // this one method.
            if (deserialized is AccessToken token)
            {
                if (string.IsNullOrWhiteSpace(token.Value) ||
                    string.IsNullOrWhiteSpace(token.TokenType) ||
                    token.ExpiresAt <= 0 ||
                    string.IsNullOrWhiteSpace(token.ApiBaseUrl))
                    throw new JsonException("Token result was incomplete.");
            }

            if (deserialized is DesktopHello hello &&
                (hello.Protocols is not { Count: > 0 } ||
                 string.IsNullOrWhiteSpace(hello.AppVersion) ||
                 string.IsNullOrWhiteSpace(hello.Environment) ||
                 string.IsNullOrWhiteSpace(hello.ApiBaseUrl) ||
                 string.IsNullOrWhiteSpace(hello.State)))
                throw new JsonException("Hello result was incomplete.");

            return deserialized;
        }
        catch (JsonException ex)
        {
            throw new BrokerProtocolException(
                "malformed_reply",
                "Broker returned an invalid " + operation + " response.",
                ex);
        }
    }

    private static void ValidateOptions(ValtalixDesktopClientOptions options)
    {
        // All four identity values are sent in the hello client info, so blank ones are rejected.
        if (string.IsNullOrWhiteSpace(options.Product) ||
            string.IsNullOrWhiteSpace(options.ProductVersion) ||
            string.IsNullOrWhiteSpace(options.ExtensionId) ||
            string.IsNullOrWhiteSpace(options.ExtensionVersion))
            throw new ArgumentException("Product and extension identity values are required.", nameof(options));

        // int.MaxValue milliseconds is about 24.8 days, the upper bound shared by the four
        // timeouts.
        var maxMilliseconds = TimeSpan.FromMilliseconds(int.MaxValue);
        // Zero or negative timeouts are rejected, as is anything above the upper bound checked
        // next.
        if (options.ConnectTimeout <= TimeSpan.Zero ||
            options.LaunchTimeout <= TimeSpan.Zero ||
            options.RequestTimeout <= TimeSpan.Zero ||
            options.SignatureVerificationTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options), "Timeouts must be positive.");
        if (options.ConnectTimeout > maxMilliseconds ||
            options.LaunchTimeout > maxMilliseconds ||
            options.RequestTimeout > maxMilliseconds ||
            options.SignatureVerificationTimeout > maxMilliseconds)
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "Timeouts must be at most int.MaxValue milliseconds.");

        // Only negative values fail; zero is accepted and turns the trust cache off.
        if (options.TrustCacheMaxAge < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "TrustCacheMaxAge must be zero (off) or positive.");

        // The range is inclusive, so both 0 and 3600 are allowed.
        if (options.MinimumTokenTtlSeconds is < 0 or > 3600)
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "MinimumTokenTtlSeconds must be between 0 and 3600.");
    }

    /// <summary>
    /// Called at the start of GetAccessTokenAsync and RequestAsync, which every request path goes
    /// through.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ValtalixDesktopClient));
    }

    /// <summary>Client-side ceiling for a host-driven support-bundle upload (ADR 048).</summary>
    public static readonly TimeSpan SupportBundleUploadTimeout = TimeSpan.FromMinutes(5);
}

public static class BrokerPipeName
{
    /// <summary>
    /// A getter, so the endpoint value is read on every access.
    /// </summary>
    public static string Current => ValtalixEndpoints.Broker;
}
