/*
 * Builds the top-level cluster command, attached under RootCommand, from a get command plus
 * factories for ten nested subcommands. The constructor passes the factory methods to AddRange as
 * method groups rather than calling them, and every factory carries a Products attribute naming
 * the products it belongs to. Each nested factory only constructs the matching Subcommand class,
 * and the command's name and alias come from Context.Keyword rather than literals.
 */
using ObtaLio;
using DxCmd.Commands.Policy;
using System.CommandLine;
using System.CommandLine.Parsing;

namespace DxCmd.Commands.Cluster;

[SubcommandOf(typeof(RootCommand))]
class ClusterSubcommand : Subcommand
{
    internal ClusterSubcommand() :
        base(Context.Keyword.ClusterCommand,
            $"Manage {Context.Keyword.Cluster}-wide configurations and features.",
            new[] { Context.Keyword.ClusterAlias })
    {
        AddRange(Get, AlertsSubcommand,
            PolicySubcommand, CredentialSubcommand, ContactSubcommand,
            GlobalSettingSubcommand, OtpkSubcommand, WitnessSubcommand,
            SmtpSubcommand, CoordinatorSubcommand, SecretSubcommand);
    }

    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static DxCommand Get()
    {
        return new DxCommand("get", $"Get the {Context.Keyword.Cluster} confguration.",
            new[] { "get-cluster-nodes", "get-gateway-group-gateways" },
            isUserDependent: true, formats: Utils.GetAllFormats());
    }

    /// <summary>
    /// Policy, Credential, Contact and Smtp factories are marked DxEnterprise only; GlobalSetting,
    /// Otpk, Coordinator and Secret are marked Product.All; Witness and Alerts pair DxEnterprise
    /// with DxOdyssey.
    /// </summary>
    [Products(Product.DxEnterprise)]
    static Subcommand PolicySubcommand()
    {
        return new PolicySubcommand();
    }

    [Products(Product.DxEnterprise)]
    static Subcommand CredentialSubcommand()
    {
        return new CredentialSubcommand();
    }

    [Products(Product.DxEnterprise)]
    static Subcommand ContactSubcommand()
    {
        return new ContactSubcommand();
    }

    [Products(Product.All)]
    static Subcommand GlobalSettingSubcommand()
    {
        return new GlobalSettingSubcommand();
    }

    [Products(Product.All)]
    static Subcommand OtpkSubcommand()
    {
        return new OtpkSubcommand();
    }

    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static Subcommand WitnessSubcommand()
    {
        return new WitnessSubcommand();
    }

    [Products(Product.DxEnterprise)]
    static Subcommand SmtpSubcommand()
    {
        return new SmtpSubcommand();
    }

    [Products(Product.All)]
    static Subcommand CoordinatorSubcommand()
    {
        return new CoordinatorSubcommand();
    }

    [Products(Product.All)]
    static Subcommand SecretSubcommand()
    {
        return new SecretSubcommand();
    }

    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static Subcommand AlertsSubcommand()
    {
        return new AlertsSubcommand();
    }
}
