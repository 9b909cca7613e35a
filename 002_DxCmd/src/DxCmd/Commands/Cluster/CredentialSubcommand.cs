/*
 * Builds the cluster "credential" command group, whose add, remove, update and list subcommands
 * manage stored credentials. Add and update share one builder that defines name, Kerberos-cache,
 * username and password options and ends by passing a four-element array (name, kind, Kerberos
 * cache or username, password) to the command's Run. For update, the handler first looks up the
 * existing credential in ClusterData.Vhosts and fills in every field the caller left out from the
 * stored values, so only the changed parts need to be given. Remove and list are declared with
 * shared helpers and carry no handler here.
 */
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;


namespace DxCmd.Commands.Cluster
{
    internal class CredentialSubcommand : Subcommand
    {
        internal CredentialSubcommand() : base(
            name: "credential",
            description: "Add, modify, and remove stored credentials.",
            aliases: new[] { "cred" })
        {
            AddRange(
                Add,
                Remove,
                Update,
                List
            );
        }

        #region Commands
        [Products(Product.DxEnterprise)]
        static DxCommand Add()
        {
            return AddOrUpdateCredential("add");
        }

        [Products(Product.DxEnterprise)]
        static DxCommand Remove()
        {
            return Shared.CreateArgCommand(
                "remove",
                $"Remove a stored credential from the {Context.Keyword.Cluster} configuration.",
                new[] { "remove-cred" },
                obj1: ParameterType.Credential,
                enableCompletions: true);
        }

        [Products(Product.DxEnterprise)]
        static DxCommand Update()
        {
            return AddOrUpdateCredential("update");
        }

        [Products(Product.DxEnterprise)]
        static DxCommand List()
        {
            return new(
                name: "list",
                description: $"Get a list of all stored credentials.",
                aliases: new[] { "get-cred" },
                internalCommand: true,
                formats: Utils.GetAllFormats());
        }

        /// <summary>
        /// The action string must be "add" or "update". It sets the command name, the alias (for
        /// example "update" gives "update-cred"), whether the description mentions the cluster, and
        /// which validation and merge logic below applies.
        /// </summary>
        static DxCommand AddOrUpdateCredential(string action)
        {
            DxCommand cmd = new(
                name: action,
                description: $"{action.Capitalize()} a stored credential" +
                    $"{(action == "add" ? $" to the {Context.Keyword.Cluster}" : "")}.",
                aliases: new[] { $"{action}-cred" });

            DxOption<string> nameOpt = new(ParameterType.Credential, null, null, true) { IsRequired = true };
            DxOption<string> krbOpt = new(ParameterType.Kerberos,
                "The content of the Kerberos ticket cache, in base64.", null, false, "--kerberos-cache");
            DxOption<string> userOpt = new(ParameterType.Username, null, "credential");
            DxOption<string> passOpt = new(ParameterType.Password,
                ar => Utils.EncryptPassword(ar), false, null, "credential");

            // Update completes names from existing credentials and rejects a Kerberos cache mixed
            // with a username or password. Add delegates that cross-option check to
            // AddCredentialOptValidator instead.
            if (action == "update")
            {
                nameOpt.EnableDxCompletions();
                // The password option can then appear with no value. The merge below tells that
                // case apart from leaving the option out, because passRes is non-null when the
                // option appears at all.
                passOpt.AllowZeroArity();
                krbOpt.AddValidator(result =>
                {
                    if (result.FindResultFor(krbOpt) != null &&
                        (result.FindResultFor(userOpt) != null || result.FindResultFor(passOpt) != null))
                    {
                        result.ErrorMessage = "Cannot provide a Kerberos ticket cache with a username or password.";
                    }
                });
            }
            else
            {
                cmd.AddCredentialOptValidator(krbOpt, (userOpt, passOpt));
            }

            cmd.AddRange(nameOpt, krbOpt, userOpt, passOpt);

            cmd.SetHandler(async (InvocationContext ctx) =>
            {
                ParseResult parseResult = ctx.ParseResult;
                string name = parseResult.GetValue(nameOpt)!;
                OptionResult? krbRes = parseResult.FindResultFor(krbOpt);
                OptionResult? userRes = parseResult.FindResultFor(userOpt);
                OptionResult? passRes = parseResult.FindResultFor(passOpt);

                // Missing options become empty strings, so every later check only needs
                // string.IsNullOrEmpty.
                string kerb = krbRes?.GetValueOrDefault<string>() ?? string.Empty;
                string user = userRes?.GetValueOrDefault<string>() ?? string.Empty;
                string pass = passRes?.GetValueOrDefault<string>() ?? string.Empty;
                // For add, the credential is a Kerberos one only when a cache was supplied. For
                // update, this is recomputed below against the stored record.
                bool kerbAccnt = !string.IsNullOrEmpty(kerb);

                if (action == "update")
                {
                    ObtaLio.CredentialRecord? credence = (await ClusterData.Vhosts)!.credentials.GetByName(name);
                    if (credence == null)
                    {
                        Utils.WriteError("Unable to find the given credential.");
                        return 1;
                    }

                    // A stored KerberosTgt credential stays Kerberos when no username or password
                    // is given. For example, "update X" with no options keeps Kerberos and reuses
                    // the stored cache, while adding --username switches it to a login credential.
                    kerbAccnt = !string.IsNullOrEmpty(kerb) ||
                        (string.IsNullOrEmpty(user) && string.IsNullOrEmpty(pass) &&
                            credence.type == ObtaLio.CredentialType.KerberosTgt);

                    if (!kerbAccnt)
                    {
                        // value[0] holds the username for a login record and the cache for a
                        // Kerberos record. The stored password (value[1]) is kept only when the
                        // password option is absent entirely, so "--password" with no value leaves
                        // the password empty.
                        user = string.IsNullOrEmpty(user) ? credence.value[0] : user;
                        if (passRes == null && credence.value.Length > 1)
                        {
                            pass = credence.value[1];
                        }
                    }
                    else
                    {
                        kerb = string.IsNullOrEmpty(kerb) ? credence.value[0] : kerb;
                    }
                }

                // The second element selects "kerberos" or "login". For a Kerberos credential the
                // password slot still carries whatever pass holds.
                int ret = await cmd.Run(new[] { name, kerbAccnt ? "kerberos" : "login", kerbAccnt ? kerb! : user!, pass! });
                return ret;
            });

            return cmd;
        }
        #endregion
    }
}
