/*
 * Builds the node command group: eleven command factories and four nested subcommand factories
 * registered in the constructor. Most factories create a DxCommand with one or more command names,
 * attach options or arguments, and bind a handler that forwards the parsed values to cmd.Run as
 * positional values. Add, disable and remove run only when the bypass flag is set or Shared.Prompt
 * returns true. Otherwise they return 0 without calling Run. Get formats text output itself from
 * an XML response rather than going through Run.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Threading.Tasks;
using System.Xml;
using ObtaLio;
using DxCmd;

namespace DxCmd.Commands.Node
{
    class NodeSubcommand : Subcommand
    {
        /// <summary>
        /// Computed once and used as the group's command name and inside the group and resync
        /// descriptions.
        /// </summary>
        internal static readonly String _object = ParameterType.Node.ToHelpString();

        internal NodeSubcommand() : base(_object, $"Manage the {_object}s of the {Context.Keyword.Cluster}.")
        {
            // The last four entries are subcommand factories, so they nest as command groups under
            // this one.
            AddRange(Add, Enable, Disable, Freeze, Get, GetDxVersion, GetLogs, Join, Remove, Resync, Unfreeze,
                PolicySubcommand, LicenseSubcommand, MonitorSubcommand, NetworkSubcommand);
        }

        #region Commands

        [Products(Product.All)]
        static DxCommand Add()
        {
            string name = "add";
            var cmd = new DxCommand(name, $"Add a {ParameterType.Node.ToHelpString()} to the {Context.Keyword.Cluster}.",
              new String[] { "export-cluster-members" });

            var targetOpt = new DxOption<string>(ParameterType.Target, $"The hostname, IP address, " +
              $"or FQDN of the {ParameterType.Node.ToHelpString()} you're adding to this {Context.Keyword.Cluster}.") { IsRequired = true };

            // The passkey is encrypted by the option's parse function, so the handler receives the
            // encrypted value and never the raw passkey.
            var pkOpt = new DxOption<string>(ParameterType.Passkey,
              ar => Utils.EncryptPassword(ar), false,
              $"The passkey or OTPK of the remote {ParameterType.Node.ToHelpString()}.") { IsRequired = true };

            var bypassOpt = new DxOption<bool>(ParameterType.Bypass);

            cmd.AddRange(targetOpt, pkOpt, bypassOpt);
            cmd.SetHandler(async(string target, string pass, bool bypass) =>
            {
                // With bypass set, Shared.Prompt is never called, because || short-circuits.
                if (bypass || Shared.Prompt())
                {
                    // Passes the target first, then an empty string, the encrypted passkey, "true"
                    // and "false". Join passes the same shape but puts its matchmaker flag in the
                    // last slot.
                    return await cmd.Run(target, string.Empty, pass, "true", "false");
                }

                return 0;
            }, targetOpt, pkOpt, bypassOpt);

            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Enable()
        {
            String verb = "enable";
            String desc = $"{verb.Capitalize()} a {ParameterType.Node.ToHelpString()}.";

            String[] commands = { "cluster-enable-node", "gateway-group-enable-gateway" };

            // Enable has no bypass option, so it can use the ready-made single-argument command,
            // unlike Disable below.
            return Shared.CreateArgCommand(verb, desc, commands, ParameterType.Node);
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Disable()
        {
            String verb = "disable";
            String desc = $"{verb.Capitalize()} a {ParameterType.Node.ToHelpString()}.";

            String[] commands = { "cluster-disable-node", "gateway-group-disable-gateway" };

            // CreateArgTuple returns the command and its node argument separately, so a bypass
            // option and a prompting handler can be added before binding.
            var (cmd, nameArg) = Shared.CreateArgTuple(verb, desc, commands, ParameterType.Node);
            var bypassOpt = new DxOption<bool>(ParameterType.Bypass);

            cmd.Add(nameArg);
            cmd.Add(bypassOpt);

            cmd.SetHandler(async(string n, bool b) =>
            {
                if (b || Shared.Prompt())
                {
                    return await cmd.Run(n);
                }

                return 0;
            }, nameArg, bypassOpt);
            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Freeze()
        {
            String verb = "freeze";
            String desc = $"{verb.Capitalize()} a {ParameterType.Node.ToHelpString()} and disable " +
              $"automatic failover of any active {ParameterType.Vhost.ToHelpString().Capitalize()}s.";

            String[] commands = { "freeze-node" };

            return Shared.CreateArgCommand(verb, desc, commands, ParameterType.Node);
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Get()
        {
            var cmd = new DxCommand("get", $"Get details for a {ParameterType.Node.ToHelpString()}.",
              new String[] { "get-node-detail", "get-node-detail-xml", "get-gateway-detail", "get-gateway-detail-xml" });

            var nodeOpt = new DxOption<string>(ParameterType.Node, null, null, true);
            nodeOpt.EnableDxCompletions();
            // The appended sentence begins with a space, because it is concatenated directly onto
            // the existing description.
            nodeOpt.Description += " If no name is provided, the command will retreive the details of the " +
              $"{ParameterType.Node.ToHelpString()} the CLI is connected to.";
            var formatOpt = new DxOption<MessageFormat>(Utils.GetAllFormats());

            cmd.Add(nodeOpt);
            cmd.Add(formatOpt);

            var action = new Func<string,MessageFormat,Task<int>>(async (name, format) =>
            {
                // Any non-text format goes straight to Run with the format and the value 1. Only
                // the text format takes the local XML path below.
                if (format != MessageFormat.Text)
                {
                    return await cmd.Run(format, 1, name);
                }

                var response = await cmd.Invoke(name);

                // On a failed status, the first response parameter is printed as the error and the
                // API status becomes the exit code.
                if (response.Status != APIResult.Success)
                {
                    Utils.WriteError(response.Params[0]);
                    return response.Status;
                }

                var output = new XmlDocument();
                // LoadXml throws on malformed text, so this path relies on a successful response
                // carrying XML in its first parameter.
                output.LoadXml(response.Params[0]);

                // If there is no root element, the raw response is echoed and the command reports
                // failure instead of printing nothing.
                if (output.DocumentElement == null)
                {
                    Console.WriteLine(response.Params[0]);
                    return APIResult.Failure;
                }

                Utils.PrintXmlToPlainText(output);
                return APIResult.Success;
            });

            cmd.SetHandler(action, nodeOpt, formatOpt);

            return cmd;
        }

        [Products(Product.All)]
        static DxCommand GetDxVersion()
        {
            var cmd = new DxCommand("get-dxversion", $"Get the version of {Context.Keyword.Product} " +
              $"installed on the current {ParameterType.Node.ToHelpString()}.", new String[] { "get-dxversion" }, null, true);

            return cmd;
        }

        [Products(Product.All)]
        static DxCommand GetLogs()
        {
            var cmd = new DxCommand("get-logs", $"Gather logs on one or more {ParameterType.Node.ToHelpString()}s.",
              new String[] { "collect-log" });

            // RemoveCommas is the parse function, so comma-separated input and space-separated
            // input end up as a list of names.
            var nodesOpt = new DxOption<List<string>>(ParameterType.Node, ar => Shared.RemoveCommas(ar), false, null, null, true);
            nodesOpt.EnableDxCompletions();
            nodesOpt.Description += " If no names are provided, the command will generate logs on all " +
              $"{ParameterType.Node.ToHelpString()}." +
              $"On Windows, these logs are generated in '%ProgramFiles%\\ObtaLio\\Support'. " +
              $"On Linux, they are generated in '/opt/obtalio/support'.";
            var formatOpt = new DxOption<MessageFormat>(Utils.GetAllFormats());

           cmd.AddRange(nodesOpt, formatOpt);
           cmd.SetHandler((nodes, format) =>
           {
               // The list is joined back into one comma-separated string. For example, nodes a and
               // b become "a,b", and an empty list becomes "".
               return cmd.Run(format, string.Join(",", nodes.ToArray()));
           }, nodesOpt, formatOpt);

           return cmd;
        }

        [Products(Product.All)]
        static DxCommand Join()
        {
            var nodeName = "join";
            var cmd = new DxCommand(nodeName, $"Join the currently-connected {ParameterType.Node.ToHelpString()} to an existing {Context.Keyword.Cluster}.",
              new String[] { "import-cluster-members", "join-cluster-ex", "join-cluster", "join-gateway-group", "join-gateway-group-ex" });

            // EncryptPassword gets an extra false argument here, unlike in Add, so the passkey is
            // encrypted differently for joins.
            var pkOpt = new DxOption<string>(ParameterType.Passkey, 
              ar => Utils.EncryptPassword(ar, false), false, $"The passkey or OTPK for the {Context.Keyword.Cluster}.") { IsRequired = true };

            var targetOpt = new DxOption<string>(ParameterType.Target, $"The IP address or hostname of any" +
              $" {ParameterType.Node.ToHelpString()} in the target {Context.Keyword.Cluster}.");

            var natOpt = new DxOption<bool>(ParameterType.UseNat, $"Use the matchmaking service to join this " +
              $"{ParameterType.Node.ToHelpString()} into the {Context.Keyword.Cluster}. Matchmaker joins do not require a target.", null, false, "--use-matchmaker");

            var matchOpt = new DxOption<string>(ParameterType.Server, "The IP address, hostname, or " +
              $"FQDN of the matchmaking service.", null, false, "--match-server");
            // When --match-server is omitted, this default server is used whenever the matchmaker
            // flag is set.
            matchOpt.SetDefaultValue("rendezvous.example");

            cmd.AddRange(pkOpt, targetOpt, natOpt, matchOpt);
            // The target option is optional at parse time, so this validator enforces the
            // cross-option rules. With the matchmaker flag, the passkey must be a GUID in "D" form
            // (32 hex digits in hyphenated 8-4-4-4-12 groups). Without the flag, a non-empty
            // target is required.
            cmd.AddValidator(result =>
            {
                var target = result.GetValue(targetOpt);
                var pk = result.GetValue(pkOpt);

                if (result.GetValue(natOpt))
                {
                    if (!Guid.TryParseExact(pk, "D", out _))
                    {
                        result.ErrorMessage = "You must provide a valid One-Time Passkey (OTPK) to join using the matchmaker serivce.";
                        return;
                    }
                }
                else if (String.IsNullOrEmpty(target))
                {
                    result.ErrorMessage = "You must provide a target when when using local joins.";
                    return;
                }
            });

            cmd.SetHandler((pass, target, nat, matchmaker) =>
            {
                // The first argument is either the matchmaking server or the target, chosen by the
                // flag, and the flag itself travels as "True" or "False" in the last slot.
                return cmd.Run(nat ? matchmaker : target, 
                  string.Empty, pass, "true", nat.ToString());
            }, pkOpt, targetOpt, natOpt, matchOpt);

            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Remove()
        {
            var name = "remove";

            var cmd = new DxCommand(name, $"Remove one or more {ParameterType.Node.ToHelpString()}s" +
              $" from the {Context.Keyword.Cluster}.",
              new String[] { "remove-cluster-members", "remove-gateway-group-members" });

            // This is a positional argument rather than an option, so names follow the verb
            // directly and may be separated by commas.
            var nameArg = new DxArgument<List<string>>(ParameterType.Node, 
              ar => Shared.RemoveCommas(ar), false, $"The names of the {ParameterType.Node.ToHelpString()}s" +
              $" to remove from the {Context.Keyword.Cluster}.");

            nameArg.EnableDxCompletions();

            var bypassOpt = new DxOption<bool>(ParameterType.Bypass);

            cmd.Add(nameArg);
            cmd.Add(bypassOpt);
            cmd.SetHandler(async(names, bypass) =>
            {
                if (bypass || Shared.Prompt())
                {
                    // Node names are joined with commas, so removing a and b sends "a,b" as a
                    // single value.
                    return await cmd.Run(string.Join(",", names.ToArray()));
                }

                return 0;
            }, nameArg, bypassOpt);

            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Resync()
        {
            var name = "resync";

            var cmd = new DxCommand(name, $"Force a re-syncrhonization of the connected {_object}" +
              $", or all {_object}s, with the {Context.Keyword.Cluster} app coordinator.",
              new String[] { "resync", "cluster-resync", "gateway-group-resync" });

            // The option is exposed as --resync-all instead of the default name for
            // ParameterType.All.
            var allOpt = new DxOption<bool>(ParameterType.All, $"Resynchronize all {_object}s.", null, false, "--resync-all");

            cmd.Add(allOpt);
            cmd.SetHandler(all =>
            {
                // The flag reaches Run as an integer: 1 for all nodes, 0 for the connected one.
                return cmd.Run(all ? 1 : 0);
            }, allOpt);

            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Unfreeze()
        {
            String verb = "unfreeze";
            String desc = $"{verb.Capitalize()} a {ParameterType.Node.ToHelpString()} and re-enable " +
                $"automatic failover of any inactive {ParameterType.Vhost.ToHelpString().Capitalize()}s.";

            String[] commands = { "unfreeze-node" };

            return Shared.CreateArgCommand(verb, desc, commands, ParameterType.Node);
        }
        #endregion

        #region Subcommands

        [Products(Product.DxEnterprise)]
        static Subcommand PolicySubcommand()
        {
            // The policy group is built with ParameterType.Node, so its policies apply to nodes.
            return new Commands.Policy.PolicySubcommand(ParameterType.Node);
        }

        [Products(Product.All)]
        static Subcommand LicenseSubcommand()
        {
            var subcommand = new LicenseSubcommand();

            return subcommand;
        }

        [Products(Product.DxEnterprise)]
        static Subcommand MonitorSubcommand()
        {
            var subcommand = new MonitorSubcommand();

            return subcommand;
        }

        [Products(Product.All)]
        static Subcommand NetworkSubcommand()
        {
            var subcommand = new NetworkSubcommand();

            return subcommand;
        }
        #endregion
    }
}
