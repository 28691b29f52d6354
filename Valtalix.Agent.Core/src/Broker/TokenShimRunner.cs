/*
 * Turns the result of a broker connect delegate into a TokenShimOutcome, so callers get a response
 * and exit code instead of an exception. Exit code 0 means an Ok response. Code 1 means a non-Ok
 * response or an unavailable or uninstalled broker. Code 2 means an untrusted broker, and 3 means
 * any timeout or an invalid timeout setting.
 */
using System.Text.Json;
using Valtalix.Desktop.Client;

namespace Valtalix.Agent.Core.Broker;

public sealed class TokenShimRunner
{
    public async Task<TokenShimOutcome> RunAsync(
        Func<Task<BrokerResponse>> connect,
        string desktopExecutable,
        Func<string, bool> launch,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // DesktopLaunchRetry receives the connect delegate with the executable and launch
            // callback; any exception it lets escape is mapped by the catches below.
            var response = await DesktopLaunchRetry.ConnectAsync(
                    connect, desktopExecutable, launch, cancellationToken);
            return FromResponse(response);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The shim's single overall deadline expired; always a timeout, never on the
            // raw-CancellationToken path that would map as user_cancelled / exit 0.
            return Error("timeout", "Valtalix broker request timed out.", 3);
        }
        catch (TokenShimTimeoutException ex)
        {
            return Error("timeout", ex.Message, 3);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from a token other than the caller's is still reported as a timeout,
            // not a cancellation.
            return Error("timeout", "Valtalix broker request timed out.", 3);
        }
        catch (UntrustedBrokerException ex)
        {
            return Error(ex.Code, ex.Message, 2);
        }
        catch (UnauthorizedAccessException ex)
        {
            return Error("untrusted_broker", ex.Message, 2);
        }
        catch (BrokerVerificationTimeoutException ex)
        {
            return Error(ex.Code, ex.Message, 3);
        }
        catch (DesktopNotInstalledException ex) { return Error(ex.Code, ex.Message, 1); }
        catch (BrokerUnavailableException ex) { return Error(ex.Code, ex.Message, 1); }
        catch { return Error("broker_unavailable", "Valtalix Desktop broker is unavailable.", 1); }
    }

    /// <summary>
    /// Reports a bad timeout setting in the same error shape, with exit code 3.
    /// </summary>
    public static TokenShimOutcome InvalidConfiguration(TokenShimConfigurationException error) =>
        Error("invalid_timeout", error.Message, 3);

    private static TokenShimOutcome FromResponse(BrokerResponse response) =>
        new(response, response.Ok ? 0 : 1);

    /// <summary>
    /// Error outcomes always have Ok false and a null second field, carrying only the code and
    /// message.
    /// </summary>
    private static TokenShimOutcome Error(string code, string message, int exitCode) =>
        new(new BrokerResponse(false, null, new BrokerError(code, message)), exitCode);
}
