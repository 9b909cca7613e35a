/*
 * Defines the listener set and clear subcommands for an availability group on a vhost. Set passes
 * the vhost, the group name and the given port to cmd.Run. Clear reads the group's stored listener
 * port from ClusterData and passes that instead, so it takes no port option.
 */
using System;
using System.CommandLine;
using System.Threading.Tasks;
using static DxCmd.Utils;
using Context = DxCmd.Context<DxCmd.VhostKeyword>;

// ReSharper disable once CheckNamespace

namespace DxCmd.Commands.Vhost;

internal class ListenerSubcommand : Subcommand
{
	internal ListenerSubcommand() : base("listener", "Manage availability group listeners.")
	{
		AddRange(Set, Clear);
	}

	[Products(Product.DxEnterprise)]
	private static DxCommand Set()
	{
		var (cmd, nameOpt, vhostOpt) = Shared.CreateOptTuple("set", "Set the listener port for the availability group.",
			new[] { "add-ags-listener" }, ParameterType.AvailabilityGroup, ParameterType.Vhost, true);

		// FromRange limits the value to 1–65535, the range of TCP ports.
		var portOpt = new DxOption<int>(ParameterType.Port, null, "availability group listener")
		{
			IsRequired = true
		}.FromRange(1, 65535);

		cmd.AddRange(nameOpt, vhostOpt, portOpt);
		cmd.SetHandler((name, vhost, port) =>
		{
			return cmd.Run(new[] { vhost, name, port.ToString() });
		}, nameOpt, vhostOpt, portOpt);

		return cmd;
	}

	[Products(Product.DxEnterprise)]
	private static DxCommand Clear()
	{
		var (cmd, nameOpt, vhostOpt) = Shared.CreateOptTuple("clear", "Clear the listener port for the availability group",
			new[] { "remove-ags-listener" }, ParameterType.AvailabilityGroup, ParameterType.Vhost, true);

		cmd.AddRange(nameOpt, vhostOpt);

		Func<string, string, Task<int>> handler = async (name, vhost) =>
		{
			// A failed vhost or group lookup writes an error and returns exit code 1 without
			// running the command.
			if (!(await ClusterData.Vhosts).TryGetVhost(vhost, out var rec) || rec == null)
			{
				WriteError($"Unable to retrieve {Context.Keyword.Vhost} record");
				return 1;
			}

			if (!rec.TryGetApplication<ObtaLio.DxVhostInfo.AgsRecord>(name, out var ags) || ags == null)
			{
				WriteError(
					$"Unable to retrieve availability group record '{name}' for {Context.Keyword.Vhost} {vhost}.");
				return 1;
			}

			// The stored port goes in third place, matching the argument order Set uses.
			var port = ags.ListenerPort;
			return await cmd.Run(new[] { vhost, name, port.ToString() });
		};
		cmd.SetHandler(handler, nameOpt, vhostOpt);


		return cmd;
	}
}
