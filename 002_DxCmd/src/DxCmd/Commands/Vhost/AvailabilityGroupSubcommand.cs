/*
 * Builds the 'availabilitygroup' command group, alias 'ag'. Each static factory creates a
 * DxCommand, declares and registers its options, and binds a handler that puts the parsed values
 * into the argument order DxCommand.Run expects. The last three factories nest the member,
 * listener and database groups. CreateAddCommand serves both attach here and member add, and the
 * member commands reuse the two credential description strings. Delete is the only command here
 * that asks for confirmation before running.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;

namespace DxCmd.Commands.Vhost;

internal class AvailabilityGroupSubcommand : Subcommand
{
    internal AvailabilityGroupSubcommand()
        : base("availabilitygroup", "Create and manage SQL Server availability groups.", new[] { "ag" })
    {
        // Nested groups go through the same factory list and AddRange path as leaf commands.
        AddRange(CopyCert, Attach, Create, Delete, Detach, Get, GetDbMirror, SetScript, SetDescription, ClearScript, AvailabilityGroupMemberSubcommand, ListenerSubcommand, DatabaseSubcommand);
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Attach()
    {
        // Attach keeps CreateAddCommand's default member arity, so several members can be given at
        // once.
        return CreateAddCommand("attach", "Attach an existing SQL Server availability group to a Vhost.", "attach-ags");
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Create()
    {
        // Registered under the name 'add'; each member value is expected to be output of the
        // member template command.
        var cmd = new DxCommand("add", "Create a SQL Server availability group.", "add-ags");

        // Arguments
        var nameArg = new DxOption<string>(ParameterType.AvailabilityGroup, isRequired: true);
        nameArg.IsRequired = true;

        // Options
        var vhostOpt = new DxOption<string>(ParameterType.Vhost)
            .EnableDxCompletions();
        vhostOpt.IsRequired = true;
        var memberOpt = new DxOption<List<string>>(ParameterType.Member, "The arguments for one or more members in the AG, templated using 'vhost availabilitygroup member template'.");
        memberOpt.IsRequired = true;
        // Arity OneOrMore requires at least one member value, and each value is one templated
        // member string.
        memberOpt.Arity = ArgumentArity.OneOrMore;

        var optionsOpt = new DxOption<string>(ParameterType.Options, null, ParameterType.AvailabilityGroup.ToHelpString());
        if (cmd.Name != "add")
            optionsOpt.IsHidden = true;
        cmd.AddRange(nameArg, vhostOpt, memberOpt, optionsOpt);

        cmd.SetHandler((name, vhost, members, options) =>
        {
            // Run receives the vhost, the AG name, each member in order, then options. For
            // example, vh1 and ag1 with members m1 and m2 give [vh1, ag1, m1, m2, options].
            var args = new List<string> { vhost, name };
            args.AddRange(members);
            args.Add(options);
            return cmd.Run(args);
        }, nameArg, vhostOpt, memberOpt, optionsOpt);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand CopyCert()
    {
        var cmd = new DxCommand("copy-cert", $"Copy a database mirroring endpoint certificate from one SQL Server instance to another.", "copy-ags-cert");

        // The long option name is built from the node keyword with a --source- prefix.
        var sourceNodeOpt = new DxOption<string>(ParameterType.Node, $"The name of the {Context.Keyword.Node} with the certificate to be copied.", null, false, $"--source-{Context.Keyword.Node}", false);

        var sourceInstanceOpt = new DxOption<string>(ParameterType.Instance, $"The name of the source instance.", null, false, "--source-instance", false);

        var instanceHelp = "SQL Server";
        // The prefixes keep the source and destination credential options distinct. Both sets pass
        // required false, so credentials may be omitted.
        var (sourceInstanceDomainOpt, sourceInstanceLoginOpt, sourceInstancePwOpt) = Shared.CreateCredentialOpts(instanceHelp, ParameterType.Login, ParameterType.Password, "--source-", required: false);
        sourceInstanceLoginOpt.Description = AvailabilityGroupSubcommand._agLoginDesc;
        sourceInstancePwOpt.Description = AvailabilityGroupSubcommand._agPwDesc;
        sourceNodeOpt.EnableDxCompletions();
        sourceInstanceOpt.EnableDxCompletions();

        sourceNodeOpt.IsRequired = true;
        sourceInstanceOpt.IsRequired = true;

        var destNodeOpt = new DxOption<string>(ParameterType.Node, $"The name of the {Context.Keyword.Node} to copy the certificate to.", null, false, $"--dest-{Context.Keyword.Node}", false);

        var destInstanceOpt = new DxOption<string>(ParameterType.Instance, "The name of the destination instance.", null, false, "--dest-instance", false);

        var (destInstanceDomainOpt, destInstanceLoginOpt, destInstancePwOpt) = Shared.CreateCredentialOpts(instanceHelp, ParameterType.Login, ParameterType.Password, "--dest-", false);
        destInstanceLoginOpt.Description = "The destination SQL Server login.";
        destInstancePwOpt.Description = "The destination SQL Server password.";
        destNodeOpt.EnableDxCompletions();
        destInstanceOpt.EnableDxCompletions();

        destNodeOpt.IsRequired = true;
        destInstanceOpt.IsRequired = true;

        // Each binder combines one login, password and domain triple into the credential object
        // the handler reads.
        var sourceCredBinder = new CredConfigBinder(sourceInstanceLoginOpt!, sourceInstancePwOpt!, sourceInstanceDomainOpt, true);
        var destCredBinder = new CredConfigBinder(destInstanceLoginOpt!, destInstancePwOpt!, destInstanceDomainOpt, true);
        cmd.AddRange(sourceNodeOpt, sourceInstanceOpt, sourceInstanceLoginOpt, sourceInstancePwOpt, sourceInstanceDomainOpt, destNodeOpt, destInstanceOpt, destInstanceLoginOpt, destInstancePwOpt, destInstanceDomainOpt);

        cmd.SetHandler((sourceNode, sourceInstance, sourceCred, destNode, destInstance, destCred) =>
        {
            // Run takes the source node, instance, login and password, then the same four values
            // for the destination.
            return cmd.Run(sourceNode, sourceInstance, sourceCred.Username!, sourceCred.Password!, destNode, destInstance, destCred.Username!, destCred.Password!);
        }, sourceNodeOpt, sourceInstanceOpt, sourceCredBinder, destNodeOpt, destInstanceOpt, destCredBinder);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Detach()
    {
        var helpStr = $"Remove an availability group from {Context.Keyword.Product} management.";
        // The whole command is built by Shared.CreateOptCommand from the AG and Vhost parameter
        // types.
        return Shared.CreateOptCommand("detach", helpStr, new[] { "detach-ags" }, ParameterType.AvailabilityGroup, ParameterType.Vhost, true, true);
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Delete()
    {
        // CreateOptTuple returns the command together with both options, so the bypass flag can be
        // registered alongside them.
        var (cmd, agOpt, vhostOpt) = Shared.CreateOptTuple("delete", $"Remove an availability group from a {Context.Keyword.Vhost} and delete the configuration from SQL Server.", new[] { "remove-ags" }, ParameterType.AvailabilityGroup, ParameterType.Vhost, useDdlCompletion: true);

        // Options
        var bypassOpt = new DxOption<bool>(ParameterType.Bypass);
        cmd.AddRange(agOpt, vhostOpt, bypassOpt);

        cmd.SetHandler((v, n, b) =>
        {
            // A set bypass flag skips the prompt. Declining completes with 0 without calling Run.
            // Note that Run receives the vhost before the AG.
            return b || Shared.Prompt($"DANGER: This action will delete the availability group, leaving only the databases behind.") ? cmd.Run(v, n) : Task.FromResult(0);
        }, vhostOpt, agOpt, bypassOpt);
        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Get()
    {
        var (cmd, nameArg, vhostOpt) = Shared.CreateOptTuple("get", "Get the details for an availability group.", new[] { "get-ags-detail" }, ParameterType.AvailabilityGroup, ParameterType.Vhost, useDdlCompletion: true);
        // The format option offers every value from Utils.GetAllFormats, and the chosen format is
        // Run's first argument.
        var formatOpt = new DxOption<MessageFormat>(Utils.GetAllFormats());
        cmd.AddRange(nameArg, vhostOpt, formatOpt);

        cmd.SetHandler((name, vhost, format) =>
        {
            return cmd.Run(format, vhost, name);
        }, nameArg, vhostOpt, formatOpt);
        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand GetDbMirror()
    {
        var cmd = new DxCommand("get-dbmirror", $"Get the details of a database mirroring endpoint for a {Context.Keyword.Node}.", "get-ags-dbmirror");

        // Arguments
        var nameArg = new DxOption<string>(ParameterType.Instance);

        // Options
        var nodeOpt = new DxOption<string>(ParameterType.Member);
        var (instanceDomainOpt, instanceLoginOpt, instancePwOpt) = Shared.CreateCredentialOpts("SQL Server instance", required: true);

        nameArg.EnableDxCompletions();
        nodeOpt.EnableDxCompletions();
        instanceDomainOpt.EnableDxCompletions();

        nameArg.IsRequired = true;
        nodeOpt.IsRequired = true;

        cmd.AddRange(nameArg, nodeOpt, instanceDomainOpt, instanceLoginOpt, instancePwOpt);

        var binder = new CredConfigBinder(instanceLoginOpt!, instancePwOpt!, instanceDomainOpt, true);
        cmd.SetHandler((name, member, cred) =>
        {
            // Run order: member, instance, login, password.
            return cmd.Run(member, name, cred.Username!, cred.Password!);
        }, nameArg, nodeOpt, binder);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand SetScript()
    {
        // The script and description commands come from shared builders keyed by the AG parameter
        // type.
        return Shared.CreateSetScriptCommand(ParameterType.AvailabilityGroup);
    }

    [Products(Product.DxEnterprise)]
    static DxCommand SetDescription()
    {
        return Shared.CreateSetDescriptionCommand(ParameterType.AvailabilityGroup);
    }

    [Products(Product.DxEnterprise)]
    static DxCommand ClearScript()
    {
        return Shared.CreateClearScriptCommand(ParameterType.AvailabilityGroup);
    }

    [Products(Product.DxEnterprise)]
    static Subcommand AvailabilityGroupMemberSubcommand()
    {
        // These factories wrap the nested group constructors so they fit the Func<Subcommand>
        // list.
        return new AvailabilityGroupMemberSubcommand();
    }

    [Products(Product.DxEnterprise)]
    static Subcommand ListenerSubcommand()
    {
        return new ListenerSubcommand();
    }

    [Products(Product.DxEnterprise)]
    static Subcommand DatabaseSubcommand()
    {
        return new DatabaseSubcommand();
    }

    /// <summary>
    /// The defaults build the attach command; member add calls this with 'add'.
    /// </summary>
    internal static DxCommand CreateAddCommand(string action = "attach", string description = "Attach an existing SQL Server availability group to a Vhost.", string dxComMessage = "attach-ags")
    {
        var cmd = new DxCommand(action, description, dxComMessage);

        // Arguments
        var nameArg = new DxOption<string>(ParameterType.AvailabilityGroup, isRequired: true);
        nameArg.IsRequired = true;

        // Options
        var vhostOpt = new DxOption<string>(ParameterType.Vhost)
            .EnableDxCompletions();
        vhostOpt.IsRequired = true;

        // The custom parser copies each token's text into the list unchanged.
        var memberOpt = new DxOption<List<string>>(ParameterType.Member, ar => ar.Tokens.Select(t => t.Value).ToList());
        memberOpt.IsRequired = true;

        // Only 'add' is restricted to a single member; other actions keep the list option's
        // default multi-value arity.
        if (action == "add")
            memberOpt.Arity = ArgumentArity.ExactlyOne;

        // The wording follows the arity: 'add' (at most 1 value) reads 'the member', while attach
        // reads 'one or more members'.
        memberOpt.Description = $"The arguments for {(memberOpt.Arity.MaximumNumberOfValues > 1 ? "one or more members" : "the member")} to add to the AG, templated using 'vhost availabilitygroup member template'";

        cmd.AddRange(nameArg, vhostOpt, memberOpt);

        cmd.SetHandler((name, vhost, members) =>
        {
            // Same order as create but with no trailing options entry: [vhost, AG, members...].
            var args = new List<string> { vhost, name };
            args.AddRange(members);
            return cmd.Run(args);
        }, nameArg, vhostOpt, memberOpt);

        return cmd;
    }

    /// <summary>
    /// Help text for the SQL login option, reused by the member template, set-credential and the
    /// copy-cert source login.
    /// </summary>
    internal static readonly string _agLoginDesc =
        $"The login to use for SQL Server. The SQL Server login can be any SQL login or Windows domain account " +
        $"that has been assigned the sysadmin role for the instance being managed. When supplying a domain account, the username needs to follow the UPN " +
        $"format (for example: user@domain.com). If this option is left blank, {Context.Keyword.Product} will use the the underlying HA instance credentials for an " +
        $"exVhost AG, or the LocalSystem account for regular AG on Windows.";

    /// <summary>
    /// Help text for the SQL password option, used in the same places as the login text.
    /// </summary>
    internal static readonly string _agPwDesc = $"The password to use for the SQL login. If no HA instance is configured or the AG credentials are different than those used by the underlying HA instance, provide the password used to login (encrypted using 'cli encrypt'). Leave blank if utilizing credentials from the underlying HA instance.";
}
