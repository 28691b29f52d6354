namespace Valtalix.Desktop.Client;

/// <summary>
/// The trust decision on the process serving the broker pipe. A timed-out check is neither trusted
/// nor rejected, so the caller can report broker_verify_timeout instead of untrusted_broker.
/// </summary>
internal enum BrokerTrustResult
{
    // Untrusted is the zero value, so an unset decision never admits a broker.
    Untrusted = 0,
    Trusted = 1,
    VerificationTimedOut = 2,
}
