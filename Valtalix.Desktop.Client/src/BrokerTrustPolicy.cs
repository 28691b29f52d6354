/*
 * Groups the settings that decide whether a broker may be trusted: whether an unsigned broker is
 * allowed, how long signature checks may take, and optional hooks for verification, the clock,
 * server identity and process probing. It also defines a thread-safe time budget that several
 * signature checks can charge at once.
 */
using System;
using System.IO.Pipes;
using System.Threading;

namespace Valtalix.Desktop.Client;

internal sealed record BrokerTrustPolicy(
    bool AllowUnsignedBroker,
    TimeSpan SignatureVerificationTimeout,
    Func<string, string, TimeSpan, SignatureVerificationResult>? Verifier = null)
{
    public static readonly TimeSpan DefaultSignatureVerificationTimeout =
        TimeSpan.FromMinutes(5);

    public static readonly TimeSpan DefaultTrustCacheMaxAge = TimeSpan.FromHours(1);

    public TimeSpan TrustCacheMaxAge { get; init; } = DefaultTrustCacheMaxAge;

    public Func<DateTimeOffset>? Clock { get; init; }

    public SignatureVerificationBudget? SharedBudget { get; init; }

    public Func<NamedPipeClientStream, BrokerServerIdentity?>? ServerIdentity { get; init; }

    public IBrokerProcessProbe? ProcessProbe { get; init; }

    public string MacRequirement { get; init; } = MacCodeSigning.DefaultRequirement;

    /// <summary>
    /// Only the unsigned flag is chosen here: the timeout is five minutes, the verifier and other
    /// hooks stay null, and the cache age is one hour.
    /// </summary>
    public static BrokerTrustPolicy Default(bool allowUnsignedBroker) =>
        new(allowUnsignedBroker, DefaultSignatureVerificationTimeout);
}

internal sealed class SignatureVerificationBudget
{
    /// <summary>
    /// Time charged so far, read and written only through Interlocked.
    /// </summary>
    private long _spentTicks;

    public SignatureVerificationBudget(TimeSpan total) => Total = total;

    public TimeSpan Total { get; }

    public TimeSpan Remaining
    {
        get
        {
            var left = Total - TimeSpan.FromTicks(Interlocked.Read(ref _spentTicks));
            // Clamped at zero, so a budget of 5 minutes with 6 minutes charged reports zero rather
            // than minus one minute.
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Deducts elapsed time from the budget. Interlocked because several
    /// checks may charge the same budget at once.
    /// </summary>
    public void Charge(TimeSpan elapsed) =>
        Interlocked.Add(ref _spentTicks, elapsed.Ticks);
}
