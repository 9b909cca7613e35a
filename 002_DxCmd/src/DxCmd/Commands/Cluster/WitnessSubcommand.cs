/*
 * Builds the witness command group against the backend. Get and Clear map straight to backend
 * commands, and Clear asks for confirmation unless bypassed. Add, remove and test share
 * CreateWitnessCommand, which joins the path and credentials into one pipe-separated witness
 * string. For add and remove it also merges that string with the witness list fetched through
 * get-witness, and it finally calls Run with the resulting list.
 */
using ObtaLio;
using System.CommandLine.Binding;
using System.CommandLine.Parsing;

namespace DxCmd.Commands.Cluster
{

    internal class WitnessSubcommand : Subcommand
    {
        internal WitnessSubcommand() : base("witness", $"Manage {Context.Keyword.Cluster} witnesses.")
        {
            AddRange(
                Get,
                Clear,
                Remove,
                Test,
                Add
            );
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Get()
        {
            return new("get", "Get all witness configurations for the " + Context.Keyword.Cluster + ".", ["get-witness"], null, true);
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Clear()
        {
            DxCommand cmd = new("clear", "Clear all witness configurations from the " + Context.Keyword.Cluster + ".", ["set-witness", "remove-witness"]);
            DxOption<bool> bypassOpt = new(ParameterType.Bypass);
            cmd.Add(bypassOpt);

            cmd.SetHandler(
                bypass =>
                {
                    // Without bypass, declining the prompt ends the command with 0 and nothing is
                    // sent.
                    if (!bypass)
                        if (!Shared.Prompt("This command will clear all " + Context.Keyword.Cluster + " witnesses."))
                            return Task.FromResult(0);

                    return cmd.Run();
                },
                bypassOpt
            );

            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Remove()
        {
            return CreateWitnessCommand("remove", "Remove a " + Context.Keyword.Cluster + " witness from the configuration.", ["set-witness", "remove-witness"]);
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Test()
        {
            return CreateWitnessCommand("test", "Test a " + Context.Keyword.Cluster + " witness.", ["test-witness-ex", "test-witness"]);
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Add()
        {
            return CreateWitnessCommand("add", "Add a " + Context.Keyword.Cluster + " witness.", ["set-witness", "add-witness"]);
        }

        static DxCommand CreateWitnessCommand(string name, string desc, string[] dxComCommands)
        {
            // GetOpts attaches the shared options to the new command and returns it with each
            // option so the handler can bind them.
            var (
                cmd, path, username, password, bypass, isAzure
            ) = GetOpts(new(name, desc, dxComCommands));

            cmd.SetHandler(
                async (string path, CredConfig cred, bool az) =>
                {
                    // Azure witnesses are marked with an "az:" prefix on the path.
                    if (az)
                        path = path.Insert(0, "az:");

                    // e.g. path \\srv\share with user u gives "\\srv\share|u|" followed by the
                    // password as CredConfig holds it.
                    path += "|" + cred.Username + "|" + cred.Password;
                    var paths = new List<string>();
                    // Remove().Name builds a throwaway command only to read its name; for remove,
                    // the new string is kept out of the list it sends.
                    if (cmd.Name != Remove().Name)
                        paths.Add(path);

                    // Add and remove send the complete witness list, so existing witnesses are
                    // fetched and merged; test sends only the new entry.
                    if (cmd.Name == Add().Name || cmd.Name == Remove().Name)
                    {
                        var get_witness_resp = await Connection.InvokeMessage("get-witness");
                        if (get_witness_resp.Status != Utils.STATUS_SUCCESS)
                        {
                            Utils.WriteError(get_witness_resp);
                            return get_witness_resp.Status;
                        }

                        var witness_paths = get_witness_resp.Params[0];
                        // The backend list is split on single spaces.
                        if (!string.IsNullOrEmpty(witness_paths))
                            foreach (var i in witness_paths.Split(' '))
                                paths.Add(i);

                        // the password is encrypted anew each time: compare what it decrypts to
                        string Plain(string w) => string.Join("|", w.Split('|').Select(Utils.DecryptPassword));
                        // Every matching entry is removed; a count of zero means the witness isn't
                        // configured, so the command exits with 1.
                        if (cmd.Name == Remove().Name && paths.RemoveAll(p => Plain(p) == Plain(path)) == 0)
                        {
                            Utils.WriteError("Could not find the given witness configuration '" + path + "'.");
                            return 1;
                        }
                    }

                    return await cmd.Run(paths);
                },
                path,
                new CredConfigBinder(password, bypass, username),
                isAzure
            );

            return cmd;
        }


        static (DxCommand, DxOption<string>, DxOption<string>, DxOption<string>, DxOption<string>, DxOption<bool>) GetOpts(DxCommand cmd)
        {
            DxOption<string> path = new(ParameterType.Path, "The UNC path of the network share, Azure Blob Storage connection string, or SAS URL. ");
            var (username, password, bypass) = Shared.CreateCredentialOpts("network share", ParameterType.Username, ParameterType.Password);
            username.EnableDxCompletions(resetParser: true);
            DxOption<bool> isAzure = new(ParameterType.Azure, "Specifies that this witness is an Azure Blob Storage or Azure SAS URL.", aliases: "--is-azure");

            // The path must be given on every add, remove and test.
            path.IsRequired = true;
            cmd.AddRange(
                path,
                username,
                password,
                bypass,
                isAzure
            );

            return (
                cmd,
                path,
                username,
                password,
                bypass,
                isAzure
            );
        }
    }
}
