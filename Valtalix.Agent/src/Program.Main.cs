/*
 * On Windows, limits default DLL search to System32, then runs the CLI with the arguments and
 * returns its exit code.
 */
using Valtalix.Desktop.Client.Cli;

internal class Program
{
    private const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800;

    private static async Task<int> Main(string[] args)
    {
        if (OperatingSystem.IsWindows())
        {
            // Set before the CLI runs, so libraries it loads afterwards use this search order.
            Native.SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_SYSTEM32);
        }

        return await Cli.RunAsync(args);
    }
}
