/*
 * Builds the "tunnel" command group: each factory defines options, attaches validators that check
 * cluster data, and installs a handler that flattens the parsed values into a positional string
 * list passed to cmd.Run. Enable, disable and update first load the tunnel's current record
 * through GetTunnelRecord. They then resend its destination, enabled state, origins and vhost,
 * replacing only what the user changed. Origins are written as node/listener with an optional
 * /filter suffix and joined with "|". The origin and client commands mark removal with a leading
 * "-". Several validators compare user input, upper-cased or case-insensitively, against the alias
 * completion list to require a vhost association whenever a node alias is used.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;

namespace DxCmd.Commands.Tunnel
{
    /// <summary>
    /// Root of the tunnel command tree; every child command is produced by one of the static
    /// factories below.
    /// </summary>
    internal class TunnelSubcommand : Subcommand
    {
        internal TunnelSubcommand() :
            base("tunnel", "Manage tunnels, tunnel clients, and address filters.")
        {
            // Registers the factories as delegates (method groups) rather than calling them here,
            // so each child command is built by whatever code invokes the Func.
            AddRange(new Func<Subcommand>[]
            {
                Add,
                AddOrigin,
                Disable,
                Enable,
                Get,
                Remove,
                RemoveOrigin,
                Update,
                AddClient,
                RemoveClient,
                AddressFilterSubcommand
            });
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        private static DxCommand Add()
        {
            (var cmd, var nameOpt) = Shared.CreateOptTuple("add", "Add a tunnel.",
                new[] { "add-tunnel" }, ParameterType.Tunnel, false);

            // Destination node, with completions from cluster data; the handler reads it through
            // the destination TunnelEndpointBinder, not directly.
            var destNodeOpt = new DxOption<string>(ParameterType.Destination);
            destNodeOpt.EnableDxCompletions(true, false, null);
            destNodeOpt.IsRequired = true;

            // The target host defaults to loopback when omitted, so only --target-port is
            // mandatory for the destination endpoint.
            var destAddrOpt = new DxOption<string>(ParameterType.Target,
                "The tunnel target's hostname or IP address. This can be the same or different device from the destination " +
                ParameterType.Node.ToHelpString() +
                ".", useDefaultsWhenServerDown: true)
                .SetDefaultValue("127.0.0.1");

            // FromRange limits the value to the valid TCP port range 1–65535; the completions
            // added below are only suggestions and do not restrict input.
            var destPortOpt = new DxOption<int>(ParameterType.Port,
                "The listening port of the target device or application.", alias: "--target-port",
                useDefaultsWhenServerDown: true)
                .FromRange(1, 65535);
            destPortOpt.AddCompletions(new[] { "22", "80", "443", "1433", "3389" });
            destPortOpt.IsRequired = true;

            var originNodeOpt = new DxOption<string>(ParameterType.Origin);
            // Appends to the description supplied by the ParameterType default instead of
            // replacing it.
            originNodeOpt.Description += $" This is the {ParameterType.Node.ToHelpString()} where the tunnel listener will be active.";
            originNodeOpt.EnableDxCompletions(true, false, null);
            originNodeOpt.IsRequired = true;

            var originAddrOpt = new DxOption<string>(ParameterType.IpAddress,
                $"The IP address the origin {ParameterType.Node.ToHelpString()} will bind to.", alias: "--origin-ip-address",
                useDefaultsWhenServerDown: true)
                .SetDefaultValue("127.0.0.1");
            originAddrOpt.AddCompletions(new string[] { "127.0.0.1", "0.0.0.0" });

            var originPortOpt = new DxOption<int>(ParameterType.Port, $"The port the origin {ParameterType.Node.ToHelpString()} will listen on.",
                alias: "--origin-port", useDefaultsWhenServerDown: true).FromRange(1, 65535);
            originPortOpt.IsRequired = true;

            var filterOpt = new DxOption<string>(ParameterType.AddressFilter,
                "The name of an address filter to associate with the tunnel origin.", useDefaultsWhenServerDown: true);
            filterOpt.EnableDxCompletions(true, false, null);

            var vhostOpt = new DxOption<string>(ParameterType.Vhost,
                $"The name of a {ParameterType.Vhost.ToHelpString().Capitalize()} to associate with the tunnel.", useDefaultsWhenServerDown: true);
            vhostOpt.EnableDxCompletions(true, false, null);

            // Presence flag; the handler receives it as the parameter named enable and negates it,
            // so supplying --disable sends "False" as the enabled state.
            var disableOpt = new DxOption<bool>(ParameterType.Disable, "Create the tunnel in a disabled state.", useDefaultsWhenServerDown: true);

            // Both node validators call CheckVhostOpt, which rejects a node alias unless --vhost
            // is also given on the command line.
            destNodeOpt.AddValidator(result =>
            {
                CheckVhostOpt(result, vhostOpt);
            });

            originNodeOpt.AddValidator(result =>
            {
                CheckVhostOpt(result, vhostOpt);
            });

            cmd.AddRange(
                nameOpt,
                destNodeOpt,
                destPortOpt,
                originNodeOpt,
                originPortOpt,
                destAddrOpt,
                originAddrOpt,
                filterOpt,
                vhostOpt,
                disableOpt);

            // Each binder merges a node, address and port option into one TunnelEndpoint, so the
            // handler takes two endpoints instead of six raw values.
            var tunnelDest = new TunnelEndpointBinder(destNodeOpt, destAddrOpt, destPortOpt);
            var tunnelOrigin = new TunnelEndpointBinder(originNodeOpt, originAddrOpt, originPortOpt);

            // Handler parameters are bound positionally to the symbols listed after the lambda:
            // name, dest binder, origin binder, filter, vhost, then the disable flag.
            cmd.SetHandler((string name, TunnelEndpoint dest, TunnelEndpoint origin, string filter, string vhost, bool enable) =>
            {
                // Positional order is name, enabled, destination member, destination endpoint,
                // origin, vhost. For example, filter "f1" turns the origin string into origin +
                // "/f1". The vhost entry may be null when the option is absent.
                var args = new string[]
                {
                    name,
                    (!enable).ToString(),
                    dest.Member,
                    dest.Endpoint,
                    origin + (string.IsNullOrEmpty(filter) ? "" : $"/{filter}"),
                    vhost
                };

                return cmd.Run(args);
            }, nameOpt, tunnelDest, tunnelOrigin, filterOpt, vhostOpt, disableOpt);

            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        private static DxCommand AddOrigin()
        {
            return CreateOriginCommand("add");
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        private static DxCommand Disable()
        {
            return EnableDisableTunnel(false);
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        private static DxCommand Enable()
        {
            return EnableDisableTunnel(true);
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        private static DxCommand Get()
        {
            // Read-only listing; it passes every output format to the command and takes no options
            // of its own.
            return new("get", "Get a list of tunnels.", new string[] { "get-tunnels" },
                useDefaultsWhenServerDown: true, formats: Utils.GetAllFormats());
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        private static DxCommand Remove()
        {
            return Shared.CreateArgCommand("remove", $"Remove a tunnel from the {Context.Keyword.Cluster}.", new string[] { "remove-tunnel" },
                ParameterType.Tunnel, true, null);
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        private static DxCommand RemoveOrigin()
        {
            return CreateOriginCommand("remove");
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        private static DxCommand Update()
        {
            var cmd = new DxCommand("update", $"Update a tunnel destination and/or " +
                $"{ParameterType.Vhost.ToHelpString().Capitalize()} association.",
                new string[] { "update-tunnel", "update-tunnel-dest" });

            var nameOpt = new DxOption<string>(ParameterType.Tunnel, null, null, true);
            nameOpt.EnableDxCompletions(true, false, null);
            nameOpt.IsRequired = true;

            var destOpt = new DxOption<string>(ParameterType.Destination, $"The new " +
                $"tunnel destination {ParameterType.Node.ToHelpString()} name or tunnel alias.", useDefaultsWhenServerDown: true);
            destOpt.EnableDxCompletions(true, false, null);

            var targetNameOpt = new DxOption<string>(ParameterType.Target, "The tunnel's new target hostname or IP address. This can be the same or different device from the destination " +
                ParameterType.Node.ToHelpString() +
                ".", useDefaultsWhenServerDown: true);

            var targetPortOpt = new DxOption<int>(ParameterType.Port, $"The new listening port of the target device or application.", useDefaultsWhenServerDown: true)
                .FromRange(1, 65535);
            targetPortOpt.AddCompletions(new string[] { "22", "80", "443", "1433", "3389" });

            var vhostOpt = new DxOption<string>(ParameterType.Vhost, $"The name of " +
                $"the {ParameterType.Vhost.ToHelpString().Capitalize()} to associate with the tunnel. " +
                $"To clear the {ParameterType.Vhost.ToHelpString().Capitalize()}, provide " +
                $"this option without a value.", useDefaultsWhenServerDown: true);
            vhostOpt.EnableDxCompletions(true, false, null);
            // ZeroOrOne arity lets "--vhost" appear with no value, which the handler then sends as
            // an empty string to clear the association.
            vhostOpt.Arity = ArgumentArity.ZeroOrOne;
            // Clearing the vhost is refused when the tunnel's current destination is an alias and
            // the new destination is omitted or is also an alias. For example, current dest
            // "ALIAS1" plus an empty --vhost and no --destination produces the error. Adding
            // --destination with a plain node name passes.
            vhostOpt.AddValidator(result =>
            {
                if (string.IsNullOrEmpty(result.GetValueOrDefault<string>()))
                {
                    var tunnelName = result.GetValue(nameOpt);
                    if (string.IsNullOrEmpty(tunnelName)) return;
                    // Reads the vhost data by blocking on the task's Result, because validators
                    // here are synchronous.
                    if (ClusterData.Vhosts.Result.TryGetTunnel(tunnelName, out var tunnel))
                    {
                        var destCmp = new Dictionary<string, object> { { "alias", true } };
                        var completions = CompletionParser.GetCompletionList(ParameterType.Destination, destCmp);

                        var destName = result.GetValue(destOpt);
                        // Labels are compared with the upper-cased name, so this match depends on
                        // the alias labels being upper-case.
                        if (completions.Select(s => s.Label).Contains(tunnel.dest_node.ToUpper()))
                        {
                            if (string.IsNullOrEmpty(destName) || completions.Select(s => s.Label).Contains(destName.ToUpper()))
                            {
                                result.ErrorMessage = $"The tunnel's destination cannot remain as an alias ({tunnel.dest_node}) " +
                                    $"when removing a {ParameterType.Vhost.ToHelpString().Capitalize()} association. " +
                                    $"You must update the tunnel destination to a {Context.Keyword.Node} " +
                                    $"or keep the {Context.Keyword.Vhost} association.";
                            }
                        }
                    }
                }
            });

            // A new alias destination is accepted only if the tunnel already has a vhost or a
            // non-empty --vhost accompanies it.
            destOpt.AddValidator(result =>
            {
                var destName = result.GetValue(destOpt);
                var tunnelName = result.GetValue(nameOpt);
                if (string.IsNullOrEmpty(destName) || string.IsNullOrEmpty(tunnelName)) return;

                if (ClusterData.Vhosts.Result.TryGetTunnel(tunnelName, out var tunnel))
                {
                    var destCmp = new Dictionary<string, object> { { "alias", true } };
                    var completions = CompletionParser.GetCompletionList(ParameterType.Destination, destCmp);

                    if (completions.Select(s => s.Label).Contains(destName.ToUpper()) &&
                        tunnel.vhost == null && string.IsNullOrEmpty(result.GetValue(vhostOpt)))
                    {
                        result.ErrorMessage = $"You must associate this tunnel with a " +
                            $"{ParameterType.Vhost.ToHelpString().Capitalize()} " +
                            $"when using {ParameterType.Node.ToHelpString()} aliases.";
                    }
                }
            });

            cmd.AddRange(
                nameOpt,
                destOpt,
                targetNameOpt,
                targetPortOpt,
                vhostOpt);

            // Requires at least one option besides the tunnel name. FindResultFor returns null for
            // options absent from the command line, and none of these options has a default that
            // would make it appear.
            cmd.AddValidator(result =>
            {
                foreach (var op in cmd.Options)
                {
                    if (!op.Equals(nameOpt) && result.FindResultFor(op) != null)
                    {
                        return;
                    }
                }

                result.ErrorMessage = $"Must specify at least one option for this command.";
            });

            // Rebuilds the full tunnel definition from the stored record, then overwrites only the
            // fields the user supplied.
            Func<InvocationContext, Task<int>> func = async ctx =>
            {
                var parseResult = ctx.ParseResult;

                var name = parseResult.GetValue(nameOpt);
                var dest = parseResult.GetValue(destOpt);
                var address = parseResult.GetValue(targetNameOpt);
                var port = parseResult.GetValue(targetPortOpt);
                var vhostResult = parseResult.FindResultFor(vhostOpt);

                var tunnel = await GetTunnelRecord(name);

                var listens = tunnel.dest_addr.Split(':');

                // The stored enabled state is carried over unchanged, because update never toggles
                // it.
                var command = new List<string>() { name, tunnel.Enabled.ToString() };
                command.Add(dest ?? tunnel.dest_node);
                // An int option not given reads as 0, so zero selects the stored port and any
                // other value replaces it.
                command.Add($"{address ?? listens[0]}:{(port == 0 ? listens[1] : port.ToString())}");

                // Existing origins and their filters are resent verbatim; update cannot change
                // them, and omitting them would send an empty origin list.
                var origins = new List<string>();
                foreach (var o in tunnel.origins)
                {
                    origins.Add($"{o.node}/{o.listener}" + (string.IsNullOrEmpty(o.filter) ? "" : $"/{o.filter}"));
                }
                command.Add(string.Join("|", origins));

                // A vhost typed by the user, even with no value, replaces the stored one;
                // otherwise the current vhost name is kept. With no stored vhost, no sixth element
                // is added.
                if (vhostResult != null && !vhostResult.IsImplicit)
                {
                    command.Add(vhostResult?.GetValueOrDefault<string>() ?? "");
                }
                else if (tunnel.vhost != null)
                {
                    command.Add(tunnel.vhost.Name);
                }

                return await cmd.Run(command);
            };

            cmd.SetHandler(func);

            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        private static DxCommand AddClient()
        {
            return ModifyTunnelClientsCommand("add");
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        private static DxCommand RemoveClient()
        {
            return ModifyTunnelClientsCommand("remove");
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        private static Subcommand AddressFilterSubcommand()
        {
            return new AddressFilterSubcommand();
        }

        private static DxCommand CreateOriginCommand(string action)
        {
            // Chooses the preposition for the help text; any action other than "add" is treated as
            // removal.
            var prep = action == "add" ? "to" : "from";

            (var cmd, var nameOpt) = Shared.CreateOptTuple(action + "-origin",
                $"{action.Capitalize()} an origin {prep} to a tunnel.",
                new string[] { "update-tunnel-origin" }, ParameterType.Tunnel, false);

            nameOpt.EnableDxCompletions(true, false, null);
            nameOpt.IsRequired = true;

            // Unlike Add, the description is appended with no leading space.
            var originOpt = new DxOption<string>(ParameterType.Origin);
            originOpt.Description += "This is the " + ParameterType.Node.ToHelpString() +
                " where the tunnel listener is active.";
            originOpt.EnableDxCompletions(true, false, null);
            originOpt.IsRequired = true;

            var portOpt = new DxOption<int>(ParameterType.Port, "The port the origin " +
                ParameterType.Node.ToHelpString() + " listens on.", useDefaultsWhenServerDown: true);
            portOpt.FromRange(1, 65535);
            portOpt.IsRequired = true;

            var addrOpt = new DxOption<string>(ParameterType.IpAddress, "The IP address the origin " +
                ParameterType.Node.ToHelpString() + " binds to.", useDefaultsWhenServerDown: true);
            addrOpt.SetDefaultValue("0.0.0.0");
            addrOpt.AddCompletions(new string[] { "127.0.0.1", "0.0.0.0" });

            var filterOpt = new DxOption<string>(ParameterType.AddressFilter, useDefaultsWhenServerDown: true);
            filterOpt.EnableDxCompletions(true, false, null);
            filterOpt.Description = "The name of an address filter associated with the tunnel origin.";

            // The alias check applies only when adding; removing an alias origin is never blocked.
            if (action.Equals("add"))
            {
                originOpt.AddValidator(result =>
                {
                    var originName = result.GetValue(originOpt);
                    var tunnelName = result.GetValue(nameOpt);
                    if (string.IsNullOrEmpty(originName) || string.IsNullOrEmpty(tunnelName)) return;

                    // Blocks on ClusterData.Vhosts.Result; an unknown tunnel name skips the check
                    // rather than failing here.
                    if (ClusterData.Vhosts.Result.TryGetTunnel(tunnelName, out var tunnel))
                    {
                        var destCmp = new Dictionary<string, object> { { "alias", true } };
                        // Uses the Origin completion list with the alias flag, so the match is
                        // against origin aliases rather than destination aliases.
                        var completions = CompletionParser.GetCompletionList(ParameterType.Origin, destCmp);

                        if (completions.Select(s => s.Label).Contains(originName.ToUpper()) && tunnel.vhost == null)
                        {
                            result.ErrorMessage = $"Tunnel must have an associated " +
                                $"{ParameterType.Vhost.ToHelpString().Capitalize()} when using " +
                                $"{ParameterType.Node.ToHelpString()} aliases. " +
                                $"Add a {ParameterType.Vhost} to the tunnel using the 'tunnel update' command.";
                        }
                    }
                });
            }

            cmd.AddRange(
                nameOpt,
                originOpt,
                portOpt,
                addrOpt,
                filterOpt);

            // Combines node, address and port into one endpoint, as Add does for its origin.
            var tunnelOrigin = new TunnelEndpointBinder(originOpt, addrOpt, portOpt);

            cmd.SetHandler((string name, TunnelEndpoint ep, string af) =>
            {
                // Sends two arguments: the tunnel name and the origin string. For example, removal
                // with filter "f" sends "-" + endpoint + "/f".
                return cmd.Run(new string[] { name, (action == "add" ? "" : "-") + ep + (string.IsNullOrEmpty(af) ? "" : $"/{af}") });
            }, nameOpt, tunnelOrigin, filterOpt);

            return cmd;
        }

        /// <summary>
        /// Shared by the destination and origin validators of Add; the option's Kind selects which
        /// alias list is consulted.
        /// </summary>
        private static void CheckVhostOpt(OptionResult result, DxOption<string> vhostOpt)
        {
            // Looked up before the token check so the vhost's presence can be tested in the loop;
            // a null result means --vhost was not supplied.
            var optRes = result.FindResultFor(vhostOpt);
            // Nothing is checked when Shared.CheckFirstToken returns false for the option's
            // tokens.
            if (!Shared.CheckFirstToken(result.Tokens)) return;

            var option = (DxOption<string>)result.Option;
            var destCmp = new Dictionary<string, object> { { "alias", true } };
            var completions = CompletionParser.GetCompletionList(option.Kind, destCmp);

            var destName = result.Tokens[0].Value;
            foreach (var s in completions.Select(s => s.Label))
            {
                // Case-insensitive match against each alias label; the first match with no vhost
                // sets the error and stops.
                if (destName.Equals(s, StringComparison.OrdinalIgnoreCase) && optRes == null)
                {
                    result.ErrorMessage = $"Option '--{vhostOpt.Name}' is required when using '{s}' as an origin.";
                    return;
                }
            }
        }

        /// <summary>
        /// Enable and disable differ only in their name, description and the flag written into the
        /// resent record.
        /// </summary>
        private static DxCommand EnableDisableTunnel(bool willEnable)
        {
            DxCommand cmd;
            if (willEnable)
            {
                cmd = new("enable", "Enable a tunnel.", new string[] { "update-tunnel" });
            }
            else
            {
                cmd = new("disable", "Disable a tunnel.", new string[] { "update-tunnel" });
            }

            var arg = new DxArgument<string>(ParameterType.Tunnel);
            arg.EnableDxCompletions(true, false, null);

            cmd.Add(arg);

            Func<string, Task<int>> func = async name =>
            {
                List<string> command = new();

                // Throws InvalidOperationException before any command is sent if the tunnel does
                // not exist.
                var tunnel = await GetTunnelRecord(name);
                command.Add(name);
                command.Add(willEnable.ToString());
                command.Add(tunnel.dest_node);
                // The stored host:port string is passed through unchanged, unlike Update, which
                // rebuilds it.
                command.Add(tunnel.dest_addr);

                List<string> origins = new();
                foreach (var origin in tunnel.origins)
                {
                    if (string.IsNullOrEmpty(origin.filter))
                    {
                        origins.Add($"{origin.node}/{origin.listener}");
                    }
                    else
                    {
                        origins.Add($"{origin.node}/{origin.listener}/{origin.filter}");
                    }
                }
                // Origins use the same node/listener[/filter] format and "|" separator as Update.
                command.Add(string.Join("|", origins));

                // Appended only when present, so the command has five or six elements.
                if (tunnel.vhost != null)
                {
                    command.Add(tunnel.vhost.Name);
                }

                return await cmd.Run(command);
            };

            cmd.SetHandler(func, arg);

            return cmd;
        }

        /// <summary>
        /// Awaits the vhost data and looks the tunnel up by name; it is the only lookup here that
        /// throws on a missing tunnel instead of returning.
        /// </summary>
        private static async Task<ObtaLio.DxVhostInfo.TunnelRecord> GetTunnelRecord(string name)
        {
            if ((await ClusterData.Vhosts).TryGetTunnel(name, out var tunnel))
            {
                return tunnel;
            }
            throw new InvalidOperationException("Tunnel record does not exist.");
        }

        /// <summary>
        /// Builds add-client or remove-client; the action string drives the name, help text and the
        /// removal prefix in the handler.
        /// </summary>
        private static DxCommand ModifyTunnelClientsCommand(string action)
        {
            var name = $"{action}-client";
            var short_desc = action.Capitalize();
            var prep = action == "remove" ? "from" : "to";

            var cmd = new DxCommand(name, $"{short_desc} one or more remote clients or "
                + $"remote client groups {prep} a tunnel.",
                new[] { "update-tunnel-clients", $"{action}-tunnel-clients" });

            var tunnelNameOpt = new DxOption<string>(ParameterType.Tunnel, null, null, true);
            tunnelNameOpt.EnableDxCompletions(true, false, null);
            tunnelNameOpt.IsRequired = true;

            // Values are parsed by Shared.RemoveCommas, and the same parser is used for groups.
            var rcOpt = new DxOption<List<string>>(ParameterType.RemoteClient,
                ar => { return Shared.RemoveCommas(ar); }, useDefaultsWhenServerDown: true);
            rcOpt.EnableDxCompletions(true, false, null);

            var groupOpt = new DxOption<List<string>>(ParameterType.RemoteClientGroup,
                ar => { return Shared.RemoveCommas(ar); }, useDefaultsWhenServerDown: true);
            groupOpt.EnableDxCompletions(true, false, null);

            var portOpt = new DxOption<int>(ParameterType.Port, "The port that the client " +
                "or other machines use to connect to the tunnel.", useDefaultsWhenServerDown: true).FromRange(1, 65535);
            portOpt.IsRequired = true;

            var ipOpt = new DxOption<string>(ParameterType.IpAddress,
                "The IP addresses that are permitted to access the tunnel.", useDefaultsWhenServerDown: true);
            // Each client listener defaults to loopback; the extra help text below is added only
            // for the add action.
            ipOpt.SetDefaultValue("127.0.0.1");

            if (action.Equals("add"))
            {
                ipOpt.Description += " Using loopback '127.0.0.1' will allow only connections made " +
                    "from the same machine the remote client software is running on, " +
                    "while '0.0.0.0' will allow connections from anyone with network access " +
                    "to the remote client machine.";
            }

            cmd.AddRange(
                tunnelNameOpt,
                portOpt,
                rcOpt,
                groupOpt,
                ipOpt);

            // At least one of --remote-client or --remote-client-group must appear; the command
            // accepts either alone.
            cmd.AddValidator(result =>
            {
                if (result.FindResultFor(rcOpt) == null && result.FindResultFor(groupOpt) == null)
                {
                    result.ErrorMessage = "Must specify at least one remote client and/or remote client group.";
                }
            });

            cmd.SetHandler((string tunnelName, List<string> names, List<string> groups, int port, string ip) =>
            {
                names = names.Select(s => (action == "remove" ? "-" : "") + s + $":{ip}:{port}").ToList();
                groups = groups.Select(s => (action == "remove" ? "-" : "") + s + $":{ip}:{port}").ToList();

                // Sends three arguments: tunnel name, then comma-joined clients and comma-joined
                // groups, either of which may be an empty string.
                return cmd.Run(new string[] { tunnelName, string.Join(",", names.ToArray()), string.Join(",", groups.ToArray()) });
            }, tunnelNameOpt, rcOpt, groupOpt, portOpt, ipOpt);

            return cmd;
        }

    }
}
