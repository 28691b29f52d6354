using System.Globalization;

namespace Valtalix.Agent.Core.Broker;

/// <summary>
/// The token shim's whole time budget, and the rules that route its verdict.
///
/// Held apart from the shim itself so the budget can be exercised without capturing a
/// console process's standard output, and so the ceiling the broker must respect is computed in
/// exactly one place.
/// </summary>
public sealed record TokenShimBudget(TimeSpan Request, TimeSpan Verification)
{
    /// <summary>Fixed slack added on top of the phase timeouts.</summary>
    public static readonly TimeSpan Margin = TimeSpan.FromSeconds(5);

    /// <summary>The ceiling the combined budget must stay under.</summary>
    public static readonly TimeSpan MaxProcess = TimeSpan.FromHours(1);

    /// <summary>
    /// Phases governed by <see cref="Request"/>: the status and resource reads and the grant.
    /// Each owns its full timeout, so a worst case is one on each of them. The signature
    /// verification is governed by <see cref="Verification"/>.
    /// </summary>
    public const int RequestPhases = 3;

    /// <summary>
    /// The backstop that turns a silently dead broker into a verdict. It outlives every phase it
    /// contains.
    /// </summary>
    public TimeSpan Process => Request * RequestPhases + Verification + Margin;

    /// <summary>
    /// Reads the budget from its two environment variables, falling back to the request default
    /// of <see cref="ShimTimeout"/> and the verification default of
    /// <see cref="Valtalix.Desktop.Client.BrokerTrustPolicy.DefaultSignatureVerificationTimeout"/>.
    /// </summary>
    public static TokenShimBudget FromEnvironment(Func<string, string?> environment)
    {
        // Both variables are parsed before the total is checked, so a malformed value is reported
        // ahead of an over-long sum.
        var budget = new TokenShimBudget(
            Request: Milliseconds(environment, "VALTALIX_SHIM_TIMEOUT_MS", ShimTimeout.Default),
            Verification: Milliseconds(environment,
                "VALTALIX_SHIM_VERIFY_TIMEOUT_MS",
                Valtalix.Desktop.Client.BrokerTrustPolicy.DefaultSignatureVerificationTimeout));

        // Each part is at most int.MaxValue ms, so the sum fits a TimeSpan and this check, not an
        // overflow, rejects it. For example 3 × 1,200,000 + 60,000 + 5,000 = 3,665,000 ms, which
        // is over 3,600,000. Exactly one hour passes.
        if (budget.Process > MaxProcess)
            throw new TokenShimConfigurationException(
                $"{RequestPhases} times VALTALIX_SHIM_TIMEOUT_MS plus "
                + "VALTALIX_SHIM_VERIFY_TIMEOUT_MS"
                + $" plus {Margin.TotalMilliseconds:0} ms must be at most {MaxProcess.TotalMilliseconds:0} ms"
                + $" (one hour); it is {budget.Process.TotalMilliseconds:0} ms.");

        return budget;
    }

    /// <summary>
    /// Silently accepting a misspelled or out-of-range value would run the shim with a budget the
    /// user believed they had raised, so a bad override is rejected rather than ignored.
    /// </summary>
    private static TimeSpan Milliseconds(
        Func<string, string?> environment, string name, TimeSpan fallback)
    {
        var text = environment(name);
        // An unset or whitespace-only variable means no override.
        if (string.IsNullOrWhiteSpace(text)) return fallback;

        // NumberStyles.None rejects signs, separators and decimals, so "-5", "1,000" and "1.5"
        // throw. Values above int.MaxValue fail to parse, and zero is refused by the check below.
        if (int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var milliseconds)
            && milliseconds > 0)
            return TimeSpan.FromMilliseconds(milliseconds);

        // Only the first 32 characters are echoed, which keeps the message bounded.
        var shown = text.Length > 32 ? text[..32] + "..." : text;
        throw new TokenShimConfigurationException(
            $"{name} must be a whole number of milliseconds from 1 to {int.MaxValue}; it is \"{shown}\".");
    }
}

/// <summary>
/// The environment supplied a timeout that is not a usable duration.
/// </summary>
public sealed class TokenShimConfigurationException(string message) : Exception(message)
{
    /// <summary>Stable code recorded in the debug log rather than the notice's free text.</summary>
    public const string ErrorCode = "invalid_timeout";
}

/// <summary>
/// One of the broker's time guards fired.
/// </summary>
public sealed class TokenShimTimeoutException(string message) : Exception(message);
