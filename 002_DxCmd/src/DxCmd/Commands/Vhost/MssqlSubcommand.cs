/*
 * Builds the "mssql" command group, aliased "instance", whose child commands declare options, bind
 * the parsed values and pass them to cmd.Run. The constructor registers one factory method per
 * child, and each call to a factory builds a fresh DxCommand. Most handlers merge the virtual host
 * and instance name into one "vhost\name" argument before running. Several simple commands share
 * CreateSqlCommand, which switches on the action string to decide which extra options and which
 * handler to attach.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Binding;
using System.Threading.Tasks;

namespace DxCmd.Commands.Vhost
{
    internal class MssqlSubcommand : Subcommand
    {
        /// <summary>
        /// Help text shared by Add and SetCredential, both of which assign it over the description
        /// that CreateCredentialOpts gives the login option.
        /// </summary>
        internal static readonly string _loginDesc = "The user name used to login to SQL Server. The SQL Server login can be any SQL login or Windows " +
            "domain accounts that has been assigned the sysadmin role for the instance being managed. When supplying a domain account, the username needs to follow " +
            "the UPN format (user@domain.com). Leave this option blank if using the LocalSystem account (Windows only).";
        internal static readonly string _passDesc = "The password for the supplied login, encrypted using 'cli encrypt'. Leave blank if using the Local System " +
            "account (Windows only).";

        /// <summary>
        /// The third argument supplies the group's alias list, here the single alias "instance".
        /// </summary>
        internal MssqlSubcommand() : base("mssql", "Create and manage Microsoft SQL Server instances.", new[] { "instance" })
        {
            // The factories are passed as method groups, so these entries refer to the methods
            // themselves rather than to commands that are already built.
            AddRange(
                Add, ClearCredential, Get, GetAvailable, GetInstalled, GetPaths, RelocateSystemDatabases, SetCredential, Remove, Start, Stop, SetScript,
                SetDescription, ClearScript, Rehost, PolicySubcommand
            );
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand Add()
        {
            // CreateOptTuple returns the command together with its instance and vhost options,
            // which are added and bound below.
            var (cmd, instOpt, vhostOpt) = Shared.CreateOptTuple("add", "Add a SQL Server instance to a " + Context.Keyword.Vhost + ".", new[] { "add-instance" },
                ParameterType.Instance, ParameterType.Vhost);
            vhostOpt.EnableDxCompletions(true, false);

            // The data and log paths are both required, so parsing rejects an add that omits
            // either one.
            var dataP = new DxOption<string>(ParameterType.Path, "The path to use for SQL Server data files.", dxLongName: "--data-path") { IsRequired = true };
            var logP = new DxOption<string>(ParameterType.Path, "The path to use for SQL Server logging.", dxLongName: "--log-path") { IsRequired = true };

            // The tuple order is user, login, pass; login and pass get the shared descriptions so
            // that add and set-credential show the same help.
            var (user, login, pass) = Shared.CreateCredentialOpts("SQL Server instance", ParameterType.Login, ParameterType.Password);
            login.Description = _loginDesc;
            pass.Description = _passDesc;
            user.EnableDxCompletions(true, false);

            // This flag is bound through InstanceConfigBinder into the config, whereas suppress is
            // bound separately and is used only to skip the prompt.
            var force = new DxOption<bool>(ParameterType.New, "Delete any SQL Server data in the data and log paths and start a new virtualization.", dxLongName: "--new-virtualization");
            var suppress = new DxOption<bool>(ParameterType.Force, "Bypass the confirmation prompt for a new instance."); ;

            // The port is limited to 1–65535 and defaults to 1433 when it is not given.
            var port = new DxOption<int>(ParameterType.Port, refOpt: "SQL Server listener") { };
            port.FromRange(1, 65535);
            port.SetDefaultValue(1433);

            cmd.AddRange(instOpt, vhostOpt, dataP, logP, login, pass, user, port, force, suppress);

            // Every option except suppress is collected into one InstanceConfig, so the handler
            // receives a config object plus a single bool.
            var binder = new InstanceConfigBinder(instOpt, vhostOpt, dataP, logP, login, pass, user, port, force);
            cmd.SetHandler<InstanceConfig, bool>((config, force) =>
            {
                // Inside the lambda, force is the value of suppress. The prompt appears only for a
                // new instance without suppress; if the user declines, 0 is returned and nothing
                // runs. For example, --new-virtualization without the suppress flag, followed by a
                // refusal, gives exit code 0 and no call.
                return (config.IsNewInstance && !force && !Shared.Prompt("WARING: Creating a new instance will delete any data located in the data and log directories for this instance."))
                    ? Task.FromResult(0) : cmd.Run(config.ToArgumentList());
            }, binder, suppress);

            return cmd;
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand ClearCredential()
        {
            var spaceName = "clear-credential";
            return CreateSqlCommand(spaceName, $"Clear the credential {Context.Keyword.Product} uses for instance management.", new[] { "set-sqlcred" });
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand Get()
        {
            var (cmd, instOpt, vhostOpt) = Shared.CreateOptTuple("get", "Get the details for a managed SQL Server instance.", new[] { "get-instance-detail" },
                ParameterType.Instance, ParameterType.Vhost, true);

            var format = new DxOption<MessageFormat>(Utils.GetAllFormats());

            cmd.AddRange(instOpt, vhostOpt, format);

            cmd.SetHandler((name, vhost, format) =>
            {
                // The combined name is passed inside a one-element array. For vhost "VH1" and
                // instance "inst", that array holds "VH1\inst".
                return cmd.Run(format, new[] { vhost + "\\" + name });
            }, instOpt, vhostOpt, format);

            return cmd;
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand GetInstalled()
        {
            var spaceName = "get-installed";
            var cmd = new DxCommand(spaceName, $"Get a list of SQL Server instances installed the currently-connected {Context.Keyword.Node}, or across all " +
                $"{Context.Keyword.Node}s.", new[] { "get-sql-instances", "cluster-get-sql-instances" });

            var all = new DxOption<bool>(ParameterType.All, "List the installed SQL Server instances across all " + Context.Keyword.Node + "s.", dxLongName: "--list-all");
            var format = new DxOption<MessageFormat>(Utils.GetAllFormats());

            cmd.AddRange(all, format);

            cmd.SetHandler((all, format) =>
            {
                // With --list-all the extra argument 1 is sent along with the format; otherwise
                // only the format is passed.
                return all ? cmd.Run(format, 1) : cmd.Run(format);
            }, all, format);

            return cmd;
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand GetAvailable()
        {
            // Unlike the other commands, this one gets a single alias string instead of an array.
            var cmd = new DxCommand("get-available", "Get a list of SQL Server instances that can be virtualized under a " + Context.Keyword.Vhost + ".", "vhost-get-sql-instances");

            // The vhost is a positional argument here, while the other commands take it as an
            // option.
            var vhost = new DxArgument<string>(ParameterType.Vhost);
            var format = new DxOption<MessageFormat>(Utils.GetAllFormats());

            cmd.AddRange(vhost, format);

            cmd.SetHandler((vhost, format) =>
            {
                return cmd.Run(format, vhost);
            }, vhost, format);

            return cmd;
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand GetPaths()
        {
            var (cmd, instOpt, vhostOpt) = Shared.CreateOptTuple("get-paths", "Get the SQL data and log paths for an instance.", new[] { "get-sql-paths" },
                ParameterType.Instance, ParameterType.Vhost);
            instOpt.EnableDxCompletions(true, false);
            vhostOpt.EnableDxCompletions(true, false, Utils._excludeExVhost);

            var format = new DxOption<MessageFormat>(Utils.GetAllFormats());

            cmd.AddRange(instOpt, vhostOpt, format);

            cmd.SetHandler((name, vhost, format) =>
            {
                // Only this handler upper-cases the instance name. For vhost "VH1" and name
                // "inst", the call receives "VH1\INST".
                return cmd.Run(format, vhost + "\\" + name.ToUpper());
            }, instOpt, vhostOpt, format);

            return cmd;
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand RelocateSystemDatabases()
        {
            return CreateSqlCommand("relocate-system-databases", $"Relocate the system databases for the specified {ParameterType.Instance.ToHelpString()}.",
                new[] { "relocate-systemdatabases" });
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand SetCredential()
        {
            var spaceName = "set-credential";
            var (cmd, instOpt, vhostOpt) = Shared.CreateOptTuple(spaceName, $"Set the credentials {Context.Keyword.Product} will use for instance management.",
                new[] { "set-sqlcred" }, ParameterType.Instance, ParameterType.Vhost, true);

            // Null is passed as the first argument, where Add passes "SQL Server instance".
            var (user, login, pass) = Shared.CreateCredentialOpts(null, ParameterType.Login, ParameterType.Password);
            login.Description = _loginDesc;
            pass.Description = _passDesc;
            user.EnableDxCompletions(true, false);

            cmd.AddRange(instOpt, vhostOpt, login, pass, user);

            // The binder turns login, pass and user into one credential value whose Username and
            // Password are read in the handler.
            var binder = new CredConfigBinder(login, pass, user, false);
            cmd.SetHandler((name, vhost, cred) =>
            {
                // The combined name, user name and password are passed as three separate
                // arguments.
                return cmd.Run(vhost + "\\" + name, cred.Username, cred.Password);
            }, instOpt, vhostOpt, binder);

            return cmd;
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand Remove()
        {
            // No alias list is given, so CreateSqlCommand derives the alias "remove-instance".
            return CreateSqlCommand("remove", "Remove an instance from a " + Context.Keyword.Vhost + ".");
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand Start()
        {
            var spaceName = "start";
            // The alias defaults to "start-instance" through CreateSqlCommand.
            return CreateSqlCommand(spaceName, $"Start an instance on the active {Context.Keyword.Vhost} {ParameterType.Node.ToHelpString()}.");
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand Stop()
        {
            // The alias defaults to "stop-instance" through CreateSqlCommand.
            return CreateSqlCommand("stop", "Stop an instance.");
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand SetScript()
        {
            // The shared factory builds the command with the instance parameter type, as the next
            // three factories also do.
            return Shared.CreateSetScriptCommand(ParameterType.Instance);
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand SetDescription()
        {
            return Shared.CreateSetDescriptionCommand(ParameterType.Instance);
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand ClearScript()
        {
            return Shared.CreateClearScriptCommand(ParameterType.Instance);
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand Rehost()
        {
            return Shared.CreateRehostCommand(ParameterType.Instance);
        }

        [Products(Product.DxEnterprise)]
        private static Subcommand PolicySubcommand()
        {
            // Returns a nested subcommand group scoped to instances, with null as the second
            // constructor argument.
            return new Policy.PolicySubcommand(ParameterType.Instance, null);
        }

        /// <summary>
        /// Builds a command with instance and vhost options; when command is null, the alias list
        /// becomes action plus "-instance". The action string also chooses the handler, so any new
        /// special action needs its own case below.
        /// </summary>
        private static DxCommand CreateSqlCommand(string action, string desc, string[]? command = null)
        {
            // Create the command and get the instance option.
            var (cmd, instOpt) = Shared.CreateOptTuple(action, desc, command ?? new[] { action + "-instance" }, ParameterType.Instance, true);

            // create the vhost option and require it explicitly.
            var vhostOpt = new DxOption<string>(ParameterType.Vhost, dxLongName: null);
            vhostOpt.EnableDxCompletions(true, false, Utils._excludeExVhost);
            // The vhost option is made required here, after it has been created without a long
            // name.
            vhostOpt.IsRequired = true;

            // Add both options.
            cmd.Add(instOpt);
            cmd.Add(vhostOpt);

            // Specialized commands require more than just instance and vhost. Check each action.
            switch (action)
            {
                // Adds path and database options on top of instance and vhost, and binds all five
                // values into one call.
                case "relocate-system-databases":
                    var systemDbs = new string[] { "msdb", "model", "tempdb" };
                    var data = new DxOption<string>(ParameterType.Path, "The new path for SQL Server data files.", dxLongName: "--data-path") { IsRequired = true };
                    var log = new DxOption<string>(ParameterType.Path, "The new path for SQL Server log files.", dxLongName: "--log-path") { IsRequired = true };
                    // Raw tokens go through Shared.RemoveCommas to build the list, and completions
                    // offer only the three names listed in systemDbs.
                    var dbs = new DxOption<List<string>>(ParameterType.Database, ar =>
                    {
                        return Shared.RemoveCommas(ar);
                    }, false, "One or more databases to move, in addition to the masterdb. Possible values: " + string.Join(", ", systemDbs));
                    dbs.AddCompletions(systemDbs);
                    dbs.AddGenericValidator(false);

                    cmd.AddRange(data, log, dbs);

                    cmd.SetHandler((name, vhost, data, log, dbs) =>
                    {
                        // The database list is sent as one comma-joined string, so ["msdb",
                        // "tempdb"] becomes "msdb,tempdb".
                        return cmd.Run(vhost + "\\" + name, data, log, String.Join(",", dbs));
                    }, instOpt, vhostOpt, data, log, dbs);
                    break;
                case "clear-credential":
                    // Uses the same three-argument shape as SetCredential, with empty user name
                    // and password.
                    cmd.SetHandler((name, vhost) =>
                    {
                        return cmd.Run(vhost + "\\" + name, "", "");
                    }, instOpt, vhostOpt);
                    break;
                default:
                    // Remove, Start and Stop reach this case and pass only the combined
                    // "vhost\name".
                    cmd.SetHandler((name, vhost) =>
                    {
                        return cmd.Run(vhost + "\\" + name);
                    }, instOpt, vhostOpt);
                    break;
            }

            return cmd;
        }
    }
}
