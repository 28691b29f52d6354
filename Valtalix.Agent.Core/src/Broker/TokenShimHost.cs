/*
 * Runs one token request against the desktop broker over a named pipe. It builds a trust policy
 * from the budget and options, then hands a connect delegate, the desktop executable and the
 * launch callback to TokenShimRunner. Each run of the delegate sends a hello request and then a
 * getToken request, each with a fresh Guid, and returns only the getToken response. Every attempt
 * shares one deadline, reachBy, computed once from budget.Request, and one attempt counter
 * captured by the local functions, so later calls of the delegate see less time and higher counts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Valtalix.Desktop.Client;

namespace Valtalix.Agent.Core.Broker;

public static class TokenShimHost
{
    /// <summary>
    /// The per-attempt pipe timeout is clamped between this cap and the floor below, whatever time
    /// remains before the shared deadline.
    /// </summary>
    private static readonly TimeSpan AttemptWindowCap = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan AttemptWindowFloor = TimeSpan.FromMilliseconds(250);

    public static Task<TokenShimOutcome> RunAsync(
        BrokerClientInfo info,
        int minTtl,
        TokenShimBudget budget,
        string pipeName,
        string desktopExecutable,
        Func<string, bool> launch,
        bool allowUnsignedBroker,
        CancellationToken cancellationToken,
        Func<string, string, TimeSpan, SignatureVerificationResult>? verifier = null,
        TimeSpan? trustCacheMaxAge = null,
        Func<(string Account, string Domain)?>? serverIdentity = null)
    {
        // ServerIdentity wraps the optional tuple callback as a BrokerServerIdentity, yielding
        // null whenever the callback returns null; the adapter ignores its own argument.
        var trust = new BrokerTrustPolicy(allowUnsignedBroker, budget.Verification, verifier)
        {
            TrustCacheMaxAge = trustCacheMaxAge ?? BrokerTrustPolicy.DefaultTrustCacheMaxAge,
            SharedBudget = new SignatureVerificationBudget(budget.Verification),
            ServerIdentity = serverIdentity is null
                ? null
                : _ => serverIdentity() is { } identity
                    ? new BrokerServerIdentity(identity.Account, identity.Domain)
                    : null,
        };
        var reachBy = DateTimeOffset.UtcNow + budget.Request;
        var attempts = 0;

        async Task<BrokerResponse> ConnectAsync()
        {
            async Task<BrokerResponse> AttemptAsync<T>(T request, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
            {
                var attempt = Interlocked.Increment(ref attempts);
                var window = reachBy - DateTimeOffset.UtcNow;
                // Example: with 20 s left to reachBy the attempt gets 15 s; with 100 ms left, or
                // with reachBy already passed and the window negative, it still gets the 250 ms
                // floor.
                var timeout = window > AttemptWindowCap ? AttemptWindowCap : window < AttemptWindowFloor ? AttemptWindowFloor : window;
                try
                {
                    return await BrokerConnection.RequestResponseAsync(
                            pipeName, request, typeInfo, timeout, trust, cancellationToken, budget.Request)
                        .ConfigureAwait(false);
                }
                // A present pipe that never served within its reach — the SCM is still
                // starting a demand-start service (ERROR_PIPE_BUSY has no mapping in .NET,
                // so it surfaces as a timeout). The first attempt keeps current behavior.
                catch (Exception ex) when ((ex is BrokerPipeNotFoundException or TimeoutException) && attempt > 1
                    && DateTimeOffset.UtcNow >= reachBy)
                {
                    // Only an attempt after the first that fails once the shared deadline has
                    // passed becomes a shim timeout; earlier failures propagate unchanged to the
                    // runner.
                    throw new TokenShimTimeoutException("Valtalix broker request timed out.");
                }
            }

            // The hello reply is discarded; if this call throws, the getToken request is never
            // sent.
            await AttemptAsync(new BrokerHelloRequest(1, Guid.NewGuid(), "hello", info),
                    BrokerJsonContext.Default.BrokerHelloRequest)
                .ConfigureAwait(false);
            return await AttemptAsync(new BrokerGetTokenRequest(1, Guid.NewGuid(), "getToken", minTtl),
                    BrokerJsonContext.Default.BrokerGetTokenRequest)
                .ConfigureAwait(false);
        }

        return new TokenShimRunner().RunAsync(ConnectAsync, desktopExecutable, launch, cancellationToken);
    }
}
