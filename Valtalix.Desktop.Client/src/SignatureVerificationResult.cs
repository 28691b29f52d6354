namespace Valtalix.Desktop.Client;

/// <summary>
/// The outcome of one code-signature check. TimedOut stays apart from Invalid so a caller can tell
/// "rejected" from "never answered".
/// </summary>
public enum SignatureVerificationResult
{
    // Invalid is the zero value, so an unset result never reads as a pass.
    Invalid = 0,
    Valid = 1,
    TimedOut = 2,

    /// <summary>
    /// The same value as Valid: the broker checks compare Authenticode's Valid with Trusted.
    /// </summary>
    Trusted = Valid,
}
