/*
 * Builds the remoteclient command set, alias rc, and nests the group commands under it. Most
 * commands map their options to positional arguments of a backend message through cmd.Run.
 * export-config sends no message: it prints key=value lines read from ClusterData. update reads
 * the get-clients XML and merges the stored password hash, description, session limit and group
 * memberships with whatever options were given. It then sends the full argument list, so
 * properties the user did not name go back with their stored values.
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
    class RemoteClientSubcommand : Subcommand
    {
        internal RemoteClientSubcommand() 
            : base("remoteclient", "Manage remote clients and remote client groups.", new[] { "rc" })
        {
            AddRange(
                Add,
                ExportConfig,
                Get,
                GetTunnels,
                GetConnections,
                Remove,
                Update,
                GroupSubcommand
            );
        }

        /// <summary>
        /// Creates command to add a remote client to the cluster
        /// </summary>
        /// <returns></returns>
        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Add()
        {
            // Command
            var cmd = new DxCommand(
                "add",
                $"Add a remote client to the {Context.Keyword.Cluster}.",
                new[] { "add-client" }
            );

            // Arguments
            var nameOpt = new DxOption<string>(ParameterType.RemoteClient, null, null, true);
            // The option's parser passes the password through Utils.EncryptPassword, so the
            // handler forwards that result and not the typed text.
            var clientPassOpt = new DxOption<string>(ParameterType.Password, (ar) => Utils.EncryptPassword(ar), false, null, "remote client");

            // Options
            var descOpt = new DxOption<string>(ParameterType.Description, null, "remote client");

            // Defaults to -1 when omitted; per its help text, -1 means unlimited and 0 disables
            // the client.
            var maxOpt = new DxOption<int>(
                name: ParameterType.MaxSessions,
                desc: "The maximum number of active sessions allowed for this remote client. [-1 = unlimited, 0 = disabled]"
            ).SetDefaultValue(-1);

            // Several groups may be given; the handler joins them with commas into one argument.
            var groupOpt = new DxOption<List<string>>(ParameterType.RemoteClientGroup, (ar) => Shared.RemoveCommas(ar), false,
                "The name(s) of the remote client groups the client will participate in.").EnableDxCompletions();

            // Required
            nameOpt.IsRequired = true;
            clientPassOpt.IsRequired = true;

            // These reach the backend in the order name, password, description, max sessions as
            // text and comma-joined groups.
            cmd.AddRange(
                nameOpt,
                clientPassOpt,
                descOpt,
                maxOpt,
                groupOpt
            );

            // Set command handle
            cmd.SetHandler(
                (n, p, desc, m, g) => cmd.Run(n, p, desc, m.ToString(), string.Join(",",g)),
                nameOpt,
                clientPassOpt,
                descOpt,
                maxOpt,
                groupOpt
            );

            return cmd;
        }

        /// <summary>
        /// Creates the command to export the remote client connection configuration
        /// </summary>
        /// <returns></returns>
        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand ExportConfig()
        {
            // Prints what remote clients need to connect as key=value lines built from
            // ClusterData, not from a backend message.
            var cmd = new DxCommand(
                name: "export-config",
                desc: $"Export the configuration used by remote clients to connect to the {Context.Keyword.Cluster}.",
                aliases: new string[] { "export-config" }
            );

            // Define command execution async implementation as lambda
            async Task<int> Execute()
            {
                // The cluster record supplies the configured settings, the member key hashes and
                // the client secret printed below.
                var clusterInfo = await ClusterData.Cluster;
                var hosts = await ClusterData.Vhosts;
                var globalInfo = await ClusterData.GlobalSettings;

                var globalSettings = clusterInfo.globalsettings;
                try
                {
                    // TryGetValue leaves match null when the setting is absent, which triggers the
                    // fallback to the declared default.
                    globalSettings.TryGetValue("nat.agent", out string match);
                    if (match == null)
                    {
                        // First throws when no nat.agent definition exists; the catch turns that
                        // into exit code 1.
                        match = globalInfo.First(i => i.ID == "nat.agent").DefaultValue;
                    }
                    Console.WriteLine("match=" + (match));
                    // The descr line is printed only when the setting exists and holds a non-null
                    // value.
                    if (globalSettings.ContainsKey("cluster.description"))
                    {
                        globalSettings.TryGetValue("cluster.description", out string desc);
                        if (desc != null)
                        {
                            Console.WriteLine("descr=" + desc);
                        }
                    }

                    // Each accepted key hash of each member is printed Base64-encoded on its own
                    // line, so several pubkey_hash lines can appear.
                    foreach (var mr in clusterInfo.members)
                    {
                        foreach (var keyHash in mr.pubkey_hash_accepted)
                        {
                            string pubKey = Convert.ToBase64String(keyHash);
                            Console.WriteLine($"pubkey_hash={pubKey}");
                        }
                    }
                    // The client secret bytes are printed Base64-encoded as the last line.
                    Console.WriteLine($"secret={Convert.ToBase64String(clusterInfo.clientsecret)}");


                    // done - return success
                    return 0;
                }
                catch (Exception ex)
                {
                    // Errors map to exit code 1; lines already printed stay on the console.
                    Utils.WriteError(ex, null);
                    return 1;
                }
            }

            // Set command handle
            cmd.SetHandler(Execute);
            return cmd;
        }

        /// <summary>
        /// Creates the command to get the details for all remote clients attached to a cluster
        /// </summary>
        /// <returns></returns>
        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Get()
        {
            // Takes no arguments; the output format can be any of the formats Utils lists.
            return new DxCommand(
                "get",
                "Get the details for all remote clients.",
                "get-clients",
                formats: Utils.GetAllFormats(),
                isDefault: true
            );
        }

        /// <summary>
        /// Creates the command to get the tunnel details for a remote client
        /// </summary>
        /// <returns></returns>
        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand GetTunnels()
        {
            // The shared helper builds the command and its required client argument and supplies
            // two backend message names; the handler below passes the format itself.
            var (cmd, arg) = Shared.CreateArgTuple(
                name: "get-tunnels",
                description: $"Get the tunnel details for a remote client.",
                dxComCommand: new string[] { "get-client-detail-xml", "get-client-detail" },
                obj1: ParameterType.RemoteClient,
                isRequired: true
            );

            var fmtOpt = new DxOption<MessageFormat>(Utils.GetAllFormats());

            cmd.Add(arg);
            cmd.Add(fmtOpt);

            // The format goes first, then 1 for text output or 0 for any other format, then the
            // client name.
            cmd.SetHandler(
                (client, format) => cmd.Run(format, format == MessageFormat.Text ? 1 : 0, client),
                arg,
                fmtOpt
            );

            return cmd;
        }

        /// <summary>
        /// Creates the command to get the connection details for all connected clients
        /// </summary>
        /// <returns></returns>
        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand GetConnections()
        {
            // Takes no arguments; connection details can be shown in any listed format.
            return new DxCommand(
                name: "get-connections",
                desc: $"Get the connection details for all connected clients.",
                aliases: ["get-client-connections"],
                formats: Utils.GetAllFormats(),
                isDefault: true
            );
        }

        /// <summary>
        /// Creates command to remove a remote client from the cluster
        /// </summary>
        /// <returns></returns>
        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Remove()
        {
            return Shared.CreateArgCommand(
                name: "remove",
                description: $"Remove a remote client from the {Context.Keyword.Cluster}.",
                dxComCommand: new string[] { "remove-client" },
                obj1: ParameterType.RemoteClient
            );
        }

        /// <summary>
        /// Updates any number of removeclient properites
        /// </summary>
        /// <returns></returns>
        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Update()
        {
            // Command
            var (cmd, nameOpt) = Shared.CreateOptTuple(
                name: "update",
                description: "Update one or more details of a remote client.",
                dxComCommand: new string[] { "update-client" },
                obj1: ParameterType.RemoteClient
            );

            // Options
            var passOpt = new DxOption<string>(ParameterType.Password, (ar) => Utils.EncryptPassword(ar), false, null,
                "remote client.");
            // Defaults to -1, but the handler tells an implicit default from an explicit value, so
            // omitting the option keeps the stored limit.
            var maxOpt = new DxOption<int>(
                name: ParameterType.MaxSessions,
                desc: "The maximum number of active sessions allowed for this remote client. [-1 = unlimited, 0 = disabled]"
            ).SetDefaultValue(-1);
            var descOpt = new DxOption<string>(ParameterType.Description, null, ParameterType.RemoteClient.ToHelpString());
            // Zero arity lets the description option appear with no value; the handler then sends
            // a single space.
            descOpt.AllowZeroArity();

            // Add to Command
            cmd.AddRange(
                nameOpt,
                passOpt,
                maxOpt,
                descOpt
            );

            // Rejects the command when it has fewer than two parsed children, i.e. the client name
            // with nothing to change.
            cmd.AddValidator(result =>
            {
                if (result.Children.Count < 2)
                {
                    result.ErrorMessage = "Must specify at least one option to update for the remote client.";
                }
            });

            
            // Takes the InvocationContext because it must tell absent, implicit and explicit
            // option values apart, which a typed value alone does not show.
            async Task<int> Handle(InvocationContext ctx)
            {
                var result = ctx.ParseResult;

                // get values
                var name = result.GetValue(nameOpt);
                var passwd = result.GetValue(passOpt);
                // Results, not values, are read for description and max sessions; a null result
                // means the option was not given.
                var desc = result.FindResultFor(descOpt);
                var max = result.FindResultFor(maxOpt);

                // Arguments build up in the order name, password hash, description, max sessions,
                // groups.
                var argv = new List<string>() { name ?? throw new NullReferenceException(nameof(name)) };
                var savedGroups = new List<string>();

                try
                {
                    // The whole client configuration is read so that each property not being
                    // changed can be resent with its stored value.
                    DxComMessage message = await Connection.InvokeMessage("get-clients");
                    if (message.Status == 0)
                    {
                        using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(message.Params[0])))
                        {
                            while (reader.Read())
                            {
                                // Only the client whose user attribute matches case-insensitively
                                // supplies the password, description and session limit.
                                if (reader.HasAttributes && reader.Name.Equals("client"))
                                {
                                    if (reader.MoveToAttribute("user") && reader.Value.Equals(name, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // The stored password must parse as a PasswordHash;
                                        // otherwise the update stops with a format error and exit
                                        // code 1.
                                        if(reader.MoveToAttribute("pass") && ObtaLio.PasswordHash.TryParse(reader.Value, out ObtaLio.PasswordHash ph))
                                        {
                                            // A new password is decrypted from the option's
                                            // encrypted form and hashed afresh; otherwise the
                                            // stored hash is resent as it is.
                                            argv.Add(!string.IsNullOrEmpty(passwd) ? new ObtaLio.PasswordHash(Common.Decrypt(passwd), null).ToString() : ph.ToString());
                                        }
                                        else
                                        {
                                            throw new FormatException("Unable to parse client password from configuration.");
                                        }
                                        // The stored description is kept only when the option was
                                        // absent. If the option is given with no value, or nothing
                                        // is stored, a single space is sent.
                                        if (reader.MoveToAttribute("desc") && desc == null)    // description may not exist!
                                        {
                                            argv.Add(reader.Value);
                                        }
                                        else
                                        {
                                            argv.Add(desc?.GetValueOrDefault<string>() ?? " ");
                                        }
                                        // The stored limit is kept when the option is absent or
                                        // holds only its implicit default; an explicit value, e.g.
                                        // 5, replaces it.
                                        if(reader.MoveToAttribute("max-sessions") && (max == null || (max != null && max.IsImplicit)))
                                        {
                                            argv.Add(reader.Value);
                                        }
                                        else
                                        {
                                            // With no stored attribute, this gives the explicit
                                            // value or the -1 default.
                                            argv.Add(max?.GetValueOrDefault<int>().ToString() ?? result.GetValue<int>(maxOpt).ToString());
                                        }
                                    }
                                }
                                // Group elements are scanned in the same pass to find each group
                                // that lists this client as a member.
                                if (reader.HasAttributes && reader.Name.Equals("group"))
                                {
                                    string group = reader.GetAttribute("name");
                                    if (group != null)
                                    {
                                        reader.ReadToFollowing("members");
                                        // Members are split on commas and compared
                                        // case-insensitively; e.g. members "a,B" record the group
                                        // for client b.
                                        var groups = reader.ReadElementContentAsString().Split(',');
                                        foreach (string grp in groups)
                                            if (grp.Equals(name, StringComparison.OrdinalIgnoreCase))
                                            {
                                                savedGroups.Add(group);
                                                // One match records the group once and skips its
                                                // remaining members.
                                                break;
                                            }
                                    }
                                }
                            }
                        }

                    }
                    else
                    {
                        Utils.WriteError(message);
                        // A failed lookup returns the message's own status as the exit code, while
                        // exceptions give 1.
                        return message.Status;
                    }

                }
                catch (Exception ex)
                {
                    Utils.WriteError(ex, null);
                    return 1;
                }

                // The memberships found above are resent comma-joined as the final argument, so
                // the current groups go back with the update.
                argv.Add(string.Join(",",savedGroups));
                return await cmd.Run(argv);
            }

            // Set Handler and return
            cmd.SetHandler(Handle);
            return cmd;
        }

        /// <summary>
        /// Nests the group command set under remoteclient.
        /// </summary>
        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        private static Subcommand GroupSubcommand()
        {
            return new GroupSubcommand();
        }
    }
}
