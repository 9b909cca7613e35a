/*
 * Builds the cluster "smtp" group with set and clear. Set collects server, email, a stored
 * credential or username and password, port (1 to 65535, default 25) and protocol (none, tls or
 * ssl, default none), requires at least one of the credential fields, and passes a seven-element
 * array to Run. Clear confirms unless bypassed, reads the configured SMTP server from
 * ClusterData.Vhosts, and runs with that server name, or only warns when none is configured.
 */
using System.CommandLine;


namespace DxCmd.Commands.Cluster
{
    internal class SmtpSubcommand : Subcommand
    {
        internal SmtpSubcommand() : base(
            name: "smtp",
            description: $"Modify the {Context.Keyword.Cluster}'s SMTP server configuration.")
        {
            AddRange(
                Set,
                Clear
            );
        }

        #region Commands
        [Products(Product.DxEnterprise)]
        static DxCommand Set()
        {
            // The order matters, because protocols[0] ("none") is the default below.
            string[] protocols = { "none", "tls", "ssl" };

            DxCommand cmd = new(
                name: "set",
                description: $"Set the {Context.Keyword.Cluster}'s SMTP server configuration.",
                aliases: new[] { "add-smtp" });

            DxOption<string> serverOpt = new(ParameterType.Server,
                "The hostname, FQDN, or IP address of the target server. If using TLS protocol, " +
                "provide the server name that is on the certificate.") { IsRequired = true };
            DxOption<string> emailOpt = new(ParameterType.Email,
                "The email address for the account.") { IsRequired = true };

            (DxOption<string> credOpt, DxOption<string> userOpt, DxOption<string> passwordOpt) = 
                Shared.CreateCredentialOpts(
                    descriptionContext: "account",
                    loginKind: ParameterType.Username,
                    passKind: ParameterType.Password);
            credOpt.EnableDxCompletions();

            DxOption<int> portOpt = new(ParameterType.Port, "The email server's port.");
            portOpt.FromRange(1, 65535);
            portOpt.SetDefaultValue(25);

            DxOption<string> protOpt = new(ParameterType.Protocol,
                "The email server's protocol. Acceptable values: " + string.Join(", ", protocols));
            protOpt.AddCompletions(protocols);
            protOpt.SetDefaultValue(protocols[0]);
            protOpt.AddGenericValidator();
            cmd.AddRange(serverOpt, emailOpt, credOpt, userOpt, passwordOpt, portOpt, protOpt);

            // Only presence is checked, so any one of credential, username or password is enough
            // to pass. For example, a command with just --username is accepted.
            cmd.AddValidator(result => 
            {
                if (result.FindResultFor(credOpt) == null && result.FindResultFor(userOpt) == null &&
                    result.FindResultFor(passwordOpt) == null)
                {
                    result.ErrorMessage = "Must provide a credential or username and password for this command.";
                }
            });

            // The lambda's parameters follow the symbol list at the end (server, credential, user,
            // email, password, port, protocol), not the AddRange order. Run receives server, port
            // as text, email, the credential name or else the password, the upper-cased protocol
            // (for example "TLS"), the literal "true", and the username.
            cmd.SetHandler((name, cred, user, email, pass, port, protocol) =>
                cmd.Run(new[] { name, port.ToString(), email,
                    string.IsNullOrEmpty(cred) ? pass : cred,
                    protocol.ToUpper(), "true", user }),
                serverOpt, credOpt, userOpt, emailOpt, passwordOpt, portOpt, protOpt);
            return cmd;
        }

        [Products(Product.DxEnterprise)]
        static DxCommand Clear()
        {
            DxCommand cmd = new(
                name: "clear",
                description: $"Clear the {Context.Keyword.Cluster}'s SMTP server configuration.",
                aliases: new[] { "remove-smtp" });

            DxOption<bool> bypassOpt = new(ParameterType.Bypass);
            cmd.AddRange(bypassOpt);

            cmd.SetHandler(async bypass =>
            {
                if (!bypass)
                {
                    // Declining the prompt ends with exit code 0 and changes nothing.
                    if (!Shared.Prompt(null))
                    {
                        return 0;
                    }
                }

                string? server;
                ObtaLio.DxVhostInfo? vhosts = await ClusterData.Vhosts;
                // Missing cluster data is an error with exit code 1. A missing server name is
                // treated as nothing to clear, so it only warns and returns 0.
                if (vhosts == null)
                {
                    Utils.WriteError("Unable to retrieve SMTP server configuration.");
                    return 1;
                }

                server = vhosts?.smtp?.Server;
                if (string.IsNullOrEmpty(server))
                {
                    Utils.WriteWarning($"No SMTP server configuration found for the {Context.Keyword.Cluster}.");
                    return 0;
                }

                return await cmd.Run(new[] { server });
            }, bypassOpt);
            return cmd;
        }
        #endregion
    }
}
