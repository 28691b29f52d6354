namespace Valtalix.Agent.Core.Elevation;

/// <summary>
/// The flags that make the agent an elevated child (<c>--elevated-child</c>,
/// <c>--result-pipe</c>) and the rules that come with them: the child keeps no log of its own,
/// since its parent writes every line it forwards, and it never asks for elevation again.
/// </summary>
public static class ElevatedChildArguments
{
    /// <summary>The reason a command line is refused, or null when it may run.</summary>
    public static string? Reject(bool elevatedChild, string? log) =>
        elevatedChild && log is not null
            ? "--log cannot be given to an elevated child: it forwards its log lines to its parent over the result pipe."
            : null;

    /// <summary>
    /// Why this process may not start an elevated child, or null when it may. A child that asked
    /// again would chain prompts and hand its result to a parent that is not listening.
    /// </summary>
    public static string? RefuseElevation(bool elevatedChild) =>
        elevatedChild ? "The elevated agent does not ask for administrator rights again." : null;

    /// <summary>The parent's arguments with the child's own flags added at the end.</summary>
    public static List<string> Complete(IEnumerable<string> arguments, string resultPipe) =>
        [.. arguments, "--elevated-child", "--result-pipe", resultPipe];
}
