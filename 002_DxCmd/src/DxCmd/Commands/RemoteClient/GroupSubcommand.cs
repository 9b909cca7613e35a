/*
 * Builds the command set for remote client groups, registering five factory methods that each
 * return a configured command. Creating and removing a group forward their options straight to the
 * backend. Setting a description and adding or removing members are read-modify-write: the handler
 * first calls GetClientGroupDetails, which reads the full client configuration as XML and pulls
 * out one group's members and description. It then resends both through update-client-group, so
 * the part not being changed goes back with its stored value.
 */
using ObtaLio;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace DxCmd.Commands.RemoteClient
{
    class GroupSubcommand : Subcommand
    {
        /// <summary>
        /// Each factory method below is handed to the base AddRange; changing this list changes
        /// which group commands exist.
        /// </summary>
        internal GroupSubcommand() 
            : base("group", "Manage remote client groups")
        {
            AddRange(
                Add,
                Remove,
                SetDescription,
                AddClient,
                RemoveClient
            );
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Add()
        {
            // Command
            var cmd = new DxCommand(
                "add",
                $"Add a remote client group to the {Context.Keyword.Cluster}.",
                new[] { "add-client-group" }
            );

            // Group name Argument
            var nameOpt = new DxOption<string>(ParameterType.RemoteClientGroup, null, null, true)
            {
                IsRequired = true
            };

            // Description Option
            var descOpt = new DxOption<string>(
                ParameterType.Description,
                null,
                ParameterType.RemoteClientGroup.ToHelpString()
            );

            // Clients Option
            var clientsOpt = new DxOption<List<string>>(
                ParameterType.RemoteClient,
                (ar) => Shared.RemoveCommas(ar)
            ).EnableDxCompletions();
            clientsOpt.Description += " If no client name is provided, the command will create an empty client group.";

            // Add Name Options and Flags
            cmd.AddRange(
                nameOpt,
                clientsOpt,
                descOpt
            );

            // Set command handle
            cmd.SetHandler(
                (n, c, d) =>
                {
                    // Starts empty, so a missing or empty clients option is sent as an empty
                    // member string and creates an empty group; e.g. clients [a, b] join to "a,b".
                    string clients = "";
                    if (c != null && c.Count > 0)
                    {
                        clients = string.Join(",", c);
                    }
                    return cmd.Run(n, clients, d);
                },
                nameOpt,
                clientsOpt,
                descOpt
            );

            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Remove()
        {
            // Built by the shared single-argument helper, with the group name as its one
            // parameter.
            return Shared.CreateArgCommand(
                name: "remove",
                description: $"Remove a remote client group from the {Context.Keyword.Cluster}",
                dxComCommand: new string[] { "remove-client-group" },
                obj1: ParameterType.RemoteClientGroup
            );
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand SetDescription()
        {
            // Command
            var cmd = new DxCommand(
                "set-description",
                "Set or clear a description for a remote client group",
                "update-client-group"
            );

            // Argument
            var nameOpt = new DxOption<string>(
                ParameterType.RemoteClientGroup
            ).EnableDxCompletions();

            // Option
            var descOpt = new DxOption<string>(
                ParameterType.Description,
                null,
                ParameterType.RemoteClientGroup.ToHelpString()
            );
            // Zero arity lets the description option appear with no value, which the handler turns
            // into a clearing request.
            descOpt.AllowZeroArity();

            // Add to Command
            nameOpt.IsRequired = true;
            descOpt.IsRequired = true;
            cmd.AddRange(
                nameOpt,
                descOpt
            );

            // Handler
            async Task<int> Handle(string name, string desc)
            {
                try
                {
                    // update-client-group is also sent the member list, so the current members are
                    // read first and resent unchanged beside the new description.
                    var current = await GetClientGroupDetails(name);
                    var clients = current.Item1;

                    // An empty or missing description is sent as a single space, so a non-empty
                    // argument is always passed; e.g. the option given with no value sends " ".
                    return await cmd.Run(
                        name,
                        string.Join(",", clients),
                        string.IsNullOrEmpty(desc) ? " " : desc
                    );
                }
                catch (Exception ex)
                {
                    // Any failure, including the exception GetClientGroupDetails throws on a
                    // non-zero status, is reported and becomes exit code 1.
                    Utils.WriteError(ex, null);
                    return 1;
                }
            }

            // Set Handler and return
            cmd.SetHandler(Handle, nameOpt, descOpt);
            return cmd;
        }


        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand AddClient() => CreateClientGroupCommand("add");

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand RemoveClient() => CreateClientGroupCommand("remove");

        /// <summary>
        /// Builds add-client and remove-client from one template; any action other than "add" gets
        /// the word "from" and takes the remove branch.
        /// </summary>
        static DxCommand CreateClientGroupCommand(string action)
        {
            var cmdName = $"{action}-client";
            var cmdDesc = $"{ExtensionMethods.Capitalize(action)} remote clients {(action == "add" ? "to" : "from")} a remote client group.";

            // Command
            var cmd = new DxCommand(
                cmdName,
                cmdDesc,
                "update-client-group"
            );

            // ~~ Arguments / Options ~~

            // Group to update
            var nameOpt = new DxOption<string>(
                ParameterType.RemoteClientGroup
            ).EnableDxCompletions();

            // Clients to add/remove
            var clientsOpt = new DxOption<List<string>>(
                ParameterType.RemoteClient,
                (ar) => Shared.RemoveCommas(ar),
                false,
                $"The name(s) of one or more remote clients."
            ).EnableDxCompletions();

            // Required
            nameOpt.IsRequired = true;
            clientsOpt.IsRequired = true;

            // Add Name Options and Flags
            cmd.AddRange(
                nameOpt,
                clientsOpt
            );

            // Set command handle
            async Task<int> Handle(string name, List<string> clients)
            {
                try
                {
                    // retrieve current config, 
                    var current = await GetClientGroupDetails(name);
                    // The stored member list is changed in place and resent; the stored
                    // description passes through unchanged.
                    List<string> savedClients = current.Item1;
                    string desc = current.Item2;

                    if(action.Equals("add"))
                    {
                        // Appends only clients not already stored, compared case-insensitively;
                        // e.g. stored [a, b] plus [B, c] gives "a,b,c".
                        savedClients.AddRange(clients.Where(c => !savedClients.Any(s => s.Equals(c, StringComparison.OrdinalIgnoreCase))));
                    }
                    else
                    {
                        // Removal keeps every member but prefixes each match with a minus sign;
                        // e.g. stored [a, b] with [B] gives "a,-b". Requested names that are not
                        // members have no effect.
                        savedClients = savedClients.Select(s => clients.Any(c => c.Equals(s, StringComparison.OrdinalIgnoreCase)) ? "-" + s : s).ToList();
                    }

                    // The group is resent with its full rewritten member list and its original
                    // description.
                    return await cmd.Run(name, string.Join(",", savedClients), desc);
                }
                catch (Exception ex)
                {
                    Utils.WriteError(ex, null);
                    return 1;
                }
            }

            // Set Handler and return
            cmd.SetHandler(Handle, nameOpt, clientsOpt);
            return cmd;
        }

        /// <summary>
        /// Sends get-clients and returns the members and description of the first group whose name
        /// matches case-insensitively. With no match it returns an empty list and an empty
        /// description. A non-zero status is reported and thrown.
        /// </summary>
        static async Task<(List<string>, string)> GetClientGroupDetails(string group)
        {
            List<string> savedClients = new List<string>();
            string desc = "";

            var message = await Connection.InvokeMessage("get-clients");
            if (message.Status == 0)
            {
                using (var reader = XmlReader.Create(new System.IO.StringReader(message.Params[0])))
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("group") && reader.MoveToAttribute("name") && reader.Value.Equals(group, StringComparison.OrdinalIgnoreCase))
                        {
                            if (reader.MoveToAttribute("desc")) { desc = reader.Value; }	// description may not exist!
                            // Members are the text of the next members element after the matching
                            // group tag, held as one comma-separated string.
                            reader.ReadToFollowing("members");
                            string[] toadd = reader.ReadElementContentAsString().Split(',');
                            foreach (string c in toadd)
                                savedClients.Add(c);
                            // Stops at the first match, so later groups with the same name are
                            // ignored.
                            break;
                        }
                    }
                }
                return (savedClients, desc);
            }
            else
            {
                Utils.WriteError(message);
                // Thrown so the calling handler stops before sending any update; its catch reports
                // the error and returns 1.
                throw new Exception("Unable to retrieve remote client group configuration.");
            }
        }
    }
}
