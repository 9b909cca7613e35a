/*
 * Builds the "cli" command group: each static factory returns a configured DxCommand or nested
 * Subcommand, and the constructor registers them as method groups. Login resolves a saved
 * configuration by target and port, or builds a new one from supplied credentials, then hands it
 * to EstablishConnection. That method makes the configuration active, checks the link with
 * get-producttype and get-session, and can collect cluster node pubkeys before writing the
 * configuration file. Logout either runs its backend command on the active session or rebuilds a
 * session from a saved cookie for another target. Find walks the whole command tree through
 * FindNames to map DxCLI command names onto this CLI's paths.
 */
using ObtaLio;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Invocation;
using System.Xml;

namespace DxCmd.Commands.Cli
{

    public class CliSubcommand : Subcommand
    {
        public CliSubcommand() : base("cli", $"Connect to remote {Context.Keyword.Cluster}s, find commands, and manage the CLI configuration.")
        {
            AddRange(
                Login,
                Logout,
                Encrypt,
                Find,
                Invoke,
                TestNat,
                TestConnection,
                ConfigSubcommand,
                DocumentationSubcommand
            );
        }

        [Products(Product.All)]
        static DxCommand Login()
        {
            string cmdName = "login";
            // The trailing names are the DxCLI commands this command stands in for, which is what
            // Find searches when a user asks for, say, "set-server".
            DxCommand cmd = new($"{cmdName}", $"Connect this CLI to a remote {ParameterType.Node.ToHelpString()} for {Context.Keyword.Cluster} administration.", ["set-server-ex", "set-server", "login"]);

            DxOption<string> targetOpt = new(ParameterType.Target, $"The hostname, IP address, or FQDN of the " + ParameterType.Node.ToHelpString() + " you're connecting to.");
            targetOpt.AddCompletions(CompletionParser.GetConfigCompletions());
            targetOpt.IsRequired = true;

            // Defaults to "admin"; outside DxEnterprise the option is only hidden from help, so it
            // still parses and still supplies that default.
            DxOption<string> userOpt = new(ParameterType.Username, null, "client");
            userOpt.SetDefaultValue("admin");
            if (Context.Keyword.Product != Product.DxEnterprise)
                userOpt.IsHidden = true;

            // The parse delegate runs the typed passkey through Utils.EncryptPassword(…, false),
            // so the handler receives the transformed value rather than the raw text.
            DxOption<string> passkeyOpt = new(ParameterType.Password, ar => Utils.EncryptPassword(ar, false), false, description: $"The {Context.Keyword.Cluster} passkey.");

            DxOption<bool> bypassOpt = new(ParameterType.Bypass, "Bypass the confirmation prompt for TLS connections.");

            DxOption<int> portOpt = new(ParameterType.Port, $"The port the CLI will use to connect to the {ParameterType.Node.ToHelpString()}.");
            // Default 7979; FromRange limits explicit values to 1–65535.
            portOpt.SetDefaultValue(7979);
            portOpt.FromRange(1, 65535);

            // Reuses the Verbosity parameter type but is exposed as --save-all-pubkeys; its value
            // decides whether EstablishConnection gathers node pubkeys.
            DxOption<bool> saveAllOpt = new(ParameterType.Verbosity,
                                            $"Save all {Context.Keyword.Cluster} {ParameterType.Node.ToHelpString()} TLS pubkeys. This option is primarily intended for situations" +
                                            $" where a single FQDN or IP address might be associated with multiple {Context.Keyword.Cluster} {ParameterType.Node.ToHelpString()}s, such as those behind a load balancer.",
                aliases: "--save-all-pubkeys");

            cmd.Add(targetOpt);
            cmd.AddRange(
                passkeyOpt,
                userOpt,
                portOpt,
                bypassOpt,
                saveAllOpt
            );

            cmd.SetHandler(
                (InvocationContext ctx) =>
                {
                    var r = ctx.ParseResult;
                    string? target = r.GetValue(targetOpt);
                    int port = r.GetValue(portOpt);
                    bool saveAll = r.GetValue(saveAllOpt);
                    bool bypass = r.GetValue(bypassOpt);
                    // FindResultFor tells whether an option appeared at all: null means absent
                    // with no default, and an option filled only by its default gives a result
                    // with IsImplicit set.
                    var passRes = r.FindResultFor(passkeyOpt);
                    var userRes = r.FindResultFor(userOpt);
                    var portRes = r.FindResultFor(portOpt);
                    var bypassRes = r.FindResultFor(bypassOpt);

                    // Looks for a saved configuration matching both target and port.
                    var srv = DxCmdConfigFile.FindConfigByTarget(target, port);
                    if (srv == null)
                    {
                        // An unknown target with no passkey has nothing to authenticate with, so
                        // the command exits with 1 before touching any configuration.
                        if (passRes == null)
                        {
                            Utils.WriteError($"Failed to connect to {target}. Provide credentials for this {ParameterType.Node.ToHelpString()} and try again.");
                            return Task.FromResult(1);
                        }
                        else
                        {
                            DxCmdConfig newConfig = new(false);
                            newConfig.Target = target;
                            // Copied whenever the parser produced a result for the port option,
                            // not only when the user typed one.
                            if (portRes != null)
                                newConfig.DxlPort = port;
                            // The username comes from the option result, which normally carries
                            // the "admin" default.
                            ConnectionConfig connConfig = new(bypass, false, 30000, MessageFormat.Text, userRes?.GetValueOrDefault<string>() ?? throw new NullReferenceException(nameof(userRes)), passRes?.GetValueOrDefault<string>());
                            return EstablishConnection(newConfig, connConfig, saveAll);
                        }
                    }

                    // A known but inactive configuration is taken out of Saved first, because
                    // EstablishConnection makes it active and pushes the previous active one into
                    // Saved; this keeps it from being listed twice.
                    if (srv != null && srv != Context.Config.Active)
                    {
                        if (Context.Config.Saved != null)
                            Context.Config.Saved.Remove(srv);
                    }

                    // Only a port typed on the command line overrides the saved port; the implicit
                    // 7979 default leaves it unchanged.
                    if (portRes != null && !portRes.IsImplicit)
                        srv!.DxlPort = port;

                    // For a known target the passkey may be null, and the connection goes ahead
                    // with only what the saved configuration holds.
                    ConnectionConfig connConfig3 = new(
                        bypass,
                        false,
                        30000,
                        MessageFormat.Text,
                        r.GetValue(userOpt) ?? throw new NullReferenceException(nameof(userRes)),
                        passRes?.GetValueOrDefault<string>()
                    );

                    return EstablishConnection(srv!, connConfig3, saveAll);
                }
            );

            return cmd;
        }

        [Products(Product.All)]
        static DxCommand Logout()
        {
            DxCommand cmd = new("logout", "Logout of a session and invalidate the session cookie.", "delete-session");

            DxOption<string> targetOpt = new(ParameterType.Target, $"The hostname, IP address, or FQDN of the " + ParameterType.Node.ToHelpString() + " you're connecting to.");
            // The default is read from the active configuration when the command is built, not
            // when it runs.
            targetOpt.SetDefaultValue(Context.Config.Active.Target);
            targetOpt.AddCompletions(CompletionParser.GetConfigCompletions());
            targetOpt.HideDefaultInMarkdown = true;
            targetOpt.AddGenericValidator();

            DxOption<int> portOpt = new(ParameterType.Port, $"The port the CLI will use to connect to the {ParameterType.Node.ToHelpString()}.");
            portOpt.SetDefaultValue(7979);
            portOpt.FromRange(1, 65535);

            DxOption<bool> bypassOpt = new(ParameterType.Bypass, "Bypass the confirmation prompt for TLS connections.");

            cmd.AddRange(
                targetOpt,
                portOpt,
                bypassOpt
            );

            cmd.SetHandler(
                async (string? target, int port, bool bypass) =>
                {
                    // Case-insensitive. The active target is logged out through the normal session
                    // with cmd.Invoke; any other target needs its saved configuration and cookie.
                    if (!target!.Equals(Context.Config.Active.Target, StringComparison.OrdinalIgnoreCase))
                    {
                        var config = DxCmdConfigFile.FindConfigByTarget(target!, port);
                        if (config == null)
                        {
                            Utils.WriteError($"Unable to find configuration for target '{target}:{port}'.");
                            return 1;
                        }
                        // Sends the first backend name of this command ("delete-session").
                        DxComMessage dxComMsg = new(cmd.DxComCommand![0], DxComMessageType.Command);
                        DxComCommandContext cmdCtx = new(dxComMsg);
                        // The session is rebuilt from the saved cookie, and the saved pubkeys are
                        // used for the TLS check, with "admin" as the fixed username.
                        var con = await Common.GetEndpointFromSessionAsync(config.Target, config.DxlPort.ToString(), config.Cookie, true,
                                                                            Connection.GetTlsDelegate(new(bypass, false, 30000, MessageFormat.Text, "admin"), config.Pubkeys));
                        con.SubmitCommand(cmdCtx);
                        // Awaiting the context completes once its final response has arrived.
                        await cmdCtx;

                        if (cmdCtx.final_response.Status == Utils.STATUS_SUCCESS)
                            Console.WriteLine("Logged out successfully");
                        else
                            Utils.WriteError($"Unable to logout");

                        // The backend status becomes the process exit code.
                        return cmdCtx.final_response.Status;
                    }

                    var response = await cmd.Invoke();
                    if (response.Status == Utils.STATUS_SUCCESS)
                        Console.WriteLine("Logged out successfully");
                    else
                        Utils.WriteError($"Unable to logout");

                    return response.Status;
                },
                targetOpt,
                portOpt,
                bypassOpt
            );

            return cmd;
        }

        [Products(Product.All)]
        static DxCommand Encrypt()
        {
            DxCommand cmd = new("encrypt", "Encrypt a string of text.", "encrypt-text");

            // The argument's parse delegate already calls EncryptPassword(…, true), so the handler
            // only prints the transformed value.
            DxArgument<string> textArg = new(ParameterType.Value, ar => Utils.EncryptPassword(ar, true), false, description: "The value to encrypt.");

            cmd.Add(textArg);

            cmd.SetHandler(
                (text) => Console.WriteLine(text),
                textArg
            );

            return cmd;
        }

        [Products(Product.All)]
        static DxCommand Find()
        {
            DxCommand cmd = new("find", "Find a DxCLI command equivalent in this CLI.");

            DxArgument<string> nameArg = new(ParameterType.Command, $"The name of the DxCLI command (set-server-ex, add-ags-node, etc.)");

            cmd.Add(nameArg);

            cmd.SetHandler(
                (n) =>
                {

                    List<string> found = [];

                    // Each walk starts from the root name so results are full command lines, e.g.
                    // a match on login under cli is reported as "<root> cli login".
                    foreach (var item in Builder.RootCmd.Subcommands)
                        found.AddRange(FindNames(item, Builder.RootCmd.Name, n));

                    if (found.Count > 0)
                    {
                        Console.WriteLine("Command" + (found.Count > 1 ? "s" : "") + ":");
                        ConsoleColor clr = Console.ForegroundColor;
                        foreach (var item in found)
                        {
                            const ConsoleColor hiClr = ConsoleColor.Yellow;
                            Console.ForegroundColor = hiClr;
                            Console.WriteLine(Utils.Indent(4) + item, hiClr);
                        }

                        // Restores the colour saved before the loop.
                        Console.ForegroundColor = clr;
                        Console.WriteLine("Total: " + found.Count.ToString());
                    }
                    else
                        Console.WriteLine("No command found.");

                    // Exits 0 even when nothing matched.
                    return Task.FromResult(0);
                },
                nameArg
            );

            return cmd;
        }

        [Products(Product.All)]
        static DxCommand Invoke()
        {
            DxCommand cmd = new("invoke", "Invoke a backend command directly by name, bypassing CLI parsing and validation.");

            DxArgument<List<string>> nameArg = new(ParameterType.Command, "The name of the command and its arguments, if any.");

            // Tokens the parser doesn't recognise, such as backend option flags, are collected
            // into the argument list instead of failing parsing.
            cmd.TreatUnmatchedTokensAsErrors = false;
            cmd.Add(nameArg);

            cmd.SetHandler(
                async (args) =>
                {
                    // The first token is the backend command name, and the rest are passed through
                    // unchanged as its arguments.
                    var name = args[0];
                    args.Remove(name);

                    // This command name is refused here even though everything else is forwarded.
                    if (name == "decrypt-text")
                    {
                        Utils.WriteError("Unrecognized command");
                        return 1;
                    }

                    var response = await Connection.InvokeMessage(name, args);
                    if (response.Status == Utils.STATUS_SUCCESS)
                        Console.WriteLine(response.Params[0]);
                    else
                        Utils.WriteError(response.Params[0]);

                    return response.Status;
                },
                nameArg
            );

            return cmd;
        }

        [Products(Product.All)]
        static DxCommand TestNat()
        {
            DxCommand cmd = new("test-nat", "Determine the NAT type for the machine the CLI is running on.", "test-nat");

            DxOption<bool> verbosityOpt = new(ParameterType.Verbosity, "Enable verbose output.");
            cmd.Add(verbosityOpt);

            cmd.SetHandler((verbosity) =>
            {
                string agent = Environment.GetEnvironmentVariable("DXE_NAT_AGENT"); // host[:port] of the NAT agent, else natagent.example
                // The default NAT server is overridden only when the variable is set and
                // non-empty.
                if (!string.IsNullOrEmpty(agent)) NatTraversal.NatDetector.SetDefaultServer(agent);
                // A log callback is passed only with verbosity on; otherwise null.
                Console.WriteLine("Result: {0}", NatTraversal.NatDetector.DescribeResult(NatTraversal.NatDetector.RunNatTest(verbosity ? new NatTraversal.NatDetector.LogCallback((NatTraversal.LogLevel _, string format, object[] args) => Console.WriteLine(format, args)) : null)));
            }, verbosityOpt);

            return cmd;
        }

        [Products(Product.All)]
        static DxCommand TestConnection()
        {
            DxCommand cmd = new("test-connection", "Test the connection between the CLI and the " + Context.Keyword.Node + " in the active configuration.", "test-connection");

            cmd.SetHandler(async () =>
            {
                try
                {
                    var con = await Connection.GetSession();
                    // Waits at most 2000 ms for the version probe so that IsLegacy reflects the
                    // server before any command is sent.
                    con.SubmitVersionProbe().Wait(2000);
                    if (con.IsLegacy)
                    {
                        Console.WriteLine("Legacy Dx client is not supported.");
                        return 1;
                    }

                    // A real command round trip confirms the session can run commands, not just
                    // connect.
                    var ver_resp = await Connection.InvokeMessage("get-dxversion");
                    if (ver_resp.Status != Utils.STATUS_SUCCESS)
                    {
                        Utils.WriteError(ver_resp.Params[0]);
                        return 1;
                    }

                    Console.WriteLine("Client-Cluster connection tested successfully.");
                }
                catch (Exception e)
                {
                    Utils.WriteError(e);
                    return 1;
                }

                return 0;
            });

            return cmd;
        }

        [Products(Product.All)]
        static Subcommand ConfigSubcommand()
        {
            return new ConfigSubcommand();
        }

        [Products(Product.All)]
        static Subcommand DocumentationSubcommand()
        {
            return new DocumentationSubcommand();
        }

        /// <summary>
        /// Connects with a candidate configuration, verifies it, optionally trusts more node
        /// pubkeys, and persists; each early return skips WriteConfig, so the file is left
        /// unchanged.
        /// </summary>
        static async Task<int> EstablishConnection(DxCmdConfig newConfig, ConnectionConfig connConfig, bool saveAll)
        {
            var oldConfig = Context.Config.Active;
            // Connection calls take no target, so the candidate is made active before connecting;
            // the previous one is kept for the save step below.
            Context.Config.Active = newConfig;

            DxComEndpoint ep;
            try
            {
                ep = await Connection.NewConnection(connConfig);
            }
            catch (Exception e)
            {
                Utils.WriteError(e, "Failed to connect to " + Context.Config.Active.Target + " using the provided configuration.");
                return 1;
            }

            var getProductResp = await Connection.InvokeMessage("get-producttype");
            if (getProductResp.Status != Utils.STATUS_SUCCESS)
            {
                Utils.WriteError(getProductResp, "Failed to connect to " + Context.Config.Active.Target + " using the provided configuration.");
                return getProductResp.Status;
            }

            var getSessionResp = await Connection.InvokeMessage("get-session", ["-1"]);
            if (getSessionResp.Status != Utils.STATUS_SUCCESS)
            {
                Utils.WriteError(getSessionResp, "Unable to retrieve session token with the provided configuration.");
                return getSessionResp.Status;
            }

            // Completions and validators are switched on automatically only on a first login: the
            // previous configuration was the default, both features are off, and nothing is saved.
            if (oldConfig.IsDefault && !Context.Config.EnableCompletions && !Context.Config.EnableValidators)
            {
                if (Context.Config.Saved == null || Context.Config.Saved.Count == 0)
                {
                    Context.Config.EnableCompletions = true;
                    Context.Config.EnableValidators = true;
                }
            }

            Console.WriteLine("Login successful");
            Context.Config.Active.ProductName = DxCmdConfig.ParseProduct(getProductResp);
            // The session token from get-session is stored as the cookie unless the active
            // configuration is the default one.
            if (!Context.Config.Active.IsDefault)
                Context.Config.Active.Cookie = getSessionResp.Params[0];

            if (saveAll && ep != null)
            {
                Context.Config.Active.Pubkeys ??= [];
                // Keyed by base64 hash: hashes already trusted are skipped, and TryAdd keeps the
                // first node name when several nodes report the same hash.
                Dictionary<string, string> newKeys = [];
                XmlDocument doc = new();
                DxComCommandContext cmdCtx = new(new DxComMessage { Action = "get-cluster-nodes" });
                ep.SubmitCommand(cmdCtx);
                // The context is awaited rather than waited on synchronously.
                await cmdCtx; // a blocking wait here held the receive thread the answer needs
                if (cmdCtx.final_response.Status == Utils.STATUS_SUCCESS)
                {
                    doc.LoadXml(cmdCtx.final_response.Params[0]);
                    foreach (var item in DxClusterInfo.Load(doc).members)
                        foreach (var pubkeyHash in item.pubkey_hash_accepted)
                        {
                            var keyBase64 = Convert.ToBase64String(pubkeyHash);
                            if (!Context.Config.Active.Pubkeys.Contains(keyBase64))
                                newKeys.TryAdd(keyBase64, item.name);
                        }

                    // With TLS bypass the new keys are trusted without asking.
                    if (connConfig.BypassTls)
                    {
                        Context.Config.Active.Pubkeys.AddRange(newKeys.Keys.ToList());
                    }
                    else
                    {
                        Console.Write("Additional pubkeys to save:");
                        foreach (var keyItem in newKeys)
                            Console.Write("\n\t" + keyItem.Value + ": " + keyItem.Key);

                        Console.WriteLine("\nDo you want to trust these keys [Y/N]?");
                        string? resp = Console.ReadLine();
                        // Accepts "Y" or "YES" in any case; any other answer, or end of input
                        // (null), discards the keys.
                        if (resp != null && (resp.ToUpper() == "Y" || resp.ToUpper() == "YES"))
                            Context.Config.Active.Pubkeys.AddRange(newKeys.Keys.ToList());
                    }
                }
            }

            // Reconnecting to the same target (case-insensitive) doesn't push the old
            // configuration into Saved, so no duplicate entry appears.
            if (oldConfig.Target.Equals(newConfig.Target, StringComparison.OrdinalIgnoreCase))
                return await DxCmdConfigFile.WriteConfig();

            Context.Config.Saved ??= [];
            // The previously active configuration is kept in Saved so it can be selected again
            // later.
            Context.Config.Saved.Add(oldConfig);

            return await DxCmdConfigFile.WriteConfig();
        }

        /// <summary>
        /// Depth-first search that extends the path with each command name; hidden commands aren't
        /// reported, but their subcommands are still searched.
        /// </summary>
        internal static List<string> FindNames(Command cmd, string name, string find)
        {
            List<string> found = [];

            name = name + " " + cmd.Name;
            if (cmd is DxCommand dxCom)
            {
                if (dxCom.DxComCommand != null && dxCom.DxComCommand.Contains(find) && !dxCom.IsHidden)
                    found.Add(name);
            }

            foreach (var item in cmd.Subcommands)
                found.AddRange(FindNames(item, name, find));

            return found;
        }
    }
}
