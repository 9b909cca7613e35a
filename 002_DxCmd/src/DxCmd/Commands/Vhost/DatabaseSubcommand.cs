/*
 * Builds the 'database' group, alias 'db'. Its add and remove commands come from one builder and
 * differ only by the action word, which sets the name, the description and the
 * '<action>-ags-databases' message.
 */
using System.CommandLine;
using System.CommandLine.Invocation;

namespace DxCmd.Commands.Vhost;

internal class DatabaseSubcommand : Subcommand
{
    internal DatabaseSubcommand()
        : base("database", "Manage availability group databases.", new[] { "db" })
    {
        AddRange(Add, Remove);
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Add()
    {
        return CreateAgDatabaseCommand("add");
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Remove()
    {
        return CreateAgDatabaseCommand("remove");
    }

    static DxCommand CreateAgDatabaseCommand(string action)
    {
        var (cmd, nameArg, vhostOpt) = Shared.CreateOptTuple(action, $"{action.Capitalize()} one or more availability group databases.", new[] { $"{action}-ags-databases" }, ParameterType.AvailabilityGroup, ParameterType.Vhost, useDdlCompletion: true);

        // Options
        var databasesOpt = new DxOption<List<string>>(ParameterType.Database, ar => Shared.RemoveCommas(ar)) { IsRequired = true };
        cmd.AddRange(nameArg, vhostOpt, databasesOpt);

        cmd.SetHandler((name, vhost, databases) =>
        {
            // Run receives the vhost, the AG, then one comma-joined list: databases db1 and db2
            // become 'db1,db2'.
            return cmd.Run(vhost, name, string.Join(",", databases.ToArray()));
        }, nameArg, vhostOpt, databasesOpt);

        return cmd;
    }
}
