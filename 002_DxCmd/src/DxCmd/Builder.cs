/*
 * Builds the top-level command line parser for the management CLI around one static root command.
 * The static constructor creates and names the root. BuildCli attaches the product subcommands and
 * a --cli-config option, then adds System.CommandLine middleware: exception reporting, directive
 * handling that sets shared Context flags before a command handler runs, and help that is emptied
 * in non-interactive mode. BuildCli adds these children to the shared RootCmd on every call.
 */
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Help;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using DxCmd.Commands;
using DxCmd.Commands.Cli;
using DxCmd.Commands.Cluster;
using DxCmd.Commands.Disk;
using DxCmd.Commands.DxPlus;
using DxCmd.Commands.Node;
using DxCmd.Commands.RemoteClient;
using DxCmd.Commands.Rbac;
using DxCmd.Commands.Tunnel;
using DxCmd.Commands.Vhost;

namespace DxCmd;

public static class Builder
{
    /// <summary>
    /// These directive names are matched as substrings of each parsed directive key, so both
    /// [debug] and [debugx] turn on debug output.
    /// </summary>
    private const string _debug = "debug";
    private const string _nonInteractive = "non-interactive";
    private const string _dxcli = "dxcli";

    public static RootCommand RootCmd { get; }

    static Builder()
    {
        RootCmd = new RootCommand($"{Context.Keyword.Product} {Context.Keyword.Cluster} management CLI.");
        // Lower-cases the name System.CommandLine derives for the root from the executable, so
        // help and usage show it in lower case.
        RootCmd.Name = RootCmd.Name.ToLower();
    }

    public static Parser BuildCli()
    {
        foreach (Subcommand subcommand in Shared.GetSubcommands(
                    CliSubcommand,
                    ClusterSubcommand,
                    DiskSubcommand,
                    NodeSubcommand,
                    RemoteClientSubcommand,
                    TunnelSubcommand,
                    VhostSubcommand,
                    RbacSubcommand,
                    DxPlusSubcommand
                 ))
            RootCmd.Add(subcommand);
        var option = new Option<FileInfo>(name: "--cli-config", description: "The location and filename of an alternate CLI configuration");
        RootCmd.Add(option);
        var builder = new CommandLineBuilder(RootCmd)
            .UseVersionOption()
            .UseHelp()
            .UseEnvironmentVariableDirective()
            .UseParseDirective()
            .UseParseErrorReporting()
            .UseExceptionHandler()
            .CancelOnProcessTermination();
        // Typo suggestions are configured before parsing, so the raw process arguments are
        // searched for the exact directive text. When [non-interactive] is present, no suggestions
        // are offered.
        if (!Environment.GetCommandLineArgs().Contains("[non-interactive]"))
            builder.UseTypoCorrections();
        builder.UseExceptionHandler((ex, ctx) =>
        {
            // Keeps a failing run from exiting with 0. An exit code that is already nonzero is
            // left unchanged.
            if (ctx.ExitCode == 0) ctx.ExitCode = 1;
            // InteractiveException is reported with a fixed message instead of its details.
            if (ex is InteractiveException)
                Utils.WriteError("Command requires user input.");
            else
                Utils.WriteError(ex);
        });
        builder.AddMiddleware(async (ctx, next) =>
        {
            // This middleware runs after parsing and before the command handler, so flags set here
            // in Context are visible to handlers.
            if (ctx.ParseResult.Directives.Any(d => d.Key.Contains(_debug)))
            {
                Context.DebugOutput = true;
                Utils.WriteDebug($"Parse result: {ctx.ParseResult.Diagram()}");
            }
            if (ctx.ParseResult.Directives.Any(d => d.Key.Contains(_nonInteractive)))
                Context.NonInteractive = true;
            if (ctx.ParseResult.Directives.Any(d => d.Key.Contains(_dxcli)))
            {
                if (ctx.ParseResult.CommandResult.Command is DxCommand dxCommand && dxCommand.DxComCommand.Length > 0)
                    Console.WriteLine($"Command(s): {string.Join(", ", dxCommand.DxComCommand)}");
                else
                    Console.WriteLine("This command is not associated with any DxCLI command.");
                // Returning without calling next stops the pipeline. With [dxcli], the command
                // only reports its mapped DxCLI command names and never executes.
                return;
            }
            await next(ctx);
        });
        builder.UseHelp(ctx =>
        {
            // In non-interactive mode the help layout has no sections, so help prints nothing.
            if (Context.NonInteractive)
                ctx.HelpBuilder.CustomizeLayout(_ => new List<HelpSectionDelegate>());
        });
        return builder.Build();
    }
    /// <summary>
    /// Each factory carries Products flags, and Shared.GetSubcommands receives the factories
    /// themselves rather than built instances.
    /// </summary>
    [Products(Product.All)]
    private static Subcommand CliSubcommand() { return new CliSubcommand(); }
    [Products(Product.All)]
    private static Subcommand ClusterSubcommand() { return new ClusterSubcommand(); }
    [Products(Product.DxEnterprise)]
    private static Subcommand DiskSubcommand() { return new DiskSubcommand(); }
    [Products(Product.All)]
    private static Subcommand NodeSubcommand() { return new NodeSubcommand(); }
    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    private static Subcommand RemoteClientSubcommand() { return new RemoteClientSubcommand(); }
    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    private static Subcommand TunnelSubcommand() { return new TunnelSubcommand(); }
    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    private static Subcommand VhostSubcommand() { return new VhostSubcommand(); }
    [Products(Product.DxEnterprise)]
    private static Subcommand RbacSubcommand() { return new RbacSubcommand(); }
    [Products(Product.DxPlus)]
    private static Subcommand DxPlusSubcommand() { return new DxPlusSubcommand(); }
}
