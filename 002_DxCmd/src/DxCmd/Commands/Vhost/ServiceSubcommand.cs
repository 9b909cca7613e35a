/*
 * Builds the vhost "service" command tree, in which most members are factories that each create a
 * DxCommand, attach options and validators, and set a handler that passes the parsed values to
 * cmd.Run in a fixed positional order. The start, stop, get, remove and registry actions share
 * CreateServiceCommand, which derives a default description and command name from the action
 * string and chooses a handler by switch. Set-dependency builds a parent identity and joins the
 * child identities into one comma-separated string before running.
 */
using DxCmd.Commands.Policy;
using System;
using System.Linq;

namespace DxCmd.Commands.Vhost
{
    internal class ServiceSubcommand : Subcommand
    {
        /// <summary>
        /// Registers the factories in the order listed and gives this subcommand the alias "svc".
        /// </summary>
        internal ServiceSubcommand()
            : base(ParameterType.Service.ToHelpString(), "Add, update, and remove services.", ["svc"])
        {
            AddRange(
                Add,
                GetServices,
                SetDependency,
                AddRegistry,
                Get,
                Remove,
                RemoveRegistry,
                Start,
                Stop,
                SetScript,
                SetDescription,
                ClearScript,
                Rehost,
                PolicySubcommand);
        }

        [Products(Product.DxEnterprise)]
        static DxCommand Add()
        {
            var(cmd, name, vhost) = Shared.CreateOptTuple(
                "add",
                "Add a service to a " + Context.Keyword.Vhost + ".",
                new[] { "add-service" },
                ParameterType.Service,
                ParameterType.Vhost,
                false);

            // Appends to the description supplied by the shared builder instead of replacing it.
            name.Description += " To get a list of services available for a " + Context.Keyword.Vhost + ", run 'vhost service get-all'.";
            vhost.EnableDxCompletions();

            var desc = new DxOption<string>(ParameterType.Description, null, ParameterType.Service.ToHelpString(), dxAlwaysAddOption: true);
            var assumeName = new DxOption<bool>(
                ParameterType.Use,
                "Run this service under the " + Context.Keyword.Vhost + "'s name.",
                null, false, "--use-vhost-name");

            cmd.AddRange(name, vhost, desc, assumeName);

            // Run receives vhost before name, and the flag becomes the text "True" or "False"
            // through bool.ToString.
            cmd.SetHandler(
                (string name, string vhost, string desc, bool assumeName) =>
                    cmd.Run(vhost, name, desc, assumeName.ToString()),
                name, vhost, desc, assumeName);

            return cmd;
        }

        [Products(Product.DxEnterprise)]
        static DxCommand GetServices()
        {
            var(cmd, name) = Shared.CreateArgTuple(
                "get-services",
                "Get a list of available services for a " + Context.Keyword.Vhost + ".",
                new[] { "vhost-get-services" },
                ParameterType.Vhost,
                true,
                envVar: Context.Keyword.VhostCommand.ToUpper().Replace("-", "_") + "_NAME");

            var fmt = new DxOption<MessageFormat>(Utils.GetAllFormats());

            cmd.Add(name);
            cmd.Add(fmt);

            // Run receives the format first and the vhost name second.
            cmd.SetHandler(
                (name, format) => cmd.Run(format, name),
                name, fmt);

            return cmd;
        }

        [Products(Product.DxEnterprise)]
        static DxCommand SetDependency()
        {
            var(cmd, name) = Shared.CreateOptTuple(
                "set-dependency",
                "Set the startup dependencies for an application or serivce.",
                new[] { "set-depends" }, ParameterType.Vhost, true);

            // These four types are the only ones accepted as a parent, and they are also listed in
            // the help text and offered as completions.
            ParameterType[] appObjects = { ParameterType.Docker, ParameterType.FileShare, ParameterType.Instance, ParameterType.Service };

            var parentTypeOpt = new DxOption<ParameterType>(
                ParameterType.Type,
                desc: "The object type of the parent application or service. Acceptable values: "
                    + string.Join(", ", appObjects),
                alias: "--parent-type")
            {
                IsRequired = true
            };

            parentTypeOpt.AddCompletions(appObjects.Select(o => o.ToString()).ToArray());

            // Rejects any parsed type outside appObjects, and quotes the first raw token in the
            // error.
            parentTypeOpt.AddValidator(result =>
            {
                var input = result.GetValue(parentTypeOpt);

                if (!appObjects.Any(o => o == input))
                    result.ErrorMessage = $"'{result.Tokens[0].Value}' is an invalid parent type. Must be one of {string.Join(", ", appObjects)}.";
            });

            // The custom parser prefixes the uppercased token with the identity of the selected
            // parent type, so "web" becomes that identity followed by "WEB"; it reads
            // parentTypeOpt, which is why both options are required.
            var parentOpt = new DxOption<string>(
                ParameterType.Parent,
                result => result.GetValue(parentTypeOpt).ToAppIdentity() + result.Tokens[0].Value.ToUpper(),
                desc: "The name of the parent application. Specifying the parent without child options will clear this application's dependencies.")
            {
                IsRequired = true
            };

            // Checks the second colon-separated segment of the parsed parent value against the
            // completion list for the chosen parent type.
            parentOpt.AddValidator(result => Shared.Validate(
                result,
                result.Option.Arity.MaximumNumberOfValues,
                false,
                "option",
                new System.Collections.Generic.List<string> { result.GetValueOrDefault<string>()?.Split(':')[1] ?? throw new NullReferenceException() },
                CompletionParser.GetCompletionList(result.GetValue(parentTypeOpt))));

            string GetDesc(ParameterType obj) => "The names of one or more child " + obj.ToHelpString() + "s the parent depends on.";

            // Each child option is a list of names passed through Shared.RemoveCommas and offers
            // completions.
            var dockerOpt = new DxOption<System.Collections.Generic.List<string>>(ParameterType.Docker, ar => Shared.RemoveCommas(ar), desc: GetDesc(ParameterType.Docker));
            var instanceOpt = new DxOption<System.Collections.Generic.List<string>>(ParameterType.Instance, ar => Shared.RemoveCommas(ar), desc: GetDesc(ParameterType.Instance));
            var shareOpt = new DxOption<System.Collections.Generic.List<string>>(ParameterType.FileShare, ar => Shared.RemoveCommas(ar), desc: GetDesc(ParameterType.FileShare));
            var serviceOpt = new DxOption<System.Collections.Generic.List<string>>(ParameterType.Service, ar => Shared.RemoveCommas(ar), desc: GetDesc(ParameterType.Service));

            dockerOpt.EnableDxCompletions();
            instanceOpt.EnableDxCompletions();
            shareOpt.EnableDxCompletions();
            serviceOpt.EnableDxCompletions();

            cmd.AddRange(name, parentTypeOpt, parentOpt, dockerOpt, instanceOpt, shareOpt, serviceOpt);

            // parentTypeOpt is not a handler argument because its value is already folded into the
            // parsed parent.
            cmd.SetHandler(
                (vhost, parent, dockers, instances, shares, services) =>
                {
                    // Each child list is mapped to identities of its own type and comma-joined, so
                    // an empty list yields an empty string.
                    var deps = new[]
                    {
                        string.Join(",", dockers.Select(s => ParameterType.Docker.ToAppIdentity(s))),
                        string.Join(",", instances.Select(s => ParameterType.Instance.ToAppIdentity(s))),
                        string.Join(",", shares.Select(s => ParameterType.FileShare.ToAppIdentity(s))),
                        string.Join(",", services.Select(s => ParameterType.Service.ToAppIdentity(s)))
                    };

                    // Dropping empty groups keeps stray commas out; with docker ["a"] and service
                    // ["b"] the result is identity(a) + "," + identity(b), and with no children an
                    // empty string is sent, which the parent option's help says clears the
                    // dependencies.
                    return cmd.Run(vhost, parent, string.Join(",", deps.Where(s => !string.IsNullOrEmpty(s))));
                },
                name, parentOpt, dockerOpt, instanceOpt, shareOpt, serviceOpt);

            return cmd;
        }

        [Products(Product.DxEnterprise)]
        static DxCommand AddRegistry()
        {
            // Gives an explicit command name, because the default would be "add-registry-service".
            return CreateServiceCommand(
                "add-registry",
                "Add registry management to a virtualized service.",
                new[] { "add-service-registry" }
            );
        }

        [Products(Product.DxEnterprise)]
        static DxCommand Get()
        {
            // Only the description is given, so the command name defaults to "get-service-detail".
            return CreateServiceCommand("get", "Get the details of a monitored service.");
        }

        [Products(Product.DxEnterprise)]
        static DxCommand Remove()
        {
            // Relies on the defaults: "Remove a service from a " plus the vhost keyword, and
            // "remove-service".
            return CreateServiceCommand("remove");
        }

        [Products(Product.DxEnterprise)]
        static DxCommand RemoveRegistry()
        {
            return CreateServiceCommand(
                "remove-registry",
                "Remove registry management from a virtualized service.",
                new[] { "remove-service-registry" }
            );
        }

        [Products(Product.DxEnterprise)]
        static DxCommand Start()
        {
            // Relies on the defaults "Start a service." and "start-service".
            return CreateServiceCommand("start");
        }

        [Products(Product.DxEnterprise)]
        static DxCommand Stop()
        {
            return CreateServiceCommand("stop");
        }

        [Products(Product.DxEnterprise)]
        static DxCommand SetScript()
        {
            // Set-script, set-description, clear-script and rehost come from shared builders
            // parameterized by the service type.
            return Shared.CreateSetScriptCommand(ParameterType.Service);
        }

        [Products(Product.DxEnterprise)]
        static DxCommand SetDescription()
        {
            return Shared.CreateSetDescriptionCommand(ParameterType.Service);
        }

        [Products(Product.DxEnterprise)]
        static DxCommand ClearScript()
        {
            return Shared.CreateClearScriptCommand(ParameterType.Service);
        }

        [Products(Product.DxEnterprise)]
        static DxCommand Rehost()
        {
            return Shared.CreateRehostCommand(ParameterType.Service);
        }

        [Products(Product.DxEnterprise)]
        static Subcommand PolicySubcommand()
        {
            // The global:: qualification is needed because inside this class the name
            // PolicySubcommand refers to this method rather than the type.
            return new global::DxCmd.Commands.Policy.PolicySubcommand(ParameterType.Service);
        }

        static DxCommand CreateServiceCommand(string action, string description = null, string[] dxComCommand = null)
        {
            // Only "remove" gets the vhost phrase, so "stop" yields "Stop a service." and "remove"
            // yields "Remove a service from a " plus the keyword.
            description ??= action.Capitalize() + " a service" + (action == "remove" ? " from a " + Context.Keyword.Vhost : "") + ".";
            // Only "get" gets the "-detail" suffix, so "start" becomes "start-service" and "get"
            // becomes "get-service-detail".
            dxComCommand ??= new[] { action + "-service" + (action == "get" ? "-detail" : "") };

            var(cmd, name, vhost) = Shared.CreateOptTuple(
                action,
                description,
                dxComCommand,
                ParameterType.Service,
                ParameterType.Vhost,
                true);

            // Unlike Add, the shared options are attached here before any action-specific option.
            cmd.Add(name);
            cmd.Add(vhost);

            // The action string picks both the extra options and the argument order for Run;
            // actions other than get and add-registry take only name and vhost.
            switch (action)
            {
                case "get":
                    // Get adds an output format, which Run receives ahead of vhost and name.
                    var fmt = new DxOption<MessageFormat>(Utils.GetAllFormats());
                    cmd.Add(fmt);

                    cmd.SetHandler(
                        (name, vhost, format) => cmd.Run(format, vhost, name),
                        name, vhost, fmt);
                    break;
                case "add-registry":
                    // Both paths use ParameterType.Path, so they are told apart by their
                    // --key-path and --backup-path aliases, and both are required.
                    var key = new DxOption<string>(ParameterType.Path, "The full path to the registry key.", null, false, "--key-path") { IsRequired = true };
                    var backup = new DxOption<string>(ParameterType.Path, "The full path where the service key will be backed up. It is recommended to locate this path on a shared volume of the " + Context.Keyword.Vhost + ".", null, false, "--backup-path") { IsRequired = true };

                    cmd.Add(key);
                    cmd.Add(backup);

                    // Run receives vhost, name, key path and backup path in that order.
                    cmd.SetHandler(
                        (name, vhost, key, backup) => cmd.Run(vhost, name, key, backup),
                        name, vhost, key, backup);
                    break;
                default:
                    // Start, stop, remove and remove-registry end up here and pass vhost before
                    // name.
                    cmd.SetHandler((name, vhost) => cmd.Run(vhost, name), name, vhost);
                    break;
            }

            return cmd;
        }
    }
}
