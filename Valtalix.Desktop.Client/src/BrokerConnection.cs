/*
 * Sends one JSON request to a local broker over a named pipe and turns the single-line JSON reply
 * into either a result or a typed exception. RequestAsync wraps RequestResponseAsync: it returns
 * the result element on success and maps failure codes through MapError. The overloads that take a
 * bool build a default trust policy from it. RequestResponseAsync connects, checks the server with
 * BrokerTrust before writing anything, writes one newline-terminated UTF-8 line and reads one line
 * back. If the write fails on the first attempt, requests accepted by IsSafeToRepeat are sent once
 * more, and the identity verified on that attempt is passed into the next trust check.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.Encodings.Web;

namespace Valtalix.Desktop.Client;

internal static class BrokerConnection
{
    /// <summary>
    /// Builds the trust policy from the flag and leaves requestTimeout unset, so only the connect
    /// timeout and the caller's token bound the exchange.
    /// </summary>
    internal static Task<JsonElement> RequestAsync<TRequest>(
        string pipeName,
        TRequest request,
        JsonTypeInfo<TRequest> typeInfo,
        TimeSpan connectTimeout,
        bool allowUnsignedBroker,
        CancellationToken cancellationToken)
        => RequestAsync(
            pipeName,
            request,
            typeInfo,
            connectTimeout,
            BrokerTrustPolicy.Default(allowUnsignedBroker),
            cancellationToken);

    internal static async Task<JsonElement> RequestAsync<TRequest>(
        string pipeName,
        TRequest request,
        JsonTypeInfo<TRequest> typeInfo,
        TimeSpan connectTimeout,
        BrokerTrustPolicy trust,
        CancellationToken cancellationToken,
        TimeSpan? requestTimeout = null)
    {
        var response = await RequestResponseAsync(
                pipeName,
                request,
                typeInfo,
                connectTimeout,
                trust,
                cancellationToken,
                requestTimeout)
            .ConfigureAwait(false);
        // Success requires both Ok and a non-null Result; Ok without a result becomes
        // malformed_reply instead of a default value.
        if (response.Ok && response.Result is { } result)
        {
            return result;
        }

        if (response.Ok)
        {
            throw new BrokerProtocolException(
                "malformed_reply",
                "Broker success response did not include a result.");
        }

        // A failure reply with a null or blank error still yields an exception, because MapError
        // handles that case.
        throw MapError(response.Error);
    }

    /// <summary>
    /// Like the RequestAsync overload above, this builds the default trust policy from the flag and
    /// sets no request timeout.
    /// </summary>
    internal static Task<BrokerResponse> RequestResponseAsync<TRequest>(
        string pipeName,
        TRequest request,
        JsonTypeInfo<TRequest> typeInfo,
        TimeSpan connectTimeout,
        bool allowUnsignedBroker,
        CancellationToken cancellationToken)
        => RequestResponseAsync(
            pipeName,
            request,
            typeInfo,
            connectTimeout,
            BrokerTrustPolicy.Default(allowUnsignedBroker),
            cancellationToken);

    internal static async Task<BrokerResponse> RequestResponseAsync<TRequest>(
        string pipeName,
        TRequest request,
        JsonTypeInfo<TRequest> typeInfo,
        TimeSpan connectTimeout,
        BrokerTrustPolicy trust,
        CancellationToken cancellationToken,
        TimeSpan? requestTimeout = null)
    {
        // Stays null on the first attempt and is set only before a retry, so the second trust
        // check can see the identity verified on the first.
        BrokerServerIdentity? lastVerifiedServer = null;
        // The loop header has no bound; continue is reachable only when attempt is 1, so there are
        // at most two connections before a return or throw.
        for (var attempt = 1; ; attempt++)
        {
            NamedPipeClientStream? pipe = null;
            try
            {
                // CurrentUserOnly limits the connection to pipes owned by the current user, and
                // the Identification level lets the server identify the client but not impersonate
                // it.
                pipe = new NamedPipeClientStream(
                    ".",
                    pipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly,
                    TokenImpersonationLevel.Identification);
                try
                {
                    // The cast drops fractional milliseconds, so a 1.5 ms timeout becomes 1.
                    await pipe.ConnectAsync(
                            (int)connectTimeout.TotalMilliseconds,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (TimeoutException exception)
                {
                    // A connect timeout is reported the same way as a missing pipe.
                    throw new BrokerPipeNotFoundException(exception.Message, exception);
                }
                catch (FileNotFoundException exception)
                {
                    throw new BrokerPipeNotFoundException(exception.Message, exception);
                }
                catch (IOException exception)
                    when (exception.HResult == unchecked((int)0x80070002))
                {
                    // Only an IOException with this exact HResult counts as a missing pipe; any
                    // other IOException propagates unchanged.
                    throw new BrokerPipeNotFoundException(exception.Message, exception);
                }
                catch (System.Net.Sockets.SocketException exception)
                    when (exception.SocketErrorCode == System.Net.Sockets.SocketError.AccessDenied)
                {
                    // On Unix the pipe is a domain socket, so access denied means the socket
                    // exists but this user cannot open it, which is reported as untrusted rather
                    // than absent.
                    throw new UntrustedBrokerException(
                        "untrusted_broker",
                        "The broker socket cannot be opened by this user: " + exception.Message);
                }
                catch (System.Net.Sockets.SocketException exception)
                {
                    throw new BrokerPipeNotFoundException(exception.Message, exception);
                }

                // The trust check runs before any request bytes are written, so an untrusted
                // server never receives the request.
                var (trustResult, serverIdentity) = await BrokerTrust
                    .ValidateAsync(pipe, trust, cancellationToken, lastVerifiedServer)
                    .ConfigureAwait(false);
                switch (trustResult)
                {
                    case BrokerTrustResult.Untrusted:
                        throw new UntrustedBrokerException(
                            "untrusted_broker",
                            "Broker server signature was not trusted.");
                    case BrokerTrustResult.VerificationTimedOut:
                        // The message shows the shared budget's total when one exists, otherwise
                        // the per-verification timeout, rounded to whole milliseconds: 2500.4 ms
                        // is shown as "2500 ms".
                        var shownBudget = trust.SharedBudget?.Total ?? trust.SignatureVerificationTimeout;
                        var budgetShown = $"{shownBudget.TotalMilliseconds:0} ms";
                        Console.Error.WriteLine(
                            "Valtalix Desktop broker verification timed out after " +
                            $"{budgetShown} (broker_verify_timeout); " +
                            "the broker was neither trusted nor rejected.");
                        throw new BrokerVerificationTimeoutException(
                            BrokerVerificationTimeoutException.ErrorCode,
                            "Valtalix Desktop client could not verify the Valtalix Desktop signature " +
                            $"in time ({budgetShown}).");
                    // Any other trust result lets the request go ahead.
                    default:
                        break;
                }

                // Linked to the caller's token and optionally cancelled after requestTimeout, so
                // the budget covers only the write and the read, not the connect or the trust
                // check.
                using var operationCancellation = CancellationTokenSource
                    .CreateLinkedTokenSource(cancellationToken);
                if (requestTimeout is { } requestBudget)
                {
                    operationCancellation.CancelAfter(requestBudget);
                }

                // leaveOpen keeps disposing the reader from disposing the pipe, which the finally
                // block disposes instead.
                using var reader = new StreamReader(
                    pipe,
                    Encoding.UTF8,
                    detectEncodingFromByteOrderMarks: true,
                    bufferSize: 1024,
                    leaveOpen: true);
                // The encoder writes no byte order mark, and the trailing newline ends the single
                // message line.
                var payload = new UTF8Encoding(false).GetBytes(
                    JsonSerializer.Serialize(request, typeInfo) + Environment.NewLine);
                try
                {
                    await pipe.WriteAsync(payload, operationCancellation.Token)
                        .ConfigureAwait(false);
                    await pipe.FlushAsync(operationCancellation.Token)
                        .ConfigureAwait(false);
                }
                catch (IOException)
                    when (attempt == 1
                        && !cancellationToken.IsCancellationRequested
                        && IsSafeToRepeat(request))
                {
                    // Control falls to the finally block, which disposes this pipe before the loop
                    // reconnects.
                    lastVerifiedServer = serverIdentity;
                    continue;
                }
                catch (IOException exception)
                    when (!cancellationToken.IsCancellationRequested)
                {
                    // Once the caller has cancelled, the IOException propagates unchanged instead
                    // of being wrapped.
                    throw new BrokerUnavailableException(
                        "broker_unavailable",
                        "Valtalix Desktop broker closed the connection while the " +
                        "request was being sent; it was not sent again.",
                        exception);
                }
                // Exactly one line is read; a null result means the stream ended before any line
                // arrived.
                var line = await reader.ReadLineAsync(operationCancellation.Token)
                    .ConfigureAwait(false)
                    ?? throw new BrokerProtocolException("malformed_reply", "Broker closed the pipe without a response.");
                try
                {
                    // A JSON null deserializes to null and is turned into a JsonException, so it
                    // is reported as malformed_reply like any parse error; read and parse failures
                    // are never retried.
                    return JsonSerializer.Deserialize(line, BrokerJsonContext.Default.BrokerResponse)
                        ?? throw new JsonException("Response was empty.");
                }
                catch (JsonException exception)
                {
                    throw new BrokerProtocolException("malformed_reply", "Broker returned malformed JSON.", exception);
                }
            }
            finally
            {
                if (pipe is not null)
                {
                    // Runs on return, on throw and on continue, so each attempt's pipe is disposed
                    // before the next one opens.
                    await pipe.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
    }

    // Only hello and get-token requests are sent once more after the first send fails.
    internal static bool IsSafeToRepeat<TRequest>(TRequest request)
        => request is BrokerHelloRequest or BrokerGetTokenRequest;

    /// <summary>
    /// Sign-in-related codes become NotSignedInException and known protocol codes keep the broker's
    /// message. An unknown code keeps its code but gets a generated message: "offline" becomes
    /// NotSignedInException("offline", message), while "xyz" becomes a BrokerProtocolException
    /// whose message names "xyz".
    /// </summary>
    private static ValtalixDesktopException MapError(BrokerError? error)
    {
        if (error is null || string.IsNullOrWhiteSpace(error.Code))
        {
            return new BrokerProtocolException(
                "malformed_reply",
                "Broker failure response did not include an error.");
        }

        return error.Code switch
        {
            "not_signed_in" or
            "interaction_required" or
            "refresh_failed" or
            "offline" => new NotSignedInException(error.Code, error.Message),

            "unsupported_version" or
            "bad_request" or
            "internal" => new BrokerProtocolException(error.Code, error.Message),

            _ => new BrokerProtocolException(
                error.Code,
                "Broker returned an unknown error code: " + error.Code),
        };
    }
}
