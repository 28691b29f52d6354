using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Valtalix.Desktop.Client;

// The discovery session records the named pipe the broker served, but not which image served it. A same-account
// process can claim a discovery session and bind their own instance of the broker pipe name.
//
// BrokerTrust validates the process serving that connected pipe.
internal static class BrokerTrust {
    internal const string Publisher = "Valtalix Inc";
    // True continues with discovery session validation; false fails the client closed.
    internal static bool Validate(NamedPipeClientStream pipe, bool allowUnsignedBroker) =>
        Validate(pipe, BrokerTrustPolicy.Default(allowUnsignedBroker)) == BrokerTrustResult.Trusted;

    /// <summary>
    /// Blocks the calling thread until the asynchronous check completes.
    /// </summary>
    internal static BrokerTrustResult Validate(NamedPipeClientStream pipe, BrokerTrustPolicy policy) =>
        ValidateAsync(pipe, policy, CancellationToken.None).GetAwaiter().GetResult();

    internal static async Task<BrokerTrustResult> ValidateAsync(
        NamedPipeClientStream pipe,
        BrokerTrustPolicy policy,
        CancellationToken cancellationToken) =>
        (await ValidateAsync(pipe, policy, cancellationToken, verified: null).ConfigureAwait(false)).Result;

    // The identity is returned only when this validation decision admitted the live broker.
    internal static async Task<(BrokerTrustResult Result, BrokerServerIdentity? Identity)> ValidateAsync(
        NamedPipeClientStream pipe,
        BrokerTrustPolicy policy,
        CancellationToken cancellationToken,
        BrokerServerIdentity? verified)
    {
        if (policy.AllowUnsignedBroker)
        {
            Console.Error.WriteLine("WARNING: AllowUnsignedBroker is enabled; broker signature validation (Authenticode on Windows, code signature on macOS) is bypassed. Never enable it in a shipped build.");
            return (BrokerTrustResult.Trusted, null);
        }

        string? image = null;
        string? brokerInstance = null;
        BrokerImage? pinnedImage = null;
        if (policy.ServerIdentity is not null)
        {
            var serverIdentity = policy.ServerIdentity(pipe);
            // A null identity from the override rejects the broker outright.
            if (serverIdentity is not { } serverIdentityValue)
                return (BrokerTrustResult.Untrusted, null);
            (image, brokerInstance, _) = serverIdentityValue;
        }
        else if (policy.ProcessProbe is not null || OperatingSystem.IsWindows())
        {
            var probe = policy.ProcessProbe ?? WindowsBrokerProcessProbe.Instance;
            if (probe.ServerProcessId(pipe) is not { } serverProcessId ||
                BrokerImage.Pin(probe, serverProcessId) is not { } pin)
            {
                return (BrokerTrustResult.Untrusted, null);
            }
            pinnedImage = pin;
            image = pin.Path;
            brokerInstance = pin.Instance;
            if (brokerInstance is null)
            {
                // Reading the pinned PID's package identity can lose the race against broker shutdown and
                // PID reuse. An unstamped discovery image is therefore not cacheable.
                policy = policy with { TrustCacheMaxAge = TimeSpan.Zero };
            }
        }
        else if (policy.Verifier is null && OperatingSystem.IsMacOS())
        {
            // Bind the audit token captured on the connected pipe, not anything the peer
            // asserts afterwards.
            SafePipeHandle handle = pipe.SafePipeHandle;
            // Offload to the pool with an independent token and bound the await, so a hung
            // Security.framework call cannot hang the caller. On timeout the in-flight check may still run
            // to completion in the background, but the caller proceeds against a deadline.
            try
            {
                var result = await Task.Run(() => MacCodeSigning.VerifyPeer(handle, policy.MacRequirement), CancellationToken.None)
                    .WaitAsync(policy.SignatureVerificationTimeout, cancellationToken).ConfigureAwait(false);
                return ((result == SignatureVerificationResult.Trusted) ? BrokerTrustResult.Trusted : BrokerTrustResult.Untrusted, null);
            }
            catch (TimeoutException)
            {
                return (BrokerTrustResult.VerificationTimedOut, null);
            }
        }
        // Neither Windows nor macOS: no broker signature can be checked, so none is trusted.
        else if (policy.Verifier is null) return (BrokerTrustResult.Untrusted, null);

        try
        {
            // An identity is only formed when an instance is known. Without one there is no reuse
            // shortcut and no identity is returned.
            BrokerServerIdentity? serverIdentity = brokerInstance is not null
                ? new BrokerServerIdentity(image, brokerInstance, pinnedImage?.File)
                : null;
            if (serverIdentity is { } live && verified == live)
            {
                // A matching earlier verification skips the signature check, but an exited broker
                // is still rejected.
                if (Exited(pinnedImage)) return (BrokerTrustResult.Untrusted, null);
                return (BrokerTrustResult.Trusted, serverIdentity);
            }
            // Detach pin ownership from this attempt. A request cancellation after the pin must not
            // release kernel structures while a shared verifier owns the image.
            BrokerImage? pinned = pinnedImage;
            // Ownership of the pin moves to VerifyShared, which disposes it either in the factory
            // or when losing the race. Clearing the local stops the outer finally from disposing
            // it a second time.
            pinnedImage = null;

            SignatureVerificationBudget? budget = policy.SharedBudget;
            if (budget is not null)
            {
                // One snapshot serves as both the verifier timeout and the wait bound. For
                // example, with 3 s left both get 3 s, so nothing downstream can outlast the
                // budget.
                var remaining = budget.Remaining;
                if (remaining <= TimeSpan.Zero)
                {
                    pinned?.Dispose();
                    return (BrokerTrustResult.VerificationTimedOut, null);
                }

                // The budget owns expiry and charging. The caller may cancel the wait, but cannot stop the
                // shared verification (which may have other waiters) or bypass the charge.
                var stopwatch = Stopwatch.StartNew();
                BrokerTrustResult shared;
                try
                {
                    // Downstream work observes the enclosing budget, not the full policy value. A sibling timeout
                    // contract applying its own duration here would over-extend the caller's single verification
                    // budget and detach shared verifier work from that budget's expiry.
                    shared = await VerifyShared(
                            image ?? string.Empty,
                            policy with { SignatureVerificationTimeout = remaining },
                            brokerInstance,
                            pinned)
                        .WaitAsync(remaining, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    shared = BrokerTrustResult.VerificationTimedOut;
                }
                finally
                {
                    // Elapsed time is charged even when the wait is cancelled or times out.
                    budget.Charge(stopwatch.Elapsed);
                }

                serverIdentity = shared is BrokerTrustResult.Trusted ? serverIdentity : null;
                return (shared, serverIdentity);
            }

            var result = await VerifyShared(
                    image ?? string.Empty,
                    policy,
                    brokerInstance,
                    pinned)
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
            serverIdentity = result is BrokerTrustResult.Trusted ? serverIdentity : null;
            return (result, serverIdentity);
        }
        finally
        {
            pinnedImage?.Dispose();
        }
    }

    // Coalesce callers once the process-snapshot read has produced the stable path and optional instance keys.
    // Each caller still handles its own wait cancellation, the verifier timeout remains the lifetime bound,
    // and the value factory dispatches onto the thread pool so the first awaiting continuation never runs the
    // synchronous verifier on its own thread.
    private static readonly ConcurrentDictionary<string, Lazy<Task<BrokerTrustResult>>> InFlight = new(StringComparer.Ordinal);

    internal static Task<BrokerTrustResult> VerifyShared(
        string image,
        BrokerTrustPolicy policy,
        string? instance,
        BrokerImage? pinned = null)
    {
        // The timeout, cache age and verifier reference identity are part of the key, so callers
        // with different policies never share one result. The default verifier contributes 0.
        string key = string.Join(
            '\n',
            BrokerTrustCache.Key(image, Publisher, instance, pinned?.File),
            policy.SignatureVerificationTimeout.Ticks,
            policy.TrustCacheMaxAge.Ticks,
            policy.Verifier is null ? 0 : RuntimeHelpers.GetHashCode(policy.Verifier));

        Lazy<Task<BrokerTrustResult>> valueFactory = new(
            () => Task.Run(() =>
            {
                try
                {
                    return Verify(image, policy, Publisher, instance, pinned);
                }
                finally
                {
                    pinned?.Dispose();
                }
            }));
        var pending = InFlight.GetOrAdd(key, valueFactory);
        // If another caller's entry won the add, this pin never reaches a verifier and is released
        // here. The winning factory releases its own pin in its finally block.
        if (!ReferenceEquals(pending, valueFactory)) pinned?.Dispose();
        var task = pending.Value;
        // Remove the exact completed instance after the shared computation finishes.
        _ = task.ContinueWith(_ => InFlight.TryRemove(new KeyValuePair<string, Lazy<Task<BrokerTrustResult>>>(key, pending)), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return task;
    }

    // Cache is bypassed rather than merely not populated when identity cannot be read on either edge:
    // otherwise a broker could ride the preceding entry across an untrusted window.
    internal static BrokerTrustResult Verify(
        string image,
        BrokerTrustPolicy policy,
        string publisher = Publisher,
        string? instance = null,
        BrokerImage? pinned = null)
    {
        Func<DateTimeOffset> clock = policy.Clock ?? (() => DateTimeOffset.UtcNow);
        bool cacheEnabled = policy.TrustCacheMaxAge > TimeSpan.Zero;
        // A pinned file identity describes the opened image itself, so it takes precedence over
        // reading the path again.
        BrokerFileIdentity? before = pinned?.File ?? (cacheEnabled ? BrokerFileIdentity.TryRead(image) : null);
        string key = BrokerTrustCache.Key(image, publisher, instance, before);
        // A cache hit needs a readable identity equal to the stored one and an age strictly below
        // the maximum. With a 5 min maximum, an entry 4:59 old hits and one 5:00 old misses.
        if (cacheEnabled && before is { } identity &&
            BrokerTrustCache.TryGet(key, out var cached) &&
            cached.Identity == identity &&
            clock() - cached.VerifiedAt < policy.TrustCacheMaxAge)
        {
            // A cached admission does not count once the pinned broker has exited.
            if (Exited(pinned))
            {
                BrokerTrustCache.Remove(key);
                return BrokerTrustResult.Untrusted;
            }
            return BrokerTrustResult.Trusted;
        }

        var verifier = policy.Verifier;
        SignatureVerificationResult result = verifier is not null
            ? verifier(image, publisher, policy.SignatureVerificationTimeout)
            : Authenticode.VerifyCodeSigning(image, pinned?.Handle, publisher, policy.SignatureVerificationTimeout);
        // If the broker exited while being checked, the result is downgraded so it is neither
        // cached nor admitted.
        if (result == SignatureVerificationResult.Trusted && Exited(pinned)) result = SignatureVerificationResult.Invalid;
        if (result == SignatureVerificationResult.Trusted)
        {
            if (cacheEnabled && before is { } admitted &&
                (pinned is not null || BrokerFileIdentity.TryRead(image) == admitted))
            {
                BrokerTrustCache.Set(key, new BrokerTrustCache.Entry(admitted, clock()));
            }
            return BrokerTrustResult.Trusted;
        }
        // Any failed check evicts the entry, so an earlier admission cannot outlive it.
        BrokerTrustCache.Remove(key);
        return result == SignatureVerificationResult.TimedOut
            ? BrokerTrustResult.VerificationTimedOut
            : BrokerTrustResult.Untrusted;
    }

    private static bool Exited(BrokerImage? pinned)
    {
        if (pinned is null || !pinned.HasExited()) return false;
        Console.Error.WriteLine($"Valtalix Desktop broker process {pinned.ProcessId} exited before its check ended; the broker is not trusted.");
        return true;
    }
}
