/*
 * Builds the cluster "globalsetting" group: list and get-active report settings, set stores a key
 * and value, and clear removes a key. Set checks the key against the completion list of known
 * global settings, but an unknown key only triggers a warning and the command still runs. Clear's
 * argument completions come from the keys already present in the cluster's globalsettings, read
 * from ClusterData.Vhosts.
 */
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Completions;
using System.Linq;


namespace DxCmd.Commands.Cluster
{
    internal class GlobalSettingSubcommand : Subcommand
    {
        internal GlobalSettingSubcommand() : base(
            name: "globalsetting",
            description: "List, set, and clear global settings.",
            aliases: new[] { "gs" })
        {
            AddRange(
                List,
                GetCurrent,
                Set,
                Clear
            );
        }

        #region Commands
        [Products(Product.All)]
        static DxCommand List()
        {
            DxCommand cmd = new(
                name: "list",
                description: $"Retrieve a list of all {Context.Keyword.Product} global settings.",
                aliases: new[] { "list-globalsettings", "list-globalsettings-xml" });

            DxOption<MessageFormat> formatOpt = new(Utils.GetAllFormats());
            cmd.Add(formatOpt);

            // The second Run argument is 1 for any format whose enum value is non-zero and 0
            // otherwise.
            cmd.SetHandler<MessageFormat>(format =>
                cmd.Run(format, format != 0 ? 1 : 0), formatOpt);
            return cmd;
        }

        [Products(Product.All)]
        static DxCommand GetCurrent()
        {
            return new DxCommand(
                name: "get-active",
                description: $"Retrieve a list of any non-default global settings for the {Context.Keyword.Cluster}.",
                aliases: new[] { "get-globalsettings" },
                internalCommand: true,
                formats: Utils.GetAllFormats());
        }

        [Products(Product.All)]
        static DxCommand Set()
        {
            DxCommand cmd = new(
                name: "set",
                description: "Set a global setting.",
                aliases: new[] { "set-globalsetting" });

            DxOption<string> nameOpt = new(ParameterType.Key) { IsRequired = true };
            nameOpt.Description += $" A list of global settings for {Context.Keyword.Product} can be found " +
                $"using the 'list' command.";
            // Completions and the validator below draw on the same GlobalSetting list, so a key
            // picked by completion always passes the check.
            nameOpt.AddCompletions(res => CompletionParser.GetCompletionList(ParameterType.GlobalSetting));

            DxOption<string> valOpt = new(ParameterType.Value, null, "global setting") { IsRequired = true };

            // The validator never sets ErrorMessage, so a mismatch cannot block the command. When
            // no known settings are available, it skips the check silently rather than warning
            // about every key.
            nameOpt.AddValidator(result =>
            {
                var compare = System.StringComparison.OrdinalIgnoreCase;
                string value = result.GetValueOrDefault<string>()!;
                var list = CompletionParser.GetCompletionList(ParameterType.GlobalSetting);
                if (list.Count < 1)
                {
                    return;
                }

                // A key matches when it equals either an entry's Detail or its Label, ignoring
                // case.
                if (list.Any(c => c.Detail?.Equals(value, compare) ?? false) ||
                    list.Any(c => c.Label.Equals(value, compare)))
                {
                    return;
                }

                Utils.WriteWarning($"Warning: The provided key '{value}' does not match a known global " +
                    $"setting for this {Context.Keyword.Cluster}. If this warning is unexpected, " +
                    $"you can remove the global setting from the {Context.Keyword.Cluster} configuration " +
                    $"using the command 'cluster globalsetting {Clear().Name} \"{value}\"");
            });

            cmd.Add(nameOpt);
            cmd.Add(valOpt);

            cmd.SetHandler((name, val) => cmd.Run(new[] { name, val }), nameOpt, valOpt);
            return cmd;
        }

        [Products(Product.All)]
        static DxCommand Clear()
        {
            DxCommand cmd = new(
                name: "clear",
                description: $"Clear a global setting from the {Context.Keyword.Cluster} configuration.",
                aliases: new[] { "remove-globalsetting" });
            // "unset" is a second alias alongside "remove-globalsetting".
            cmd.AddAlias("unset");

            DxArgument<string> argOpt = new(ParameterType.Key);
            // GetCurrent().Name is read the same way, keeping the hint in step with the get-active
            // command.
            argOpt.Description += $" Run the command '{GetCurrent().Name}' to retrieve a list of any " +
                $"non-default global settings.";
            argOpt.AddCompletions(ctx =>
            {
                List<string> completions = new();

                // .Result blocks until the cluster data task finishes, because the completion
                // callback is synchronous.
                var keys = ClusterData.Vhosts.Result.globalsettings.Keys;

                foreach (var key in keys)
                {
                    completions.Add(key);
                }

                return completions;
            });

            cmd.Add(argOpt);

            cmd.SetHandler(name => cmd.Run(new[] { name }), argOpt);
            return cmd;
        }
        #endregion
    }
}
