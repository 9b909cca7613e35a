/*
 * Defines the "ldap" command group, whose "add" and "update" commands pass LDAP authenticator
 * settings to their DxCommand's Run. "add" forwards the parsed options as they are. "update" first
 * loads the cluster's vhost data, then fills each option the user left out from the named
 * authenticator's stored settings, so a partial update keeps the existing values. Both commands
 * get their credential options from Shared.CreateCredentialOpts and send exactly one secret after
 * the user name.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;

using ObtaLio;

namespace DxCmd.Commands.Rbac;

internal class LdapSubcommand : Subcommand
{
    internal LdapSubcommand() : base("ldap", "Manage LDAP authenticators.")
    {
        AddRange(Update, Add);
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Update()
    {
        var cmd = new DxCommand("update", "Update an LDAP authenticator configuration.", "update-authenticator");

        // The name is a hidden option defaulting to "admin", which selects the authenticator whose
        // stored settings fill any gaps.
        var nameOpt = new DxOption<string>(ParameterType.Authenticator, null, null, true) { IsHidden = true };
        nameOpt.SetDefaultValue("admin");
        var serverOpt = new DxOption<string>(ParameterType.Server, "The hostname or IP address of the LDAP server.");
        var (credOpt, dnOpt, passOpt) = Shared.CreateCredentialOpts("LDAP server",
            dnOps: ("--distinguished-username", ParameterType.Username));
        dnOpt.Description = "The Distinguished Name (DN) of the user that has authorization to query the LDAP server.";
        cmd.AddRange(nameOpt, serverOpt, credOpt, dnOpt, passOpt);

        async Task<int> handler(InvocationContext ctx)
        {
            var parseResult = ctx.ParseResult;
            string name = parseResult.GetValue(nameOpt) ?? throw new NullReferenceException(nameof(name));

            // A null result means the option was not found in the parse result. The code below
            // then uses the value stored on the authenticator instead.
            OptionResult? serverRes = parseResult.FindResultFor(serverOpt),
                          credRes   = parseResult.FindResultFor(credOpt),
                          dnRes     = parseResult.FindResultFor(dnOpt),
                          passRes   = parseResult.FindResultFor(passOpt);

            DxVhostInfo vhost;

            // Loading the vhost data can throw. The error is written out and exit code 1 is
            // returned, rather than letting the exception escape.
            try
            {
                vhost = await ClusterData.Vhosts;
            }
            catch (Exception e)
            {
                Utils.WriteError(e);

                return 1;
            }

            // An authenticator that is found but is null is treated the same as a missing one.
            if (!vhost.TryGetAuthenticator(name, out var auth) || auth is null)
            {
                Utils.WriteError(
                    $"Unable to find authenticator with name '{name}' in the {Context.Keyword.Cluster} configuration.");

                return 1;
            }

            // Positional order for Run: name, "ldap", server, then the user and the secret
            // appended below.
            List<string> args =
            [
                name,
                "ldap",
                serverRes?.GetValueOrDefault<string>() ?? auth.Server
            ];

            string user, pass;

            // When the credential option is given, its value fills the secret slot and the user
            // slot is left empty. Neither the stored DN nor the stored password is used.
            if (credRes is not null)
            {
                user = string.Empty;
                pass = credRes.GetValueOrDefault<string>() ?? throw new NullReferenceException(nameof(credRes));
            }
            else
            {
                // Each value falls back on its own. For example, passing only
                // --distinguished-username sends the new DN together with the stored password.
                user = dnRes?.GetValueOrDefault<string>() ?? auth.BindCred.MarshalLogin;
                pass = passRes?.GetValueOrDefault<string>() ?? auth.BindCred.MarshalPassword;
            }

            args.Add(user);
            args.Add(pass);

            return await cmd.Run(args);
        }

        // A raw InvocationContext handler is used so the code can see which options were actually
        // supplied and can return its own exit code.
        cmd.SetHandler(handler);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Add()
    {
        var cmd = new DxCommand("add", "Add an LDAP authenticator configuration.", "add-authenticator");

        var name = new DxOption<string>(ParameterType.Authenticator, null, null, true) { IsHidden = true };
        name.SetDefaultValue("admin");

        var server = new DxOption<string>(ParameterType.Server, "The hostname or IP address of the LDAP server.") { IsRequired = true };

        var (credOpt, dnOpt, passOpt) = Shared.CreateCredentialOpts("LDAP server",
            dnOps: ("--distinguished-username", ParameterType.Username));
        dnOpt.Description = "The Distinguished Name (DN) of the user that has authorization to query the LDAP server.";

        cmd.AddRange(name, server, credOpt, dnOpt, passOpt);

        // The server option is required here. If the DN is null or empty, the credential value is
        // sent as the last argument; otherwise the password is sent. For example, with DN "cn=a"
        // and password "p", Run receives (name, "ldap", server, "cn=a", "p").
        cmd.SetHandler((name, server, cred, dn, pass) => cmd.Run(name, "ldap", server, dn, string.IsNullOrEmpty(dn) ? cred : pass), name, server, credOpt, dnOpt, passOpt);

        return cmd;
    }
}
