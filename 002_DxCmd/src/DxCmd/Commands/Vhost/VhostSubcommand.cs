/*
 * Builds the command group for managing vhosts in a System.CommandLine based CLI. The constructor
 * hands AddRange the factory methods for each leaf command and nested subcommand group. Each
 * factory builds a DxCommand with its options, optional validators and a handler that ends in
 * cmd.Run with the parsed values. Help text and hidden options depend on the shared
 * Context.Keyword product settings. Several validators and handlers read the vhost records cached
 * in ClusterData, and Update merges the options the user gave into the current record.
 */
using System.CommandLine;
using System.CommandLine.Completions;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using static ObtaLio.DxVhostInfo;

namespace DxCmd.Commands.Vhost;

internal class VhostSubcommand : Subcommand
{
    /// <summary>
    /// Plural noun used in the add command's member help text: "Nodes or Vhosts" under
    /// DxEnterprise, since an exVhost lists vhosts as members, and just "Nodes" otherwise.
    /// </summary>
    static readonly string _memberSwitch = ParameterType.Node.ToString() +
        (Context.Keyword.Product == Product.DxEnterprise ? "s or Vhosts" : "s");

    internal VhostSubcommand()
        : base(Context.Keyword.VhostCommand,
              $"Manage {Context.Keyword.Vhost} resources.",
              Context.Keyword.VhostAlias)
    {
        // The factories are passed as method groups, not invoked here. Each carries a Products
        // attribute naming the products it belongs to.
        AddRange(Add,
                Get,
                Remove,
                Start,
                Stop,
                Freeze,
                Unfreeze,
                Update,
                SetScript,
                ClearScript,
                AvailabilityGroupSubcommand,
                DiskgroupSubcommand,
                DockerSubcommand,
                FileShareSubcommand,
                ServiceSubcommand,
                MssqlSubcommand,
                MemberSubcommand);
    }

    /// <summary>
    /// Builds the add command. It requires a vhost name and an ordered member list, and its
    /// validator checks exVhost member names before the handler turns the bound VhostConfig into
    /// arguments for cmd.Run.
    /// </summary>
    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static DxCommand Add()
    {
        const string name = "add";
        var cmd = new DxCommand(name,
            $"Add a {Context.Keyword.Vhost} to the {Context.Keyword.Cluster}.",
            new string[]
            {
                    $"cluster-{name}-vhost",
                    $"gateway-group-{name}-tunnel-group",
                    $"{name}-vhost",
            });

        var nameOpt = new DxOption<string>(ParameterType.Vhost) { IsRequired = true };

        // The DxEnterprise sentence about the 'VHOST:' prefix is appended only for that product,
        // matching the exVhost rule the validator below enforces.
        string memtext = $"The names of the {_memberSwitch} to add as {Context.Keyword.Vhost} members." +
            $" The order you list members determines their failover order." +
            $"{(Context.Keyword.Product == Product.DxEnterprise ? " If this is an exVhost, prefix each Vhost name with 'VHOST:'." : string.Empty)}";

        // The custom parser passes the raw tokens through Shared.RemoveCommas, and
        // allowMultipleArgumentsPerToken lets several members follow one switch. List order is
        // kept because it sets the failover order.
        var multiMemberOpt = new DxOption<List<string>>(
            ParameterType.Member, ar => Shared.RemoveCommas(ar), description: memtext, allowMultipleArgumentsPerToken: true)
        { IsRequired = true };

        multiMemberOpt.EnableDxCompletions();

        var priorityOpt = new DxOption<int>(ParameterType.Priority,
            $"Sets the failover priority based on resource allocation. [1: highest 5: lowest]");
        // Priority defaults to 1, the highest, when omitted. Completions and FromRange both limit
        // it to 1 through 5.
        priorityOpt.SetDefaultValue(1);

        priorityOpt.AddCompletions(["1", "2", "3", "4", "5"]);
        priorityOpt.FromRange(1, 5);

        // IPs default to a single "*" entry when no address is given. Here '*' is also the prefix
        // that disallows binding an IP.
        var ipsOpt = new DxOption<List<string>>(ParameterType.IP, ar => Shared.RemoveCommas(ar), false, null, Context.Keyword.Vhost, allowMultipleArgumentsPerToken: true);
        ipsOpt.Description += " Prefixing an IP with '*' will disallow binding of that IP.";
        ipsOpt.AddCompletions(["*"]);
        ipsOpt.SetDefaultValue(new List<string> { "*" });

        var afbOpt = new DxOption<bool>(ParameterType.Autofailback);

        // Each port token is converted with int.Parse, so a non-numeric token fails during
        // parsing. FromRange below then limits values to valid TCP ports, 1 to 65535.
        var portOpt = new DxOption<List<int>>(
            ParameterType.None,
            ar => Shared.RemoveCommas(ar).Select(s => int.Parse(s)).ToList(),
            description: $"One or more TCP ports the {Context.Keyword.Vhost} will listen on for use with external health checks.",
            allowMultipleArgumentsPerToken: true,
            namedOpt: "--probe-port");

        portOpt.FromRange(1, 65535);

        // Priority, autofailback and probe ports remain defined for other products but are hidden
        // from help.
        if (Context.Keyword.Product != Product.DxEnterprise)
        {
            priorityOpt.IsHidden = true;
            afbOpt.IsHidden = true;
            portOpt.IsHidden = true;
        }

        cmd.AddRange(nameOpt, multiMemberOpt, ipsOpt, priorityOpt, afbOpt, portOpt);

        // Detect and warn about any mixed member names, whether intentional or otherwise.
        cmd.AddValidator((result) =>
        {
            var comp = StringComparison.OrdinalIgnoreCase;
            // With no members there is nothing to check, so the validator leaves the error unset.
            var members = result.GetValue(multiMemberOpt);
            if (members is null)
            {
                return;
            }
            // A single case-sensitive "VHOST:" entry makes the whole list an exVhost list. Vhosts
            // are then added to the completion set used for the error message.
            var anyExMember = members.Any(by => by.Contains($"VHOST:"));
            List<CompletionItem> vhostNodeCompletions = CompletionParser
                .GetCompletionList(anyExMember ? ParameterType.Node | ParameterType.Vhost : ParameterType.Node);
            // An empty completion list means there are no known names to compare against, so
            // validation is skipped rather than rejecting everything.
            if (vhostNodeCompletions.Count == 0)
            {
                return;
            }
            foreach (var member in members)
            {
                if (anyExMember)
                {
                    // In an exVhost list each member needs a colon and must not exactly match a
                    // node name. For example, ["VHOST:vh1", "node2"] fails on "node2", which has
                    // no colon.
                    if (member.Split(':').Length < 2 ||
                        CompletionParser.GetCompletionList(ParameterType.Node).Any(i => i.ToString().Equals(member, comp)))
                    {
                        result.ErrorMessage = $"'{member}' is not a valid ex{Context.Keyword.Vhost} member name. Must be any of:";
                        // The suggestions list only completion items whose details mark them as
                        // not exVhosts, each shown with the 'VHOST:' prefix.
                        foreach (var item in vhostNodeCompletions.Where(f => !(bool)CompletionParser.ParseCompletionsDetails(f.Detail ?? "")["exvhost"]))
                        {
                            result.ErrorMessage += $"{Environment.NewLine}{Utils.Indent(8)}'VHOST:{item}'";
                        }
                        // Validation stops at the first bad member, so only that name is reported.
                        return;
                    }
                }
            }
            return;
        });

        // The binder collects all six options into a VhostConfig, whose ToArgumentList gives the
        // arguments for cmd.Run.
        var binder = new VhostConfigBinder(nameOpt, multiMemberOpt, priorityOpt, ipsOpt, afbOpt, portOpt);
        cmd.SetHandler((VhostConfig config) => cmd.Run(config.ToArgumentList()), binder);
        return cmd;
    }

    /// <summary>
    /// Builds the update command. Only the vhost name is required, and any option left off keeps
    /// the value from the vhost's current record.
    /// </summary>
    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static DxCommand Update()
    {
        var cmd = new DxCommand("update",
            $"Update the configuration for a {Context.Keyword.Vhost}.",
            new string[]
            {
                    $"vhost-update-ex",
                    $"update-vhost",
                    $"update-vhost-ex",
                    $"update-tunnel-group",
                    $"set-vhost-ilbports",
                    $"set-failback",
                    $"set-vhost-priority",
                    $"tunnel-group-update-vips"
            });

        var nameOpt = new DxOption<string>(ParameterType.Vhost) { IsRequired = true };

        // Unlike add, this list is optional. Members not named keep their relative order behind
        // the named ones, as computed by newMembers in the handler.
        var memberOpt = new DxOption<List<string>>(ParameterType.Node, ar => Shared.RemoveCommas(ar),
            description: $"The name of the {Context.Keyword.Vhost} members, from highest to lowest priority." +
                $" Members omitted from this list will be placed at the lowest priority while respecting their previous order." +
                $"{(Context.Keyword.Product == Product.DxEnterprise ? " If this is an exVhost, prefix each Vhost name with 'VHOST:'." : string.Empty)}",
            allowMultipleArgumentsPerToken: true);

        memberOpt.EnableDxCompletions();

        var priorityOpt = new DxOption<int>(ParameterType.Priority,
            $"Sets the failover priority based on resource allocation. [1: highest 5: lowest]");

        priorityOpt.AddCompletions(["1", "2", "3", "4", "5"]);
        priorityOpt.FromRange(1, 5);

        var ipsOpt = new DxOption<List<string>>(ParameterType.IP, ar => Shared.RemoveCommas(ar), false, null, Context.Keyword.Vhost);
        ipsOpt.Description += " Prefixing an IP with '*' will disallow binding of that IP.";

        ipsOpt.AddCompletions(["*"]);

        ipsOpt.AllowZeroArity();

        var afbOpt = new DxOption<bool>(ParameterType.Autofailback);

        var portOpt = new DxOption<List<int>>(ParameterType.None, ar => Shared.RemoveCommas(ar).Select(s => int.Parse(s)).ToList(),
            description: $"One or more TCP ports the {Context.Keyword.Vhost} will listen on for use with external health checks.",
            allowMultipleArgumentsPerToken: true,
            namedOpt: "--probe-port");

        portOpt.FromRange(1, 65535);
        portOpt.AllowZeroArity();

        // Checks each member against the cached record of the named vhost, which is read by
        // blocking on ClusterData.Vhosts. If the vhost is unknown, or the name or members are
        // missing, the check is skipped. If several names are unknown, the message for the last
        // one is the one that remains.
        memberOpt.AddValidator(result =>
        {
            var members = result.GetValue(memberOpt);
            var vhostName = result.GetValue(nameOpt);

            if (members is null || string.IsNullOrEmpty(vhostName) || !ClusterData.Vhosts.Result.TryGetVhost(vhostName, out var record))
            {
                return;
            }
            foreach (var member in members)
            {
                if (!record.Members.Any(m => m.Id.Equals(member, StringComparison.OrdinalIgnoreCase)))
                {
                    result.ErrorMessage = $"'{member}' is not a member of this {(record.SuperGroup ? "ex" : "")}{Context.Keyword.Vhost}. Must be any of:";
                    foreach (var item in record.Members.Select(m => m.Id))
                    {
                        result.ErrorMessage += $"{Environment.NewLine}{Utils.Indent(8)}'{item}'";
                    }
                }
            }
        });

        if (Context.Keyword.Product != Product.DxEnterprise)
        {
            priorityOpt.IsHidden = true;
            afbOpt.IsHidden = true;
            portOpt.IsHidden = true;
        }

        cmd.AddRange(nameOpt, memberOpt, ipsOpt, priorityOpt, afbOpt, portOpt);

        Func<InvocationContext, Task<int>> handler = async ctx =>
        {
            var parseResult = ctx.ParseResult;
            var name = parseResult.GetValue(nameOpt)!;
            // FindResultFor returns null for an option absent from the command line. A null result
            // below means "keep the current value".
            var membersRes = parseResult.FindResultFor(memberOpt);
            var priorityRes = parseResult.FindResultFor(priorityOpt);
            var ipsRes = parseResult.FindResultFor(ipsOpt);
            var afbRes = parseResult.FindResultFor(afbOpt);
            var portRes = parseResult.FindResultFor(portOpt);

            // Awaiting the vhost records here, rather than in a validator, lets a missing vhost
            // end the command with an exception naming it.
            if (!(await ClusterData.Vhosts).TryGetVhost(name, out var rec) || rec is null)
            {
                throw new Exception($"Could not find record for {Context.Keyword.Vhost} '{name}'.");
            }

            // The current config supplies every value the user did not give, and the exVhost flag
            // is always carried over unchanged.
            var currentConfig = new VhostConfig(rec);
            var config = new VhostConfig(name: name,
                                         members: membersRes is null ? currentConfig.Members : newMembers(membersRes),
                                         isExVhost: currentConfig.IsExVhost,
                                         priority: priorityRes is null ? currentConfig.Priority : priorityRes!.GetValueOrDefault<int>(),
                                         addresses: ipsRes is null ? currentConfig.Addresses : ipsRes!.GetValueOrDefault<List<string>>(),
                                         autofailback: afbRes is null ? currentConfig.Autofailback : afbRes!.GetValueOrDefault<bool>(),
                                         probePorts: portRes is null ? currentConfig.ProbePorts : portRes!.GetValueOrDefault<List<int>>());

            return await cmd.Run(config.ToArgumentList());

            // Moves the given members to the front and keeps the rest of the current order. For
            // example, current [A, B, C] with input [c, A] removes A and C case-insensitively,
            // leaving [B], and inserting the input gives [c, A, B]. The spelling the user typed is
            // kept.
            List<string> newMembers(OptionResult res)
            {
                var members = res.GetValueOrDefault<List<string>>() ?? throw new NullReferenceException("members");
                var newMembers = rec.Members.Select(m => m.Id).ToList();
                newMembers.RemoveAll(s => members.Any(m => m.Equals(s, StringComparison.OrdinalIgnoreCase)));
                newMembers.InsertRange(0, members);
                return newMembers;
            }
        };

        cmd.SetHandler(handler);

        return cmd;
    }

    /// <summary>
    /// Builds the get command. The vhost name is optional: without one it runs in GetMode.NoName,
    /// presumably listing every vhost, and with one in GetMode.Default.
    /// </summary>
    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static DxCommand Get()
    {
        var cmd = new DxCommand("get", $"Gets information for one or more {Context.Keyword.Vhost}s.", [
                "get-vhost",
                "get-vhosts",
                "get-tunnel-group",
                "get-tunnel-groups"
            ]);

        var nameOpt = new DxOption<string>(ParameterType.Vhost);
        var formatOpt = new DxOption<MessageFormat>(Utils.GetAllFormats());

        cmd.Add(nameOpt);
        cmd.Add(formatOpt);

        cmd.SetHandler((name, format) => string.IsNullOrEmpty(name) ?
            cmd.Run(format, (int)GetMode.NoName) : cmd.Run(format, (int)GetMode.Default, name),
            nameOpt, formatOpt);

        return cmd;
    }

    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static DxCommand Remove()
    {
        const string name = "remove";
        var cmd = new DxCommand(name,
            $"Remove a {Context.Keyword.Vhost} from the {Context.Keyword.Cluster}.",
            new string[]
            {
                    $"cluster-{name}-vhost",
                    $"gateway-group-{name}-tunnel-group",
                    $"{name}-vhost"
            });

        // The name is a positional argument here, not a named option, so it is given as a bare
        // value.
        var nameOpt = new DxArgument<string>(ParameterType.Vhost);
        nameOpt.EnableDxCompletions();

        var bypassOpt = new DxOption<bool>(ParameterType.Bypass);
        cmd.Add(nameOpt);
        cmd.Add(bypassOpt);

        // The warning depends on the product. Bypass skips the prompt, and declining it returns
        // Success without running the removal.
        cmd.SetHandler((n, b) =>
        {
            var warning = (Context.Keyword.Product == Product.DxOdyssey) ?
                "WARNING: Removing a " + Context.Keyword.Vhost + " may cause any associated tunnels to stop functioning or be removed." :
                "WARNING: Removing a " + Context.Keyword.Vhost + " will devirtualize and remove any services and applications under its management.";

            if (!b && !Shared.Prompt(warning))
            {
                return Task.FromResult((int)ExitCode.Success);
            }

            return cmd.Run(n);
        }, nameOpt, bypassOpt);

        return cmd;
    }

    /// <summary>
    /// Builds the start command. It needs both a vhost and the member to start it on, and the
    /// validator confirms that the member belongs to that vhost.
    /// </summary>
    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static DxCommand Start()
    {
        var cmd = new DxCommand("start",
            $"Start a {Context.Keyword.Vhost} on one of its members.",
            [
                    $"vhost-start-node",
                    $"tunnel-group-start-gateway"
            ]);

        var nameOpt = new DxOption<string>(ParameterType.Vhost) { IsRequired = true };
        nameOpt.EnableDxCompletions();

        var memberOpt = new DxOption<string>(ParameterType.Member,
            $"The name of the member to start the {Context.Keyword.Vhost} on." +
            $"{(Context.Keyword.Product == Product.DxEnterprise ? " If this is an exVhost, prefix each Vhost name with 'VHOST:'." : string.Empty)}");

        memberOpt.EnableDxCompletions();
        memberOpt.IsRequired = true;

        // Uses the same cached-record membership check as update, but for a single member. It is
        // skipped when either value is empty or the vhost is not in the cache.
        memberOpt.AddValidator(result =>
        {
            var member = result.GetValue(memberOpt);
            var vhostName = result.GetValue(nameOpt);

            if (string.IsNullOrEmpty(member) || string.IsNullOrEmpty(vhostName) || !ClusterData.Vhosts.Result.TryGetVhost(vhostName, out var record))
            {
                return;
            }

            if (!record.Members.Any(m => m.Id.Equals(member, StringComparison.OrdinalIgnoreCase)))
            {
                result.ErrorMessage = $"'{member}' is not a member of this {(record.SuperGroup ? "ex" : "")}{Context.Keyword.Vhost}. Must be any of:";
                foreach (var item in record.Members.Select(m => m.Id))
                {
                    result.ErrorMessage += $"{Environment.NewLine}{Utils.Indent(8)}'{item}'";
                }
            }
        });

        var bypassOpt = new DxOption<bool>(ParameterType.Bypass);
        var forceOpt = new DxOption<bool>(ParameterType.Force,
            $"Force availability group failover to an asynchronous secondary replica.");

        // Forced asynchronous failover only applies to DxEnterprise, so the option is hidden for
        // other products.
        if (Context.Keyword.Product != Product.DxEnterprise)
        {
            forceOpt.IsHidden = true;
        }

        cmd.AddRange(nameOpt, memberOpt, forceOpt, bypassOpt);

        // With force set and no bypass, the data-loss prompt comes first, and declining it returns
        // Success. Otherwise bypass skips the general confirmation, and without bypass
        // Shared.Prompt() must be accepted before cmd.Run. A forced start without bypass therefore
        // asks twice. The force flag is passed on as its string form.
        cmd.SetHandler((name, member, force, bypass) => force && !bypass &&
            !Shared.Prompt("DANGER: Forcing failover to an asynchronous secondary replica may result in data loss.") ?
            Task.FromResult((int)ExitCode.Success) : bypass || Shared.Prompt() ? cmd.Run(name, member, force.ToString())
            : Task.FromResult((int)ExitCode.Success),
            nameOpt, memberOpt, forceOpt, bypassOpt);

        return cmd;
    }

    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static DxCommand Stop()
    {
        var cmd = new DxCommand("stop",
            $"Stop a {Context.Keyword.Vhost.Capitalize()}.",
            [
                    $"vhost-stop-node",
                    $"tunnel-group-stop-gateway"
            ]);

        var nameOpt = new DxArgument<string>(ParameterType.Vhost);
        nameOpt.EnableDxCompletions();

        var bypassOpt = new DxOption<bool>(ParameterType.Bypass);

        cmd.Add(nameOpt);
        cmd.Add(bypassOpt);

        // After the optional warning, the handler looks up the vhost's active node so it can be
        // passed to cmd.Run. If no node is active, an empty string is sent.
        async Task<int> handle(string name, bool bypass)
        {
            if (!bypass)
            {
                if (!Shared.Prompt("WARNING: Stopping a " + Context.Keyword.Vhost + " will also stop all its applications."))
                {
                    return (int)ExitCode.Success;
                }
            }
            var activeNode = (await ClusterData.GetVhostRecord(name)).ActiveNode?.Id ?? "";
            return await cmd.Run(name, activeNode);
        }

        cmd.SetHandler(handle, nameOpt, bypassOpt);

        return cmd;
    }

    /// <summary>
    /// Freeze and unfreeze are single-argument commands built by a shared helper that takes the
    /// vhost as their parameter.
    /// </summary>
    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static DxCommand Freeze() => Shared.CreateArgCommand("freeze",
        $"Freeze a {Context.Keyword.Vhost} and disable automatic failover.",
        ["freeze-vhost"],
        ParameterType.Vhost, true);

    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static DxCommand Unfreeze() => Shared.CreateArgCommand("unfreeze",
        $"Unfreeze a {Context.Keyword.Vhost} and re-enable automatic failover.",
        ["unfreeze-vhost"],
        ParameterType.Vhost, true);

    /// <summary>
    /// Script commands and the resource subcommand groups below are marked for DxEnterprise only.
    /// The member group at the end is marked for both products.
    /// </summary>
    [Products(Product.DxEnterprise)]
    static DxCommand SetScript() => Shared.CreateSetScriptCommand(ParameterType.Vhost);

    [Products(Product.DxEnterprise)]
    static DxCommand ClearScript() => Shared.CreateClearScriptCommand(ParameterType.Vhost);

    [Products(Product.DxEnterprise)]
    static Subcommand AvailabilityGroupSubcommand() => new AvailabilityGroupSubcommand();

    [Products(Product.DxEnterprise)]
    static Subcommand DiskgroupSubcommand() => new DiskgroupSubcommand();

    [Products(Product.DxEnterprise)]
    static Subcommand DockerSubcommand() => new DockerSubcommand();

    [Products(Product.DxEnterprise)]
    static Subcommand FileShareSubcommand() => new FileShareSubcommand();

    [Products(Product.DxEnterprise)]
    static Subcommand ServiceSubcommand() => new ServiceSubcommand();

    [Products(Product.DxEnterprise)]
    static Subcommand MssqlSubcommand() => new MssqlSubcommand();

    [Products(Product.DxEnterprise | Product.DxOdyssey)]
    static Subcommand MemberSubcommand() => new MemberSubcommand();
}
