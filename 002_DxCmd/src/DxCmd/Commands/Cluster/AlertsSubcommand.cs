/*
 * Defines the cluster alerts subcommand, which holds one get command for reporting active alerts;
 * that command is user-dependent and accepts every format returned by Utils.GetAllFormats.
 */
using ObtaLio;
using System.CommandLine;
using System.CommandLine.Parsing;

namespace DxCmd.Commands.Cluster;

[SubcommandOf(typeof(ClusterSubcommand))]
class AlertsSubcommand : Subcommand
{
    internal AlertsSubcommand() : base("alerts", $"View and manage {Context.Keyword.Cluster} alerts.")
    {
        AddRange(Get);
    }

    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static DxCommand Get()
    {
        return new DxCommand("get", $"Get any active alerts for the {Context.Keyword.Cluster}.",
            new[] { "get-alerts" },
            isUserDependent: true, formats: Utils.GetAllFormats());
    }
}
