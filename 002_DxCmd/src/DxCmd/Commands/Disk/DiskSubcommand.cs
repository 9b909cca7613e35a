/*
 * Builds the "disk" command group of a command-line tool on System.CommandLine. The constructor
 * registers a list of factory methods, and each factory builds one command with its options or
 * argument plus a handler that forwards the parsed values to that command's Run method. The clear,
 * clear-reservation and remove commands ask for confirmation unless the bypass flag is set, and
 * return 0 without running when the user declines. Commands built through
 * CreateFilteredDiskArgTuple take the disk label as a positional argument whose completions use
 * the managed-disk filter; the others take named options.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Completions;
using System.CommandLine.Parsing;
using System.ComponentModel.DataAnnotations;

namespace DxCmd.Commands.Disk;

class DiskSubcommand : Subcommand
{
    internal DiskSubcommand() : base("disk", "Manage disks and volumes.", null)
    {
        // Factories are passed as method groups, not instances. Because the array is typed
        // Func<Subcommand>, the DxCommand-returning methods convert only because DxCommand derives
        // from Subcommand. VolumeSubcommand adds a nested command group rather than a single
        // command.
        AddRange(new Func<Subcommand>[] {
            Add,
            Clear,
            GetManaged,
            Get,
            GetDetail,
            GetReservation,
            ClearReservation,
            GetScsiInfo,
            Remove,
            Rescan,
            SetLabel,
            Start,
            Stop,
            VolumeSubcommand
        });
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Add()
    {
        var cmd = new DxCommand("add", $"Place a disk under {Context.Keyword.Product} management.", "add-disk");

        var diskOpt = new DxOption<string>(ParameterType.Disk);
        // Completion here uses no filter, unlike the managed-disk label options and arguments
        // elsewhere in this class, because this command places a disk under management.
        diskOpt.EnableDxCompletions(cluster: true, cache: false);
        diskOpt.IsRequired = true;

        var labelOpt = new DxOption<string>(ParameterType.DiskLabel, "The label to assign to the disk.");

        cmd.Add(diskOpt);
        cmd.Add(labelOpt);

        // The handler's parameters bind in the order of the trailing option list, so Run receives
        // the disk first and the label second; the label may be null because it is not required.
        cmd.SetHandler(async (i, l) => await cmd.Run(i, l), diskOpt, labelOpt);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Clear()
    {
        var (cmd, diskArg) = CreateFilteredDiskArgTuple("clear", "Clear a managed disk of partitions, volumes, and hidden sector information.", ["clean-disk"], ParameterType.DiskLabel);

        var bypassOpt = new DxOption<bool>(ParameterType.Bypass);

        cmd.Add(diskArg);
        cmd.Add(bypassOpt);

        // The || short-circuits, so with --bypass set no prompt is shown. Otherwise a declined
        // prompt makes the handler return 0 without calling Run.
        cmd.SetHandler(async (i, b) => (b || Shared.Prompt("DANGER: All volumes and data will be destroyed by running this command.")) ? await cmd.Run(i) : 0, diskArg, bypassOpt);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand GetManaged()
    {
        var name = "get-managed";

        // Built entirely by the constructor call: no options or handler are added here, unlike the
        // other commands.
        return new DxCommand(name, $"Get information on all disks managed by {Context.Keyword.Product}.", "get-cluster-disks", null, true, Utils.GetAllFormats());
    }

    [Products(Product.DxEnterprise)]
    static DxCommand GetDetail()
    {
        var name = "get-detail";

        var cmd = new DxCommand(name, $"Get the details for a disk visible to a {Context.Keyword.Node}.", ["get-disk-detail"]);

        DxOption<string> diskOpt = new (ParameterType.Disk);
        diskOpt.EnableDxCompletions(cluster: true, cache: false);
        diskOpt.IsRequired = true;

        var formatOpt = new DxOption<MessageFormat>(Utils.GetAllFormats());

        cmd.AddRange([diskOpt, formatOpt]);

        // The argument order is swapped relative to the option list: format is passed to Run
        // before the disk id.
        cmd.SetHandler(async (id, format) => await cmd.Run(format, id), diskOpt, formatOpt);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Get()
    {
        var name = "get";

        var cmd = new DxCommand(name, $"Get information on disks visible to the {Context.Keyword.Cluster}.", ["get-disks"]);

        var nodesOpt = new DxOption<List<string>>(ParameterType.Node, ar => Shared.RemoveCommas(ar));
        nodesOpt.EnableDxCompletions(cluster: true, cache: false);

        var formatOpt = new DxOption<MessageFormat>(Utils.GetAllFormats());

        cmd.Add(nodesOpt);
        cmd.Add(formatOpt);

        // Several node names are joined into one comma-separated value, e.g. ["n1", "n2"] becomes
        // "n1,n2". With an empty list, only the format is passed to Run.
        cmd.SetHandler(async (List<string> names, MessageFormat format) => (names.Count > 0) ? await cmd.Run(format, string.Join(",", names)) : await cmd.Run(format), nodesOpt, formatOpt);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand GetReservation()
    {
        var (cmd, labelArg) = CreateFilteredDiskArgTuple("get-reservation", "Get reservation information for a managed disk.", ["get-reservation"], ParameterType.DiskLabel);

        var formatOpt = new DxOption<MessageFormat>(Utils.GetAllFormats());

        cmd.Add(labelArg);
        cmd.Add(formatOpt);

        // As in get-detail, the format goes to Run ahead of the label.
        cmd.SetHandler(async (l, f) => await cmd.Run(f, l), labelArg, formatOpt);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand ClearReservation()
    {
        var (cmd, diskArg) = CreateFilteredDiskArgTuple(
            "clear-reservation",
            "Clear all SCSI-3 persistent reservations for a managed disk.",
            ["clear-reservation"],
            ParameterType.DiskLabel
        );

        var bypassOpt = new DxOption<bool>(ParameterType.Bypass);

        cmd.Add(diskArg);
        cmd.Add(bypassOpt);

        cmd.SetHandler(async (l, b) => {
                var promptText = $"CAUTION: Clearing the reservation on a disk can cause data " +
                    $"corruption if the disk is accessible to {ParameterType.Node.ToHelpString()}s outside of the {Context.Keyword.Cluster}.";

                // The command runs only if bypass is set or the user accepts the prompt. The
                // prompt is skipped entirely when bypass is true.
                if (!b && !Shared.Prompt(promptText))
                {
                    return 0;
                }

                return await cmd.Run(l);
            },
            diskArg,
            bypassOpt
        );

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand GetScsiInfo()
    {
        var cmd = new DxCommand("get-scsidetail", "Get detailed information about SCSI Page 83 identifications and reservation state for a managed disk.", ["get-diskinfo"]);

        var diskOpt = new DxOption<string>(ParameterType.DiskLabel);
        // Label completions are filtered with Utils._managedDiskFilter, unlike the node option
        // below.
        diskOpt.EnableDxCompletions(cluster: true, cache: false, filter: Utils._managedDiskFilter);
        diskOpt.IsRequired = true;

        var nodeOpt = new DxOption<string>(ParameterType.Node);
        nodeOpt.EnableDxCompletions(cluster: true, cache: false);
        // Appends to the node option's existing help description instead of replacing it. The node
        // option is not marked required, so n may be absent when Run is called.
        nodeOpt.Description += $" If no name is provided, the command will return the SCSI details for the currently-connected {ParameterType.Node.ToHelpString()}.";

        cmd.Add(diskOpt);
        cmd.Add(nodeOpt);

        cmd.SetHandler(async (i, n) => await cmd.Run(i, n), diskOpt, nodeOpt);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Remove()
    {
        var name = "remove";
        
        var (cmd, diskArg) = CreateFilteredDiskArgTuple(name, $"Remove a disk from {Context.Keyword.Product} management.", ["remove-disk"], ParameterType.DiskLabel);

        var bypassOpt = new DxOption<bool>(ParameterType.Bypass);

        cmd.Add(diskArg);
        cmd.Add(bypassOpt);

        // Prompt is called without a message here, so whatever default text Shared.Prompt uses is
        // shown.
        cmd.SetHandler(async (i, b) => (b || Shared.Prompt()) ? await cmd.Run(i) : 0, diskArg, bypassOpt);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Rescan()
    {
        var (cmd, diskArg) = CreateFilteredDiskArgTuple("rescan", "Detect disk configuration changes and update stored information.", ["rescan-disk"], ParameterType.DiskLabel);

        cmd.Add(diskArg);

        cmd.SetHandler(async (i) => await cmd.Run(i), diskArg);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand SetLabel()
    {
        var cmd = new DxCommand("set-label", "Set the label for a managed disk.", ["update-disk"]);

        var diskOpt = new DxOption<string>(ParameterType.Disk);
        diskOpt.EnableDxCompletions(cluster: true, cache: false, filter: Utils._managedDiskFilter);

        var labelOpt = new DxOption<string>(ParameterType.DiskLabel, "The label for the disk.");

        // Both options are required, so the parser rejects a missing disk or label before the
        // handler runs.
        diskOpt.IsRequired = true;
        labelOpt.IsRequired = true;

        cmd.Add(diskOpt);
        cmd.Add(labelOpt);

        cmd.SetHandler(async (i, l) => await cmd.Run(i, l), diskOpt, labelOpt);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Start()
    {
        var cmd = new DxCommand("start", $"Start a managed disk on a {ParameterType.Node.ToHelpString()}.", ["start-disk"]);

        var diskOpt = new DxOption<string>(ParameterType.DiskLabel);
        var nodeOpt = new DxOption<string>(ParameterType.Node);

        diskOpt.EnableDxCompletions(cluster: true, cache: false, filter: Utils._managedDiskFilter);
        nodeOpt.EnableDxCompletions(cluster: true, cache: false);

        diskOpt.IsRequired = true;
        nodeOpt.IsRequired = true;

        cmd.Add(diskOpt);
        cmd.Add(nodeOpt);

        // Both options are required here, so Run always receives a label and a node.
        cmd.SetHandler(async (i, n) => await cmd.Run(i, n), diskOpt, nodeOpt);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Stop()
    {
        var cmd = new DxCommand("stop", $"Stop a managed disk on a {ParameterType.Node.ToHelpString()}.", ["stop-disk"]);

        // The positional argument is created directly rather than through
        // CreateFilteredDiskArgTuple, so EnableDxCompletions is called without the leading true
        // argument the helper passes.
        var diskArg = new DxArgument<string>(ParameterType.DiskLabel);
        diskArg.EnableDxCompletions(cluster: true, cache: false, filter: Utils._managedDiskFilter);

        cmd.Add(diskArg);

        cmd.SetHandler(async (i) => await cmd.Run(i), diskArg);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static Subcommand VolumeSubcommand()
    {
        return new VolumeSubcommand();
    }

    /// <summary>
    /// Creates the command and its positional argument through Shared.CreateArgTuple, then enables
    /// cluster completions limited by the managed-disk filter. The argument is returned but not
    /// attached, so each caller must add it to the command itself, as every caller in this class
    /// does.
    /// </summary>
    static (DxCommand, DxArgument<string>) CreateFilteredDiskArgTuple(string name, string description, string[] dxComCommand, ParameterType obj1, Product[]? appliesTo = null)
    {
        var (cmd, arg) = Shared.CreateArgTuple(name, description, dxComCommand, obj1, false);
        arg.EnableDxCompletions(true, cluster: true, cache: false, filter: Utils._managedDiskFilter);

        return (cmd, arg);
    }
}
