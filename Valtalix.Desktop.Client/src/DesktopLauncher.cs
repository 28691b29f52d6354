/*
 * Starts the desktop app in the background and lets a caller connect to its broker, launching the
 * app if it isn't running. LaunchRegisteredDesktop uses the macOS bundle launcher or, on Windows,
 * a per-user registry path, and reports failures as DesktopNotInstalledException or
 * BrokerUnavailableException with a code string. DesktopLaunchRetry.ConnectAsync tries a
 * connection once, calls the supplied launch delegate only when the pipe is missing or times out,
 * and then keeps retrying.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Valtalix.Desktop.Client;

internal static class DesktopLauncher
{
    public static void LaunchRegisteredDesktop(bool detachFromHost = false)
    {
        if (OperatingSystem.IsMacOS())
        {
            LaunchMacDesktop();
            return;
        }

        // Any platform other than macOS or Windows is reported as not installed, since the app has
        // no launch path there.
        if (!OperatingSystem.IsWindows())
        {
            throw new DesktopNotInstalledException("app_not_installed", "Valtalix Desktop is not installed for this user.");
        }

        using var key = Registry.CurrentUser.OpenSubKey("Software\\Valtalix\\Desktop");
        var exe = key?.GetValue("ExePath") as string;
        // A registry value pointing at a deleted file also counts as not installed, not as a
        // launch failure.
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
        {
            throw new DesktopNotInstalledException("app_not_installed", "Valtalix Desktop is not installed for this user.");
        }

        try
        {
            if (detachFromHost)
            {
                WindowsDesktopLaunch.Start(exe);
                return;
            }
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, ArgumentList = { "--background" } });
        }
        catch (Exception exception)
        {
            // Launch errors on either start path surface with the same app_launch_failed code.
            throw new BrokerUnavailableException("app_launch_failed", "Valtalix Desktop could not be started.", exception);
        }
    }

    private static void LaunchMacDesktop()
    {
        int exitCode;
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // The arguments ask open to start a new instance (-n) by bundle id (-b) without
            // bringing it to the front (-g), and pass --background through to the app.
            foreach (var arg in new[] { "-g", "-n", "-b", "com.valtalix.desktop", "--args", "--background" })
            {
                psi.ArgumentList.Add(arg);
            }

            using var process = Process.Start(psi) ?? throw new InvalidOperationException("open did not start.");
            // If open hasn't exited after 10 seconds, the launch is treated as successful without
            // checking an exit code.
            if (!process.WaitForExit(10_000))
            {
                return;
            }

            exitCode = process.ExitCode;
        }
        catch (Exception exception)
        {
            throw new BrokerUnavailableException("app_launch_failed", "Valtalix Desktop could not be started.", exception);
        }

        if (exitCode != 0)
        {
            // A non-zero exit from open, such as for an unknown bundle id, is reported as not
            // installed.
            throw new DesktopNotInstalledException("app_not_installed", "Valtalix Desktop is not installed for this user.");
        }
    }
}

internal static class DesktopLaunchRetry
{
    internal static async Task<T> ConnectAsync<T>(
        Func<Task<T>> connect,
        string desktopExecutable,
        Func<string, bool> launch,
        CancellationToken cancellationToken)
    {
        try
        {
            return await connect().WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is BrokerPipeNotFoundException or TimeoutException)
        {
            if (string.IsNullOrWhiteSpace(desktopExecutable))
            {
                throw new DesktopNotInstalledException(
                    "app_not_installed",
                    "Valtalix Desktop is not installed for this user.");
            }

            try
            {
                // A false result from the launch delegate is reported as broker_unavailable.
                if (!launch(desktopExecutable))
                {
                    throw new BrokerUnavailableException(
                        "broker_unavailable",
                        "Valtalix Desktop broker is unavailable.",
                        null);
                }
            }
            catch (ValtalixDesktopException)
            {
                throw;
            }
            catch (Exception launchError)
            {
                throw new BrokerUnavailableException(
                    "app_launch_failed",
                    "Valtalix Desktop could not be started.",
                    launchError);
            }

            // Retries every 250 ms with no attempt limit, so only a successful connection,
            // cancellation or a different exception ends the loop.
            while (true)
            {
                try
                {
                    return await connect().WaitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception retryException) when (
                    retryException is BrokerPipeNotFoundException or TimeoutException)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
