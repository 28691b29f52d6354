using System.Reflection;

namespace Valtalix.Tests;

/// <summary>
/// Runs the agent's <c>Cli.RunAsync</c> in this process with the dev root allowed, capturing what it
/// prints. Console is process-wide, so every class that uses it joins the "Cli" collection.
/// </summary>
internal static class CliRunner
{
    public static async Task<(int Exit, string Stdout, string Stderr)> RunAsync(params string[] args)
    {
        var (oldOut, oldError) = (Console.Out, Console.Error);
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        Environment.SetEnvironmentVariable("VALTALIX_DEV_ROOT", "1");
        // Cli keeps the opened payload folders and the result pipe for its process; each run here
        // is a process of its own.
        foreach (var name in new[] { "_folders", "_refusedSeals", "_resultPipe" })
            typeof(Cli).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try { return (await Cli.RunAsync(args), stdout.ToString(), stderr.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }
}

[CollectionDefinition("Cli", DisableParallelization = true)]
public sealed class CliCollection;
