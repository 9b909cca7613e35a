/*
 * Builds the "dxplus" command group from four subcommand factories. Three of them (boost,
 * get-detail and revert) get their command and their node, instance, availability group, login and
 * password options from GetDxPlusCommand. Each then adds those options to the command and binds a
 * handler that passes the parsed values, in option order, to cmd.Run. The get subcommand declares
 * no options and is built with setHandler: true.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using ObtaLio;

namespace DxCmd.Commands.DxPlus
{
    class DxPlusSubcommand : Subcommand
    {
        internal DxPlusSubcommand() : base("dxplus", $"Manage {Product.DxPlus} boosting features.") 
        {
            // The factory methods themselves are passed here, not command instances built from
            // them.
            AddRange(Boost, GetDetail, Get, Revert);
        }

        #region Commands

        [Products(Product.DxPlus)]
        static DxCommand Boost()
        {
            var (cmd, nodeOpt, instOpt, agOpt, userOpt, passOpt) = GetDxPlusCommand("boost",
              "Creates tunnel endpoints for availability groups to boost replication data throughput.",
              "boost-sqlag");

            var portOpt = new DxOption<int>(ParameterType.Port, "The port from which to start the tunneling port numbers. " +
              "Each additional tunnel will increment the port number by 1.");
            // Values outside 1 to 65535 are rejected by the option itself, so the handler never
            // sees port 0 or a negative port.
            portOpt.FromRange(1, 65535);

            cmd.AddRange(nodeOpt, instOpt, agOpt, userOpt, passOpt, portOpt);
            // The lambda parameters bind to the options listed after it, in that order, so
            // reordering either list changes which value reaches each Run argument.
            cmd.SetHandler((node, inst, ag, user, pass, port) =>
            {
                // The port is turned into a string so that every argument to Run is text; for
                // example, port 5022 arrives as "5022" after the password.
                return cmd.Run(node, inst, ag, user, pass, port.ToString());
            }, nodeOpt, instOpt, agOpt, userOpt, passOpt, portOpt);

            return cmd;
        }

        [Products(Product.DxPlus)]
        static DxCommand GetDetail()
        {
            var (cmd, nodeOpt, instOpt, agOpt, userOpt, passOpt) = GetDxPlusCommand("get-detail",
              "Displays the availability group and replicated database details and status " +
              "for the authenticated primary replica.", "get-sqlag-detail");

            cmd.AddRange(nodeOpt, instOpt, agOpt, userOpt, passOpt);
            cmd.SetHandler((node, inst, ag, user, pass) =>
            {
                return cmd.Run(node, inst, ag, user, pass);
            }, nodeOpt, instOpt, agOpt, userOpt, passOpt);

            return cmd;
        }

        [Products(Product.DxPlus)]
        static DxCommand Get()
        {
            return new DxCommand("get", $"Get the details for all currently boosted availability groups.", "get-sqlags", setHandler: true);
        }

        [Products(Product.DxPlus)]
        static DxCommand Revert()
        {
            var (cmd, nodeOpt, instOpt, agOpt, userOpt, passOpt) = GetDxPlusCommand("revert",
              "Removes the tunnel endpoints for availability groups and applies the original saved endpoints.",
              "revert-sqlag");

            cmd.AddRange(nodeOpt, instOpt, agOpt, userOpt, passOpt);
            cmd.SetHandler((node, inst, ag, user, pass) =>
            {
                return cmd.Run(node, inst, ag, user, pass);
            }, nodeOpt, instOpt, agOpt, userOpt, passOpt);

            return cmd;
        }
        #endregion

        #region Options

        /// <summary>
        /// Returns the command with its five options unattached, so each caller must add them with
        /// cmd.AddRange before binding a handler. Fresh option objects are made on every call, so
        /// the commands never share option instances.
        /// </summary>
        static (DxCommand, DxOption<string>, DxOption<string>, DxOption<string>, DxOption<string>, DxOption<string>) GetDxPlusCommand(string cmdName, string desc, string dxComCommand)
        {
            var cmd = new DxCommand(cmdName, desc, dxComCommand);

            var nodeOpt = new DxOption<string>(ParameterType.Node,
              $"The name of the {Context.Keyword.Node} that is currently the primary replica for the availability group.") { IsRequired = true };
            // Completions are enabled only for the node option, not for instance or availability
            // group.
            nodeOpt.EnableDxCompletions();

            var instOpt = new DxOption<string>(ParameterType.Instance) { IsRequired = true };
            var agOpt = new DxOption<string>(ParameterType.AvailabilityGroup) { IsRequired = true };

            // The first element of the credential tuple is discarded. Both remaining options are
            // then marked required here, so parsing fails when either is missing.
            var (_, userOpt, passOpt) = Shared.CreateCredentialOpts("SQL Server", ParameterType.Login, ParameterType.Password);
            userOpt.IsRequired = true;
            passOpt.IsRequired = true;

            return (cmd, nodeOpt, instOpt, agOpt, userOpt, passOpt);
        }
        #endregion
    }
}
