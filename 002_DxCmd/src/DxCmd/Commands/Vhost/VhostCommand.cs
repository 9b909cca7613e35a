/*
 * Builds two groups of command-line subcommands for a vhost. One edits, starts and stops the
 * vhost's diskgroup; the other creates and manages Docker containers attached to it. Each private
 * static factory returns a DxCommand, or a nested Subcommand, and the constructors register these
 * factories with AddRange. Each handler turns its parsed options into a flat list of strings for
 * cmd.Run. Adding or removing disks first fetches the current cluster disks through Connection, so
 * it sends the full resulting disk list rather than only the change.
 */
using ObtaLio;
using Newtonsoft.Json;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Collections.Concurrent;
using System.Xml;
using DxCmd.Commands.Vhost;

namespace DxCmd.Commands.Vhost
{
    // vhost diskgroup
    internal class DiskgroupSubcommand : Subcommand
    {
        internal DiskgroupSubcommand() : base("diskgroup", $"Manage a {Context.Keyword.Vhost}'s diskgroup.", new string[] { "dg" })
        {
            // The factories are passed as method groups here, not called.
            AddRange(AdddDisk, RemoveDisk, Start, Stop);
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand AdddDisk() => CreateModifyDiskgroupCommand("add");

        [Products(Product.DxEnterprise)]
        private static DxCommand RemoveDisk() => CreateModifyDiskgroupCommand("remove");

        // enterprise only
        [Products(Product.DxEnterprise)]
        private static DxCommand Start()
        {
            string action = "start";

            DxCommand cmd = Shared.CreateOptCommand(action, $"Start a {Context.Keyword.Vhost} diskgroup on a {ParameterType.Node.ToHelpString()}.",
                new string[] { "vhost-start-diskgroup" }, ParameterType.Vhost, ParameterType.Node);

            return cmd;
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand Stop()
        {
            string action = "stop";

            // Unlike Start, this takes only the vhost, built through CreateArgCommand, and has no
            // node parameter.
            DxCommand cmd = Shared.CreateArgCommand(action, $"Stop a {Context.Keyword.Vhost} diskgroup on a {ParameterType.Node.ToHelpString()}.",
                new string[] { "vhost-stop-diskgroup" }, ParameterType.Vhost);

            return cmd;
        }

        private static DxCommand CreateModifyDiskgroupCommand(string action)
        {
            // For example, "add" gives "add-disk" with the help text "add one or more disks to the
            // diskgroup."; "remove" gives "remove-disk" and uses "from".
            string dxAction = action + "-disk";
            string helpText = action + " one or more disks " + (action == "add" ? "to" : "from") + " the diskgroup.";

            (DxCommand cmd, DxOption<string> vhostOpt) = Shared.CreateOptTuple(dxAction,helpText, new string[] { "vhost-set-diskgroup" }, ParameterType.Vhost);

            DxOption<List<string>> diskOpt = new DxOption<List<string>>(ParameterType.DiskLabel, ar => Shared.RemoveCommas(ar));

            diskOpt.EnableDxCompletions(true, false, Utils._managedDiskFilter);

            // At least one disk label must be given; the handler treats the list as the disks to
            // add or to drop.
            diskOpt.IsRequired = true;

            cmd.AddRange(vhostOpt, diskOpt);

            // The handler always sends the complete set of disks the diskgroup should end up with,
            // not just the ones the user typed.
            var handler = async (string name, List<string> disks) =>
            {
                StringComparison sc = StringComparison.OrdinalIgnoreCase;

                // Get a diskgroup for the given vhost
                var vhostDisks = await GetDiskgroup(name);

                // If an issue occurred in getting the list of disks
                if (vhostDisks == null) 
                { 
                    // GetDiskgroup returns null only after it has already written the error, so
                    // this just sets exit code 1.
                    return 1;
                }

                // If adding, append the disks already in the diskgroup
                if (action.Equals("add"))
                {
                    // With existing pairs (g1,L1) and (g2,L2) and user input "d3", disks becomes
                    // [d3, g1, g2]. The existing disks are added by GUID, while user entries stay
                    // exactly as typed.
                    disks.AddRange(vhostDisks.Select(g => g.Item1));
                }
                else
                {
                    // Keeps each existing disk whose GUID and label both fail to match every user
                    // entry, ignoring case. For example, with (g1,L1), (g2,L2) and input "l2", the
                    // result is [g1]. User entries that match nothing have no effect.
                    disks = vhostDisks.Where(g => !disks.Any(d => d.Equals(g.Item1, sc) || d.Equals(g.Item2, sc))).Select(s => s.Item1).ToList();
                }

                // The vhost name is followed by the disks joined with '|', for example "g1|g2".
                return await cmd.Run(new string[] { name, string.Join('|', disks) });
            };

            cmd.SetHandler(handler, vhostOpt, diskOpt);

            return cmd;
        }

        /// <summary>
        /// Returns null when the cluster query fails. Returns an empty list when no diskgroup
        /// record exists for the vhost. Otherwise it returns one (DiskId string, Label) pair per
        /// disk.
        /// </summary>
        private static async Task<List<(string, string)>> GetDiskgroup(string vhost)
        {
            List<(string, string)> diskList = null;

            var response = await Connection.InvokeMessage("get-cluster-disks");
            if (response.Status != 0)
            {
                // On a nonzero status the first parameter is written out as the error text.
                Utils.WriteError(response.Params[0]);
                return diskList;
            }

            XmlDocument xmlDoc = new XmlDocument();
            // On success the first reply parameter holds the storage description as XML.
            xmlDoc.LoadXml(response.Params[0]);

            DxStorInfo storInfo = DxStorInfo.Load(xmlDoc);

            diskList = new List<(string GuidStr, string Label)>();

            // Diskgroups are looked up under the key "VHOST:" followed by the vhost name.
            if (storInfo.TryGetDiskGroup("VHOST:" + vhost, out DxStorInfo.DiskGroupRecord disks) && disks != null)
            {
                foreach (var disk in disks.Disks)
                {
                    diskList.Add((disk.DiskId.ToString(), disk.Label));
                }
            }

            return diskList;
        }
    }

    // vhost: Docker container command and subcommands
    internal class DockerSubcommand : Subcommand
    {
        /// <summary>
        /// The subcommand name is the Docker help string in lower case.
        /// </summary>
        internal DockerSubcommand() : base(ParameterType.Docker.ToHelpString().ToLower(), "Create and manage container applications.", null)
        {
            AddRange(Create, GetImages, Get, Delete, SetImage, Start, Stop, SetDescription, SetScript, ClearScript, Rehost, PolicySubcommand);
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand Create()
        {
            string action = "create";

            DxCommand cmd = new DxCommand(action, $"Create a {ParameterType.Docker.ToHelpString()} managed by {Context.Keyword.Product}.", "add-docker");

            DxArgument<List<string>> rawDockerOptions = new DxArgument<List<string>>(ParameterType.Options, "Additional options to pass into the 'docker run' command, using Docker's own syntax. NOTE: Use '--hostname' instead of '-h' to specify the container hostname.");
            // Any number of trailing tokens is accepted, including none, and all of them are
            // collected into one list.
            rawDockerOptions.Arity = ArgumentArity.ZeroOrMore;

            DxOption<string> nameOpt = new DxOption<string>(ParameterType.Docker, $"The name of this {ParameterType.Docker.ToHelpString()} in {Context.Keyword.Product}'s configuration and in Docker.", null, true);
            nameOpt.IsRequired = true;

            DxOption<string> vhostOpt = new DxOption<string>(ParameterType.Vhost, $"The name of the {Context.Keyword.Vhost} this {ParameterType.Docker.ToHelpString()} will belong to.");

            vhostOpt.EnableDxCompletions();

            vhostOpt.IsRequired = true;

            DxOption<string> imageOpt = new DxOption<string>(ParameterType.Image, $"The entire name, name and tag, or hash of the image.");
            imageOpt.IsRequired = true;

            cmd.Add(rawDockerOptions);

            cmd.AddRange(nameOpt, vhostOpt, imageOpt);

            // Parameters are sent in this order: vhost, name, one entry per docker flag, then the
            // image.
            var handler = (List<string> dArgs, string name, string vhost, string image) =>
            {
                // Setup the parameters in a flat list. Vhost, then name, then the user's docker options.
                List<string> runParams = new List<string>() { vhost, name};

                // len is the index of the last token, so the lookahead at i + 1 stays in range.
                int len = dArgs.Count - 1;
                // Format each docker parameter and value with 'enc' + 'is_password_param'
                for (int i = 0; i < dArgs.Count; i++)
                {
                    // Only tokens that start with "-" create entries. A token without a dash is
                    // used only as the value of the flag before it; one that follows no flag is
                    // dropped.
                    if (dArgs[i].StartsWith("-"))
                    {
                        // For example, ["--hostname","web","-d"] yields "--hostname|<url-encoded
                        // encrypted web>|True" and then "-d||False", because a bool concatenates
                        // as "True" or "False".
                        if (i < len && !dArgs[i + 1].StartsWith("-"))
                        {
                            // Encrypt the value
                            runParams.Add(dArgs[i] + "|" + System.Net.WebUtility.UrlEncode(Utils.EncryptPassword(dArgs[i + 1], true)) + "|" + true);
                        }
                        else
                        {
                            runParams.Add(dArgs[i] + "||" + false);
                        }
                    }
                }

                // The image is appended last in the same flag|value|flag triple form, left
                // unencrypted.
                runParams.Add("-image|" + image + "|False");

                return cmd.Run(runParams);
            };

            cmd.SetHandler(handler, rawDockerOptions, nameOpt, vhostOpt, imageOpt);

            return cmd;
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand GetImages()
        {
            string action = "get-images";

            DxCommand cmd = new DxCommand(action, $"Get a list of container images for a {Context.Keyword.Vhost} or {Context.Keyword.Cluster}-wide.",
                new string[] { "cluster-get-docker-images", "vhost-get-docker-images" });

            DxOption<string> nameOpt = new DxOption<string>(ParameterType.Vhost);

            nameOpt.EnableDxCompletions();
            DxOption<MessageFormat> fmtOpt = new DxOption<MessageFormat>(Utils.GetAllFormats());

            cmd.Add(nameOpt);
            cmd.Add(fmtOpt);

            var handler = (string name, MessageFormat format) =>
            {
                // The second argument is 1 when a vhost name was given and 0 otherwise. Per the
                // description, an absent name means cluster-wide; the name is passed even when it
                // is null or empty.
                return cmd.Run(format, !string.IsNullOrEmpty(name) ? 1 : 0, new string[] { name });
            };

            cmd.SetHandler(handler, nameOpt, fmtOpt);

            return cmd;    
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand Get()
        {
            return CreateDockerCommand("get");
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand Delete()
        {
            return CreateDockerCommand("delete");
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand SetImage()
        {
            return CreateDockerCommand("set-image", $"Set a {ParameterType.Docker.ToHelpString()} to use a different image.", new string[] { "vhost-set-docker-image" });
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand Start()
        {
            return CreateDockerCommand("start");
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand Stop()
        {
            return CreateDockerCommand("stop");
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand SetDescription()
        {
            return Shared.CreateSetDescriptionCommand(ParameterType.Docker);
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand SetScript()
        {
            return Shared.CreateSetScriptCommand(ParameterType.Docker);
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand ClearScript()
        {
            return Shared.CreateClearScriptCommand(ParameterType.Docker);
        }

        [Products(Product.DxEnterprise)]
        private static DxCommand Rehost()
        {
            return Shared.CreateRehostCommand(ParameterType.Docker);
        }

        [Products(Product.DxEnterprise)]
        private static Subcommand PolicySubcommand()
        {
            // The policy commands are nested as their own subcommand, set up for the Docker
            // parameter type.
            return new Policy.PolicySubcommand(ParameterType.Docker);
        }

        private static DxCommand CreateDockerCommand(string action, string? desc = null, string[]? dxComCommand = null)
        {
            // The default text is built only when none is supplied; for "get" it inserts "the
            // details of " before "a".
            desc ??= $"{action.Capitalize()} {(action == "get" ? "the details of " : "")}a {ParameterType.Docker.ToHelpString()} managed by {Context.Keyword.Product}.";
            // The default message name is "remove-docker" for "delete", "get-docker-detail" for
            // "get", and action + "-docker" for others such as "start-docker".
            dxComCommand ??= new string[] { (action == "delete" ? "remove" : action) + "-docker" + (action == "get" ? "-detail" : "") };

            (DxCommand cmd, DxOption<string> nameOpt, DxOption<string> vhostOpt) = Shared.CreateOptTuple(action, desc, dxComCommand, ParameterType.Docker, ParameterType.Vhost);

            // CreateOptTuple returns the options without attaching them, so they are added here
            // before any handler binds to them.
            cmd.Add(nameOpt);
            cmd.Add(vhostOpt);

            switch (action)
            {
                case "get":
                    var getHandler = (string name, string vhost) =>
                    {
                        // The details are always requested as XML, and no format option is
                        // offered.
                        return cmd.Run(MessageFormat.Xml, new string[] { vhost, name });
                    };

                    cmd.SetHandler(getHandler, nameOpt, vhostOpt);

                    break;
                case "set-image":
                    // Only set-image needs a third value, so its required image option is created
                    // inside this case.
                    DxOption<string> imgOpt = new DxOption<string>(ParameterType.Image, "The name or ID of the container image.");

                    imgOpt.IsRequired = true;

                    cmd.Add(imgOpt);

                    var setImgHandler = (string name, string vhost, string image) =>
                    {
                        return cmd.Run(new string[] { vhost, name, image });
                    };

                    cmd.SetHandler(setImgHandler, nameOpt, vhostOpt, imgOpt);

                    break;
                // start, stop, and delete
                default:
                    // Covers start, stop, delete and any other action not handled above; each
                    // sends the vhost, then the container name.
                    var defHandler = (string name, string vhost) =>
                    {
                        return cmd.Run(new string[] { vhost, name });
                    };

                    cmd.SetHandler(defHandler, nameOpt, vhostOpt);

                    break;
            }

            return cmd;
        }
    }
}
