/*
 * Builds the 'member' command group for availability group replicas. Template only parses the
 * member settings through AgConfigBinder and prints the resulting configuration, a string meant
 * for the member option of the add, attach and create commands. Add reuses
 * AvailabilityGroupSubcommand.CreateAddCommand. Demote, resync, set-mode and both credential
 * commands take the required member, AG and Vhost options from CreateMemberOpts and pass the
 * parsed values to DxCommand.Run in a fixed order. The credential commands pack member, instance,
 * login and password into one pipe-separated argument.
 */
using System.CommandLine;
using System.CommandLine.Invocation;

namespace DxCmd.Commands.Vhost;

internal class AvailabilityGroupMemberSubcommand : Subcommand
{
    internal AvailabilityGroupMemberSubcommand()
        : base("member", "Manage SQL Server availability group members.")
    {
        // Each method group converts to a Func<Subcommand> factory, which requires DxCommand to be
        // a Subcommand type.
        AddRange(Add, Demote, Resync, SetCredential, ClearCredential, SetMode, Template);
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Template()
    {
        var cmd = new DxCommand("template", "Temaplate availability group member arguments for use in other commands.");

        // Arguments
        var nameArg = new DxOption<string>(ParameterType.Member) { IsRequired = true };
        nameArg.EnableDxCompletions();

        // Options
        var instanceOpt = new DxOption<string>(ParameterType.Instance).EnableDxCompletions();
        // Falls back to the default SQL Server instance name when the option is omitted.
        instanceOpt.SetDefaultValue("MSSQLSERVER");

        // Mirroring endpoint port, exposed as --mirror-port, limited to 1..65535 and defaulting to
        // 5022. FromRange and AddCompletions return the option, so the calls chain.
        var portOpt = new DxOption<int>(ParameterType.Port, $"The port to use for database mirroring.", null, false, "--mirror-port")
            .FromRange(1, 65535)
            .AddCompletions("5022");
        portOpt.SetDefaultValue(5022);

        // The helper returns the domain, login and password options in that order, and this
        // deconstruction must keep that order. The login and password descriptions are then
        // replaced with the shared AG texts.
        var (instanceDomainOpt, instanceLoginOpt, instancePwOpt) = Shared.CreateCredentialOpts(null, ParameterType.Login, ParameterType.Password, null, required: true);
        instanceDomainOpt.EnableDxCompletions();
        instanceLoginOpt.Description = AvailabilityGroupSubcommand._agLoginDesc;
        instancePwOpt.Description = AvailabilityGroupSubcommand._agPwDesc;

        // The range starts at 0 because, as the help text states, 0 lets the product choose the
        // tunnel port itself.
        var tunnelOpt = new DxOption<int>(ParameterType.TunnelPort, $"The port other {ParameterType.Node.ToHelpString()}s will use to tunnel to this AG {ParameterType.Node.ToHelpString()}. Set to '0' to have {Context.Keyword.Product} dynamically choose an AG tunnel port.", null, false, "--tunnel-port")
            .FromRange(0, 65535);

        // Defaults to SYNCHRONOUS_COMMIT. Completions also offer CONFIGURATION_ONLY, which
        // set-mode does not offer.
        var modeOpt = new DxOption<string>(ParameterType.Mode, $"The availability mode for this member.")
            .AddCompletions("SYNCHRONOUS_COMMIT", "ASYNCHRONOUS_COMMIT", "CONFIGURATION_ONLY");
        modeOpt.SetDefaultValue("SYNCHRONOUS_COMMIT");
        modeOpt.AddGenericValidator();

        cmd.AddRange(nameArg, instanceOpt, portOpt, instanceLoginOpt, instancePwOpt, instanceDomainOpt, tunnelOpt, modeOpt);

        // The binder takes the options in a different order from the registration list above. Its
        // constructor order, not that list, decides which value lands in which field.
        var binder = new AgConfigBinder(nameArg, instanceOpt, instanceLoginOpt, instancePwOpt, instanceDomainOpt, portOpt, modeOpt, tunnelOpt);
        // Only prints the bound configuration; nothing is sent through Run.
        cmd.SetHandler(cfg => Console.WriteLine(cfg.ToString()), binder);
        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Add()
    {
        // Uses the shared add builder with action 'add', which limits the member option to exactly
        // one value.
        return AvailabilityGroupSubcommand.CreateAddCommand("add", "Add a member to an existing availability group.", "add-ags-node");
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Demote()
    {
        var cmd = new DxCommand("demote", "Demote a replica to the secondary role in the availability group.", "demote-ags-node");

        // Options
        var (memberOpt, agOpt, vhostOpt) = CreateMemberOpts();
        cmd.AddRange(memberOpt, agOpt, vhostOpt);

        // Lambda parameters are bound positionally to memberOpt, vhostOpt and agOpt, then
        // reordered for Run as vhost, AG, member.
        cmd.SetHandler((name, vhost, ag) => cmd.Run(vhost, ag, name), memberOpt, vhostOpt, agOpt);
        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Resync()
    {
        var cmd = new DxCommand("resync", "Re-synchronize an availability group secondary member.", new[] { "demote-ags-node", "resync-ags-secondary" });

        // Options
        var (memberOpt, agOpt, vhostOpt) = CreateMemberOpts();
        cmd.AddRange(memberOpt, agOpt, vhostOpt);

        // Same options and order as demote, with a leading 1 passed to Run ahead of vhost, AG and
        // member.
        cmd.SetHandler((name, vhost, ag) => cmd.Run(1, vhost, ag, name), memberOpt, vhostOpt, agOpt);
        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand ClearCredential()
    {
        var cmd = new DxCommand("clear-credential", "Clear the credentials for a replica's SQL instance.", "set-ags-cred");

        // Options
        var (memberOpt, agOpt, vhostOpt) = CreateMemberOpts();
        var instanceOpt = new DxOption<string>(ParameterType.Instance).EnableDxCompletions();
        instanceOpt.SetDefaultValue("MSSQLSERVER");
        cmd.AddRange(memberOpt, agOpt, vhostOpt, instanceOpt);

        // The login and password fields are left blank. For example, member 'node1' on the default
        // instance becomes 'node1|MSSQLSERVER||'.
        cmd.SetHandler((name, vhost, ag, instance) => cmd.Run(vhost, ag, $"{name}|{instance}||"), memberOpt, vhostOpt, agOpt, instanceOpt);
        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand SetCredential()
    {
        var cmd = new DxCommand("set-credential", "Modify the credentials for a replica's SQL instance.", "set-ags-cred");

        // Options
        var (memberOpt, agOpt, vhostOpt) = CreateMemberOpts();
        var instanceOpt = new DxOption<string>(ParameterType.Instance).EnableDxCompletions();
        instanceOpt.SetDefaultValue("MSSQLSERVER");
        var (instanceDomainOpt, instanceLoginOpt, instancePwOpt) = Shared.CreateCredentialOpts("SQL Server instance", required: true);
        instanceLoginOpt.Description = AvailabilityGroupSubcommand._agLoginDesc;
        instancePwOpt.Description = AvailabilityGroupSubcommand._agPwDesc;
        instanceDomainOpt.EnableDxCompletions();
        // CredConfigBinder combines the login, password and domain into one credential value that
        // the handler reads through Username and Password.
        var instanceCredBinder = new CredConfigBinder(instanceLoginOpt, instancePwOpt, instanceDomainOpt, false);
        cmd.AddRange(memberOpt, agOpt, vhostOpt, instanceOpt, instanceLoginOpt, instancePwOpt, instanceDomainOpt);

        // For example, member 'node1' on the default instance with login 'user1' and password 'pw'
        // gives 'node1|MSSQLSERVER|user1|pw'.
        cmd.SetHandler((name, vhost, ag, instance, cred) => cmd.Run(vhost, ag, $"{name}|{instance}|{cred.Username}|{cred.Password}"), memberOpt, vhostOpt, agOpt, instanceOpt, instanceCredBinder);
        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand SetMode()
    {
        var cmd = new DxCommand("set-mode", "Modify a replica's availability mode.", "set-ags-node-availability-mode");

        // Options
        var (memberOpt, agOpt, vhostOpt) = CreateMemberOpts();
        // Only the two commit modes are offered here. The option is required, so it has no
        // default.
        var modeOpt = new DxOption<string>(ParameterType.Mode, "The new mode for the availability group replica. May be one of 'SYNCHRONOUS_COMMIT' or 'ASYNCHRONOUS_COMMIT'.")
            .AddCompletions("SYNCHRONOUS_COMMIT", "ASYNCHRONOUS_COMMIT")
            .AddGenericValidator();
        modeOpt.IsRequired = true;
        cmd.AddRange(memberOpt, agOpt, vhostOpt, modeOpt);

        // Mode follows member as the last of the four Run arguments.
        cmd.SetHandler((name, vhost, ag, mode) => cmd.Run(vhost, ag, name, mode), memberOpt, vhostOpt, agOpt, modeOpt);
        return cmd;
    }

    /// <summary>
    /// Creates new option objects on each call, so each command registers its own. All three
    /// options are required and have completions.
    /// </summary>
    static (DxOption<string> memberOpt, DxOption<string> agOpt, DxOption<string> vhostOpt) CreateMemberOpts()
    {
        var memberOpt = new DxOption<string>(ParameterType.Member, isRequired: true)
            .EnableDxCompletions();
        memberOpt.IsRequired = true;

        var agOpt = new DxOption<string>(ParameterType.AvailabilityGroup)
            .EnableDxCompletions();
        agOpt.IsRequired = true;

        var vhostOpt = new DxOption<string>(ParameterType.Vhost)
            .EnableDxCompletions();
        vhostOpt.IsRequired = true;
        return (memberOpt, agOpt, vhostOpt);
    }
}
