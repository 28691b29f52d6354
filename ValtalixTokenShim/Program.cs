using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Valtalix.Agent.Core.Broker;
using Valtalix.Desktop.Client;

/// <summary>
/// valtalix-token: OrCAD Capture's Tcl cannot speak the broker's pipe protocol, so its autoload
/// script starts this program, which asks the Valtalix Desktop broker for a token and prints the
/// broker's reply as one JSON line. The exit code is the outcome's: 0 ok, 1 unavailable or
/// refused, 2 untrusted broker, 3 timeout or a bad timeout setting.
/// </summary>
internal static class Program
{
    /// <summary>The client identity, as `--name value` pairs like the agent's arguments.</summary>
    private static readonly string[] Names = ["--product", "--product-version", "--extension-id", "--extension-version", "--min-ttl"];

    private static async Task<int> Main(string[] args)
    {
        TokenShimBudget budget;
        try { budget = TokenShimBudget.FromEnvironment(Environment.GetEnvironmentVariable); }
        catch (TokenShimConfigurationException error) { return Write(TokenShimRunner.InvalidConfiguration(error)); }

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index < args.Length; index += 2)
        {
            if (index + 1 == args.Length || !Names.Contains(args[index]))
                return Write(Refused("invalid_args", "Unknown argument or missing value: " + args[index] + "."));
            values[args[index]] = args[index + 1];
        }
        // The broker client's own default minimum lifetime.
        var minTtl = 300;
        if (values.TryGetValue("--min-ttl", out var ttl) && !int.TryParse(ttl, NumberStyles.None, CultureInfo.InvariantCulture, out minTtl))
            return Write(Refused("invalid_args", "--min-ttl must be a whole number of seconds."));
        var info = new BrokerClientInfo(
            values.GetValueOrDefault("--product", ""), values.GetValueOrDefault("--product-version", ""),
            values.GetValueOrDefault("--extension-id", ""), values.GetValueOrDefault("--extension-version", ""));

        // The backstop: a broker that stops answering still ends in a verdict on stdout, never in
        // a Capture session waiting on a silent child.
        using var watchdog = new TokenShimWatchdog(budget.Process, () =>
        {
            Write(Refused("timeout", "Valtalix broker request timed out."));
            Environment.Exit(3);
        });
        // The broker's signature check stays in force: there is no setting that skips it.
        var outcome = await TokenShimHost.RunAsync(
            info, minTtl, budget, ValtalixEndpoints.Broker, DesktopExecutable(), Launch,
            allowUnsignedBroker: false, CancellationToken.None);
        // Lost to the watchdog, which has written the timeout and is ending the process.
        if (!watchdog.TryComplete()) return 3;
        return Write(outcome);
    }

    private static TokenShimOutcome Refused(string code, string message) =>
        new(new BrokerResponse(false, null, new BrokerError(code, message)), 3);

    private static int Write(TokenShimOutcome outcome)
    {
        Console.Out.WriteLine(JsonSerializer.Serialize(outcome.Response, BrokerJsonContext.Default.BrokerResponse));
        return outcome.ExitCode;
    }

    /// <summary>
    /// Where DesktopLauncher reads it: the user's registered Desktop on Windows. Elsewhere, and
    /// when none is registered, "" makes an absent broker read as app_not_installed.
    /// </summary>
    private static string DesktopExecutable()
    {
        if (!OperatingSystem.IsWindows()) return "";
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valtalix\Desktop");
        var exe = key?.GetValue("ExePath") as string;
        return !string.IsNullOrWhiteSpace(exe) && File.Exists(exe) ? exe : "";
    }

    /// <summary>Starts Desktop in the background, as DesktopLauncher does; a failure throws.</summary>
    private static bool Launch(string executable)
    {
        using var process = Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true, ArgumentList = { "--background" } });
        return true;
    }
}
