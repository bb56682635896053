// Stands in for Rhino's command table and command line: commands by name, run with the active document.
// Namespace Rhino.StandIn is the stand-in's own.
using Rhino.Commands;

namespace Rhino.StandIn;

/// <summary>
/// Marks a command of the stand-in that stands for what a person does without one (waiting, working a panel): Rhino
/// is idle meanwhile, so Command.InCommand() stays false while it runs.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class NoCommandAttribute : Attribute { }

public static class CommandLine
{
    private static readonly Dictionary<string, Command> Table = new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyCollection<Command> Commands => Table.Values;

    /// <summary>How many scripts a plug-in or a menu started (RhinoApp.RunScript) are running now.</summary>
    public static int FromScript { get; internal set; }

    /// <summary>Adds a command; a later one by the same name takes its place.</summary>
    public static void Register(Command command) => Table[command.EnglishName] = command;

    /// <summary>The command a typed name means: "_" (English) and "-" (no dialog) in front are allowed.</summary>
    public static Command? Find(string name) => Table.TryGetValue(name.TrimStart('_', '-', '!', ' '), out var command) ? command : null;

    /// <summary>Runs one command with the active document; prompts it makes read the queued answers first.</summary>
    public static Result Run(string name, RhinoDoc? doc = null)
    {
        var command = Find(name);
        if (command is null)
        {
            RhinoApp.WriteLine($"Unknown command: {name}");
            return Result.UnknownCommand;
        }
        doc ??= RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            RhinoApp.WriteLine($"{command.EnglishName}: there is no document.");
            return Result.Failure;
        }
        var mode = name.TrimStart('_', '!').StartsWith("-", StringComparison.Ordinal) ? RunMode.Scripted : RunMode.Interactive;
        try
        {
            return command.Execute(doc, mode);
        }
        catch (Exception e)
        {
            RhinoApp.WriteLine($"{command.EnglishName} failed: {e}");
            return Result.Failure;
        }
    }

    /// <summary>
    /// Runs a line of words as typed: the first names a command, the words after it answer its prompts, and words
    /// left over start the next command. False when a command is unknown or does not succeed.
    /// </summary>
    public static bool RunScript(string script, bool echo)
    {
        var outer = TypedInput.Swap(new LinkedList<string>(TypedInput.Words(script)));
        var ok = true;
        try
        {
            while (TypedInput.Pending > 0)
            {
                var name = TypedInput.Take()!;
                // "!" cancels a command running, which is none here.
                if (name == "!") continue;
                if (echo) RhinoApp.WriteLine("Command: " + name);
                if (name.Length == 0 || name.Equals("_Enter", StringComparison.OrdinalIgnoreCase)) continue;
                var result = Run(name);
                if (result != Result.Success && result != Result.Nothing)
                {
                    ok = false;
                    if (result == Result.UnknownCommand) break;
                }
            }
        }
        finally
        {
            TypedInput.Swap(outer);
        }
        return ok;
    }
}
