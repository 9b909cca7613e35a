/*
 * Builds the disk volume subcommand from eleven command factories, all marked DxEnterprise. Each
 * factory declares its options or arguments, then a handler that turns parsed values into string
 * parameters for cmd.Run; create alone calls cmd.Invoke and prints the result itself. The create,
 * extend and shrink sizes are read as text and converted through ByteSizeBinder before being
 * written back into strings. Delete and format ask for confirmation unless the bypass flag is set,
 * and start and stop share one helper that differs only in the action word.
 */
using ObtaLio;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Threading.Tasks;

namespace DxCmd.Commands.Disk;

[SubcommandOf(typeof(DiskSubcommand))]
class VolumeSubcommand : Subcommand
{
    internal VolumeSubcommand() : base("volume", "Manage disk volumes.", new[] { "vol" })
    {
        AddRange(Create, Delete, Extend, Format, Get, GetDriveletters, SetLabel, Shrink, Start, Stop, SetMountpoint);
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Create()
    {
        var cmd = new DxCommand("create", "Create a volume on a managed disk.", new[] { "create-volume" });

        var labelArg = new DxOption<string>(ParameterType.DiskLabel) { IsRequired = true };
        labelArg.EnableDxCompletions(true, false, Utils._managedDiskFilter);

        var size = new DxOption<string>(ParameterType.Size, "The size of the new volume, in units such as B, Ki, MB, Gi, etc.") { IsRequired = true };

        cmd.Add(labelArg);
        cmd.Add(size);

        // The binder reads the size option's text into a ByteSize; the option itself is still
        // added above so the parser accepts it.
        var sizeBinder = new ByteSizeBinder(size);

        // Create works on Invoke's result instead of Run: a nonzero Status is returned after
        // printing Params[0] as the error, and on success Params[0] is printed as the new volume
        // ID.
        Func<string, ByteSize, Task<int>> h = async (label, size) =>
        {
            // Label and size travel as one comma-joined string, with ByteSize's own ToString
            // supplying the size part.
            var result = await cmd.Invoke($"{label},{size}");
            if (result.Status != 0)
            {
                Utils.WriteError(result.Params[0]);
                return result.Status;
            }

            Console.WriteLine($"Volume ID: {result.Params[0]}");
            Console.WriteLine("Command completed");
            return 0;
        };

        cmd.SetHandler(h, labelArg, sizeBinder);
        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Delete()
    {
        var cmd = new DxCommand("delete", "Delete a volume from a managed disk.", new[] { "delete-volume" });

        // Volume is a positional argument here, as in get, whereas the other volume commands take
        // it as a required option.
        var vol = new DxArgument<string>(ParameterType.Volume);
        vol.EnableDxCompletions(true, false, Utils._managedDiskFilter);

        var forceFlag = new DxOption<bool>(ParameterType.Bypass);

        cmd.Add(vol);
        cmd.Add(forceFlag);

        // The || short-circuits, so with the bypass flag set no prompt is shown; a false prompt
        // result returns 0 without calling Run.
        cmd.SetHandler((vol, bypass) =>
        {
            return
                bypass || Shared.Prompt("DANGER: This volume and its data will be destroyed by running this command.") ?
                    cmd.Run(vol) : Task.FromResult(0);
        }, vol, forceFlag);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Extend()
    {
        var cmd = new DxCommand("extend", "Extend a volume on a managed disk.", new[] { "extend-volume" });

        var volumeOption = new DxOption<string>(ParameterType.Volume, "The label or ID of the volume to extend.") { IsRequired = true };
        volumeOption.EnableDxCompletions(true, false, Utils._managedDiskFilter);

        var diskOption = new DxOption<string>(ParameterType.DiskLabel) { IsRequired = true };
        diskOption.EnableDxCompletions(true, false, Utils._managedDiskFilter);

        var sizeOption = new DxOption<string>(
            ParameterType.Size, "The size to extend the volume by, in units such as B, Ki, MB, Gi, etc.")
        { IsRequired = true };
        var sizeBinder = new ByteSizeBinder(sizeOption);

        cmd.AddRange(volumeOption, diskOption, sizeOption);

        // Disk and size share Run's second parameter as "disk,size", with the volume first.
        cmd.SetHandler((string v, string d, ByteSize s) => cmd.Run(v, $"{d},{s}"),
            volumeOption, diskOption, sizeBinder);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Format()
    {
        // These arrays feed both the help text and the completions of the file system and block
        // size options.
        string[] fileSystems = new[] { "FAT", "FAT32", "exFAT", "EXT3", "EXT4", "NTFS", "UDF", "ReFS", "XFS" };
        string[] blockSizes = new[] { "512", "1024", "2048", "4096", "8192", "16384", "32768", "65536" };

        var cmd = new DxCommand("format", "Format a volume on a managed disk.", new[] { "format-volume" });

        var args = new DxArgument<List<string>>(ParameterType.Options,
                "Optional parameters passed through to FORMAT.com. " +
                "A list of these parameters can be found on Microsoft docs.");
        // Zero or more lets format run with no pass-through parameters, in which case the final
        // Run value is an empty string.
        args.Arity = ArgumentArity.ZeroOrMore;

        var vol = new DxOption<string>(ParameterType.Volume) { IsRequired = true };
        vol.EnableDxCompletions(true, false, Utils._managedDiskFilter);

        var label = new DxOption<string>(ParameterType.VolumeLabel, "A label to assign to this volume.");

        var fs = new DxOption<string>(ParameterType.FileSystem, $"The type of file system for this volume. Acceptable values: {string.Join(", ", fileSystems)}");
        fs.AddCompletions(fileSystems);
        // EXT4 is used when no file system is given.
        fs.SetDefaultValue("EXT4");
        fs.AddGenericValidator();
        fs.ArgumentHelpName = "type";

        var blockSize = new DxOption<int>(
            ParameterType.Size, $"The block size of the volume, in bytes. Acceptable values: {string.Join(", ", blockSizes)}.",
            null, false, "--block-size");
        // Block size defaults to 4096; its completions are strings while the option itself parses
        // as int.
        blockSize.SetDefaultValue(4096);
        blockSize.AddCompletions(blockSizes);
        blockSize.AddGenericValidator();

        // The flag disables quick format, so the handler inverts it: omitting it passes "True" to
        // Run, giving it passes "False".
        var quickFormat = new DxOption<bool>(ParameterType.Disable, "Disable quick formatting.", null, false, "--disable-quick-format");
        var compression = new DxOption<bool>(ParameterType.Enable, "Enable volume compresssion.", null, false, "--enable-compression");

        var bypassPrompt = new DxOption<bool>(ParameterType.Bypass);

        cmd.Add(args);
        cmd.AddRange(vol, label, fs, blockSize, quickFormat, compression, bypassPrompt);

        cmd.SetHandler((List<string> args, string vol, string label, string fs, int blockSize, bool qf, bool comp, bool bypass) =>
        {
            if (!bypass && !Shared.Prompt("DANGER: Formatting will delete all data on this volume."))
                return Task.FromResult(0);

            // Run gets seven strings in this order: volume, file system, label (null when
            // omitted), block size, quick-format flag, compression flag, then the pass-through
            // parameters joined by spaces.
            return cmd.Run(vol, fs, label, blockSize.ToString(), (!qf).ToString(), comp.ToString(), string.Join(" ", args.ToArray()));
        }, args, vol, label, fs, blockSize, quickFormat, compression, bypassPrompt);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Get()
    {
        var cmd = new DxCommand("get", "Retrieve details for a managed volume.", new[] { "get-volume-detail" });

        var vol = new DxArgument<string>(ParameterType.Volume);
        vol.EnableDxCompletions(true, false, Utils._managedDiskFilter);

        var format = new DxOption<MessageFormat>(Utils.GetAllFormats());

        cmd.Add(vol);
        cmd.Add(format);

        // The format is passed ahead of the volume in this Run call.
        cmd.SetHandler((string vol, MessageFormat format) => cmd.Run(format, vol), vol, format);
        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand GetDriveletters()
    {
        var cmd = new DxCommand("get-driveletters", "Get a list of available drive letters for a volume or for the cluster.", new[] { "get-unused-driveletters" });

        var vol = new DxOption<string>(ParameterType.Volume);

        cmd.Add(vol);

        // An omitted or empty volume calls Run with no arguments, the cluster-wide case named in
        // the description; otherwise the volume is passed.
        cmd.SetHandler(
            (string vol) => string.IsNullOrEmpty(vol) ? cmd.Run() : cmd.Run(vol),
            vol);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand SetLabel()
    {
        var cmd = new DxCommand("set-label", "Set the label for a managed volume.", new[] { "set-volume-label" });

        var vol = new DxOption<string>(ParameterType.Volume) { IsRequired = true };
        vol.EnableDxCompletions(true, false, Utils._managedDiskFilter);

        var label = new DxOption<string>(ParameterType.VolumeLabel, "The new label for the volume.") { IsRequired = true };
        // The validator reads the first token and rejects empty labels and labels over 16
        // characters: "DataVolume01" (12 characters) passes, while a 17-character label fails with
        // the message below.
        label.AddValidator(result =>
        {
            string value = result.Tokens[0].Value;
            if (!string.IsNullOrEmpty(value) && value.Length <= 16)
            {
                return;
            }

            result.ErrorMessage = "Volume label must be 16 characters or less.";
        });

        cmd.Add(vol);
        cmd.Add(label);

        cmd.SetHandler((string vol, string label) => cmd.Run(vol, label), vol, label);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Shrink()
    {
        var cmd = new DxCommand("shrink", "Reduce the size of a managed volume.", new[] { "shrink-volume" });

        var vol = new DxOption<string>(ParameterType.Volume) { IsRequired = true };
        vol.EnableDxCompletions(true, false, Utils._managedDiskFilter);

        var size = new DxOption<string>(
            ParameterType.Size, "The size to reduce the volume by, in units such as B, Ki, MB, Gi, etc.")
        { IsRequired = true };

        cmd.Add(vol);
        cmd.Add(size);
        // Binding goes through ByteSizeBinder, and Run receives the ByteSize's ToString text.
        var sizeBinder = new ByteSizeBinder(size);

        cmd.SetHandler((string vol, ByteSize size) => cmd.Run(vol, size.ToString()), vol, sizeBinder);
        return cmd;
    }

    /// <summary>
    /// Start and stop differ only in the action word handed to CreateVolumeBaseCommand.
    /// </summary>
    [Products(Product.DxEnterprise)]
    static DxCommand Start() => CreateVolumeBaseCommand("start");

    [Products(Product.DxEnterprise)]
    static DxCommand Stop() => CreateVolumeBaseCommand("stop");

    [Products(Product.DxEnterprise)]
    static DxCommand SetMountpoint()
    {
        var cmd = new DxCommand("set-mountpoint", "Set a managed volume's mountpoint to a drive letter or folder path.", new[] { "set-mountpoint" });

        var vol = new DxOption<string>(ParameterType.Volume) { IsRequired = true };
        vol.EnableDxCompletions(true, false, Utils._managedDiskFilter);

        var dir = new DxOption<string>(ParameterType.Path,
            "The abosolute path to a folder name or mount path, or a drive letter (Windows only) for the volume."
        ) { IsRequired = true };

        cmd.Add(vol);
        cmd.Add(dir);

        cmd.SetHandler((string vol, string dir) => cmd.Run(vol, dir), vol, dir);
        return cmd;
    }

    /// <summary>
    /// Builds a command named after the action: "start" yields command start, the name start-volume
    /// in its list, and help text "Start a managed volume on a" followed by the node help string;
    /// volume and node are both required and go to Run in that order.
    /// </summary>
    static DxCommand CreateVolumeBaseCommand(string action)
    {
        var cmd = new DxCommand(action, $"{action.Capitalize()} a managed volume on a {ParameterType.Node.ToHelpString()}.", new[] { $"{action}-volume" });

        var vol = new DxOption<string>(ParameterType.Volume) { IsRequired = true };
        vol.EnableDxCompletions(true, false, Utils._managedDiskFilter);

        var node = new DxOption<string>(ParameterType.Node) { IsRequired = true };
        node.EnableDxCompletions();

        cmd.Add(vol);
        cmd.Add(node);

        cmd.SetHandler((string vol, string node) => cmd.Run(vol, node), vol, node);
        return cmd;
    }
}
