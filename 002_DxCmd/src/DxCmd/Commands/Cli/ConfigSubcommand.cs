/*
 * Builds the config command group with three leaf commands: set-value, export and delete. Each is
 * made by a factory method that returns a DxCommand whose handler reads or changes the shared
 * Context.Config object. set-value and delete first change that in-memory configuration and then
 * save it with DxCmdConfigFile.WriteConfig, which supplies the exit code. export only prints the
 * configuration to standard output as indented JSON. Handlers report problems through
 * Utils.WriteError and return 1.
 */
using ObtaLio;
using Newtonsoft.Json;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;
namespace DxCmd.Commands.Cli
{
    class ConfigSubcommand : Subcommand
    {
        internal ConfigSubcommand() : base("config", "Modify the CLI configuration.")
        {
            // Registers the three command factories in this order: set-value, export, delete.
            AddRange(new Func<Subcommand>[] { SetValue, Export, Delete });
        }

        #region Export
        /// <summary>
        /// Exports all or part of the CLI configuration.
        /// </summary>
        [Products(Product.All)]
        private static DxCommand Export()
        {
            var exportCommand = new DxCommand("export", "Export all or part of the CLI configuration.");

            var activeOption = new DxOption<bool>(
                ParameterType.Active,
                "Export only the active configuration.", 
                null,
                false,
                "--active-only"
                );
            exportCommand.Add(activeOption);

            // The handler's bool parameter is bound from activeOption. When the flag is absent it
            // is false, so a bare export prints the whole configuration.
            exportCommand.SetHandler(async active =>
            {
                if (active)
                {
                    // Builds a reduced file object that holds only the current EnableCompletions
                    // and EnableValidators values and the Active connection. Members this line
                    // does not set keep whatever the constructor gives them.
                    var config = new DxCmdConfigFile(false, Context.Config.EnableCompletions, Context.Config.EnableValidators) { Active = Context.Config.Active };
                    // Serialization errors are caught and reported, so the command returns exit
                    // code 1 instead of throwing.
                    try
                    {
                        Console.WriteLine(JsonConvert.SerializeObject(config, Formatting.Indented, new EnumToStringConverter()));
                        return 0;
                    }
                    catch (Exception e)
                    {
                        Utils.WriteError(e);
                        return 1;
                    }
                }
                else
                {
                    try
                    {
                        // Serializes the live shared configuration object as it stands in memory.
                        Console.WriteLine(JsonConvert.SerializeObject(Context.Config, Formatting.Indented, new EnumToStringConverter()));
                        return 0;
                    }
                    catch (Exception e)
                    {
                        Utils.WriteError(e);
                        return 1;
                    }
                }
            }, activeOption);

            return exportCommand;
        }
        #endregion Export

        #region SetValue
        /// <summary>
        /// Configures global CLI options.
        /// </summary>
        [Products(Product.All)]
        private static DxCommand SetValue()
        {
            var setCommand = new DxCommand("set-value", "Set global CLI configuration options and modify the current connection configuration.");

            // These keys feed tab completion and the list printed for an unknown key. The handler
            // matches keys separately, on lower-cased text, and also accepts dxlport, which is not
            // in this list.
            var configKeys = new[]
            {
                "EnableCompletions",
                "EnableValidators",
                "Active.Target",
                "Active.DxlPort",
                "Active.Product"
            };

            var keyArgument = new DxOption<string>(ParameterType.Key);
            keyArgument.AddCompletions(configKeys);
            keyArgument.AddGenericValidator(false);
            // Both key and value are required, so parsing fails before the handler runs if either
            // is missing.
            keyArgument.IsRequired = true;

            var valueArgument = new DxOption<string>(
                ParameterType.Value,
                "The value for the configuration option.");
            valueArgument.IsRequired = true;

            setCommand.Add(keyArgument);
            setCommand.Add(valueArgument);

            setCommand.SetHandler(async (key, value) =>
            {
                // Keys are compared after lower-casing, so Active.Target and ACTIVE.TARGET reach
                // the same case.
                switch (key.ToLower())
                {
                    case "active.target":

                        // The target string is stored exactly as given, with no validation.
                        Context.Config.Active.Target = value;
                        break;

                    case "dxlport":
                    case "active.dxlport":

                        // The range check runs after the parse. For example, 8080 is stored, 0 or
                        // 70000 parse but get the range error, and abc fails to parse and gets a
                        // message naming System.Int32, the runtime type of num.
                        var isInt = int.TryParse(value, out var num);
                        if (isInt && num > 0 && num <= 65535)
                        {
                            Context.Config.Active.DxlPort = num;
                        }
                        else if (isInt)
                        {
                            Utils.WriteError("Port must be an integer between 1-65535");
                            return 1;
                        }
                        else
                        {
                            Utils.WriteError($"Could not parse '{value}' as expected type '{num.GetType().FullName}'.");
                            return 1;
                        }
                        break;

                    case "active.product":
                        try
                        {
                            // Any exception from ParseProduct is reported and returns 1 before the
                            // configuration is written.
                            var product = DxCmdConfig.ParseProduct(value);
                            Context.Config.Active.ProductName = product;
                        }
                        catch (Exception e)
                        {
                            Utils.WriteError(e);
                            return 1;
                        }
                        break;

                    default:

                        // The remaining keys are boolean flags, so the value is parsed first;
                        // bool.TryParse accepts true or false in any letter case. Because of this
                        // order, an unknown key with a valid boolean value gets the list of known
                        // keys, while an unknown key with any other value gets only the parse
                        // error.
                        if (bool.TryParse(value, out var boolVal))
                        {
                            switch (key.ToLower())
                            {
                                case "enablecompletions":

                                    Context.Config.EnableCompletions = boolVal;
                                    break;

                                case "enablevalidators":

                                    Context.Config.EnableValidators = boolVal;
                                    break;

                                default:

                                    Utils.WriteError("Unknown configuration option '" + key + "'. Must be one of:");
                                    foreach (var k in configKeys)
                                    {
                                        Utils.WriteError(Utils.Indent(8) + "'" + k + "'");
                                    }
                                    return 1;
                            }

                        }
                        else
                        {
                            Utils.WriteError($"Could not parse '{key}' as type '{boolVal.GetType().FullName}'. Check the key name and value and try again.");
                            return 1;
                        }
                        break;
                }

                // Reached only after a case has stored a value. The in-memory change is saved,
                // WriteConfig's result becomes the exit code, and the success line is printed only
                // when that result is 0.
                var result = await DxCmdConfigFile.WriteConfig();
                if (result == 0)
                {
                    Console.WriteLine($"Successfully set key '{key}' to '{value}'");
                }
                return result;
            }, keyArgument, valueArgument);

            return setCommand;
        }
        #endregion SetValue

        #region Delete
        /// <summary>
        /// Deletes a connection configuration.
        /// </summary>
        [Products(Product.All)]
        private static DxCommand Delete()
        {
            var deleteCommand = new DxCommand("delete", "Delete a " + ParameterType.Node.ToHelpString() + " connection configuration from the CLI.");

            var targetArgument = new DxArgument<string>(
                ParameterType.Target,
                "The connection string used by the configuration.");
            targetArgument.Description += " NOTE: If the configuration you're deleting is the active config, the command will replace it with the default connection configuration.";

            deleteCommand.Add(targetArgument);

            deleteCommand.SetHandler(target =>
            {
                // Targets are matched ordinally, ignoring case.
                var comp = StringComparison.OrdinalIgnoreCase;
                var defaultConfig = new DxCmdConfig();
                // Deleting the active connection replaces it with a fresh DxCmdConfig.
                // Saved?.Remove is then given that new default instance, and the call is skipped
                // when Saved is null.
                if (Context.Config.Active.Target.Equals(target, comp))
                {
                    Context.Config.Active = defaultConfig;
                    Context.Config.Saved?.Remove(defaultConfig);
                    return DxCmdConfigFile.WriteConfig();
                }
                else if (Context.Config.Saved != null)
                {
                    foreach (var saved in Context.Config.Saved)
                    {
                        if (saved.Target.Equals(target, comp))
                        {
                            // The return right after Remove means the foreach never resumes over
                            // the changed list.
                            Context.Config.Saved.Remove(saved);
                            return DxCmdConfigFile.WriteConfig();
                        }
                    }
                    Utils.WriteError("Unable to find the specified configuration.");
                    // The handler is synchronous and returns a Task<int>, so failure codes are
                    // wrapped with Task.FromResult.
                    return Task.FromResult(1);
                }
                else
                {
                    // Reached only when the target is not the active connection and Saved is null.
                    Utils.WriteError("No saved configurations exist.");
                    return Task.FromResult(1);
                }
            }, targetArgument);

            return deleteCommand;
        }
        #endregion Delete
    }
}
