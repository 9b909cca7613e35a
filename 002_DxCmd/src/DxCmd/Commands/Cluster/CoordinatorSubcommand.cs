/*
 * Defines cluster coordinator commands whose choices depend on Context.Keyword.Product. Two static
 * fields computed from that product feed help text, completions and the default value: with
 * DxEnterprise the coordinators are app, cluster and storage, otherwise only app and cluster. Set
 * maps the chosen coordinator to a different Run call, list only reports, and get accepts just
 * cluster.
 */
using ObtaLio;
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;

namespace DxCmd.Commands.Cluster;

[SubcommandOf(typeof(ClusterSubcommand))]
class CoordinatorSubcommand : Subcommand
{
    /// <summary>
    /// _desc is static, so its initializer has already run when this constructor reads it inside
    /// the base call.
    /// </summary>
    public CoordinatorSubcommand() :
        base("coordinator", $"Manage the {_desc} coordinators.", new[] { "coord" })
    {
        AddRange(Set, List, Get);
    }

    static readonly string[] _coordinators = Context.Keyword.Product is Product.DxEnterprise ?
        new[] { "app", "cluster", "storage" } : new[] { "app", "cluster" };

    static readonly string _desc = $"{Context.Keyword.Cluster}" +
        $"{(Context.Keyword.Product is Product.DxEnterprise ? ", app, and storage" : " and app")}";

    [Products(Product.All)]
    static DxCommand Set()
    {
        // Replace turns ", app, and storage" into ", app, or storage" for this description only.
        var cmd = new DxCommand("set", $"Set the active {ParameterType.Node.ToHelpString()} for the {_desc.Replace("and", "or")} coordinator.",
            new[] { "set-appcoordinator", "set-coordinator", "set-storcoordinator" });

        var node = new DxOption<string>(ParameterType.Node) { IsRequired = true };
        node.EnableDxCompletions();

        var coord = new DxOption<string>(ParameterType.Coordinator, isSticky: true) { IsRequired = true };
        coord.Description += " Acceptable values: " + string.Join(", ", _coordinators);
        // When no coordinator is given, the first entry, app, is used.
        coord.SetDefaultValue(_coordinators[0]);
        coord.AddCompletions(_coordinators);
        coord.AddGenericValidator();

        cmd.Add(node);
        cmd.Add(coord);

        cmd.SetHandler((string name, string coord) =>
        {
            // Matching ignores case through ToLower: cluster passes 1 ahead of the node name,
            // storage passes 2, and app or any other value calls Run with the name alone.
            return coord.ToLower() switch
            {
                "cluster" => cmd.Run(1, name),
                "storage" => cmd.Run(2, name),
                _ => cmd.Run(name),
            };
        }, node, coord);

        return cmd;
    }

    [Products(Product.All)]
    static DxCommand List()
    {
        return new DxCommand("list", $"List the {Context.Keyword.Cluster}" +
            $"{(Context.Keyword.Product is Product.DxEnterprise ? ", app, and storage" : " and app")} coordinators.",
            new[] { "get-coordinators" }, isUserDependent: true, formats: Utils.GetAllFormats());
    }

    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static DxCommand Get()
    {
        var cmd = new DxCommand("get", "Get details of a coordinator.", new[] { "get-coordinator-status" });

        var coord = new DxOption<string>(ParameterType.Coordinator, isSticky: true) { IsRequired = true };
        coord.Description += " Acceptable values: cluster";
        coord.AddCompletions("cluster");
        coord.AddGenericValidator();

        cmd.Add(coord);

        // The handler forwards nothing to Run, so the coordinator value is only parsed.
        cmd.SetHandler((InvocationContext coord) => cmd.Run());
        return cmd;
    }
}
