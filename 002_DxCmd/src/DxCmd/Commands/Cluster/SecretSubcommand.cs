/*
 * Builds the cluster "secret" group, which sets or clears the cluster passkey used for remote
 * administration. Clear asks for confirmation unless bypassed and then runs with a single empty
 * string. Set takes the passkey as an argument, which a conversion delegate encrypts before the
 * handler receives it, and then prints the first parameter of the reply.
 */
using ObtaLio;

using System;
using System.CommandLine;
using System.Threading.Tasks;


namespace DxCmd.Commands.Cluster
{
    internal class SecretSubcommand : Subcommand
    {
        public SecretSubcommand() : base(
            name: "secret",
            description: $"Manage secrets (passwords), used for {Context.Keyword.Cluster} remote administration.")
        {
            AddRange(
                Set,
                Clear
            );
        }

        #region Commands
        [Products(Product.All)]
        static DxCommand Clear()
        {
            DxCommand cmd = new(
                name: "clear",
                description: $"Clear the {Context.Keyword.Cluster} passkey.",
                aliases: new[]
                {
                    "cluster-set-secret", "cluster-set-secret-ex", "set-secret", "set-secret-ex",
                    "gateway-group-set-secret-ex", "gateway-group-set-secret"
                });

            DxOption<bool> bypassOpt = new(ParameterType.Bypass);
            cmd.Add(bypassOpt);

            // Declining the prompt ends with exit code 0 without sending anything.
            cmd.SetHandler(bypass =>
            {
                if (!bypass)
                {
                    if (!Shared.Prompt($"Clearing the {Context.Keyword.Cluster} passkey " +
                        $"will deny remote connections to the {Context.Keyword.Cluster} until a new passkey is set."))
                    {
                        return Task.FromResult(0);
                    }
                }

                // Sending an empty string as the passkey is how clear removes it.
                return cmd.Run(new[] { string.Empty });
            }, bypassOpt);
            return cmd;
        }

        [Products(Product.All)]
        static DxCommand Set()
        {
            DxCommand cmd = new(
                name: "set",
                description: $"Set the {Context.Keyword.Cluster} passkey.",
                aliases: new[]
                {
                    "cluster-set-secret", "cluster-set-secret-ex", "set-secret", "set-secret-ex",
                    "gateway-group-set-secret-ex", "gateway-group-set-secret"
                });

            // The conversion delegate runs Utils.EncryptPassword on the raw input, so the
            // handler's pass is already encrypted.
            DxArgument<string> passOpt = new(ParameterType.SecretKey,
                ar => Utils.EncryptPassword(ar, false), false, null, Context.Keyword.Cluster);

            cmd.Add(passOpt);

            cmd.SetHandler(async (pass) =>
            {
                DxComMessage msg = await cmd.Invoke(pass);
                if (msg.Status != 0)
                {
                    Utils.WriteError(msg);
                    return msg.Status;
                }

                // A successful reply is expected to carry the text to print in Params[0].
                string response = msg.Params[0];
                Console.WriteLine(response);
                return 0;
            }, passOpt);
            return cmd;
        }
        #endregion
    }
}
