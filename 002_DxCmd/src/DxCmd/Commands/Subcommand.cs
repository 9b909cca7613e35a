/*
 * Base class for command groups: the constructor registers each non-blank alias, AddRange adds the
 * commands Shared.GetSubcommands yields from factory delegates, and CommandContext gives the
 * space-joined command names from the root down.
 */
using System.CommandLine;

namespace DxCmd.Commands;

public abstract class Subcommand : Command
{
    public string CommandContext { get => GetContext(this); }

    public Subcommand(string name, string description, string[]? aliases = null) : base(name, description)
    {
        if (aliases != null)
            foreach (var a in aliases.Where(s => !string.IsNullOrWhiteSpace(s)))
                AddAlias(a);
    }

    public void AddRange(params Func<Subcommand>[] commandFuncs)
    {
        foreach (var sc in Shared.GetSubcommands(commandFuncs))
            Add(sc);
    }

    static string GetContext(Command command)
    {
        // Only the first parent is followed, and its context is put before this name.
        if (command.Parents.Any())
            return GetContext((Command)command.Parents.First()) + ' ' + command.Name;

        return command.Name;
    }
}
