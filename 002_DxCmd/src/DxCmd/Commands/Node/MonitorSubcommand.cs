/*
 * Creates the monitor group's get and reload commands from one factory. Each command lists one
 * message per application type, in the same order as the type values. The handler picks a message
 * by the type's position in that list and turns the monitor option into an internal monitor name
 * before running.
 */
using ObtaLio;
using System.CommandLine;

namespace DxCmd.Commands.Node;

class MonitorSubcommand : Subcommand
{
	public MonitorSubcommand() : base("monitor", $"Managed monitored applications on a {Context.Keyword.Node}.", new[] { "mon" })
	{
		AddRange(new Func<Subcommand>[] { Get, Reload });
	}

	[Products(Product.DxEnterprise)]
	private static DxCommand Reload() => CreateMonitorCommand("reload");

	[Products(Product.DxEnterprise)]
	private static DxCommand Get() => CreateMonitorCommand("get");


	private static DxCommand CreateMonitorCommand(string action)
	{
		var commands = new List<string>();
		var types = new string[] { "all", "docker", "instance", "service", "share" };
		var monitors = new string[] { "health", "registry" };

		foreach (var t in types)
		{
			// With action "get", "instance" gives "get-monitored-instances" and "all" gives
			// "get-monitored-apps", so index 0 is always the all-apps message.
			commands.Add(action + "-monitored-" + (t == "all" ? "app" : t) + "s");
		}

		var cmd = new DxCommand(action, $"{action.Capitalize()} monitored applications on a {ParameterType.Node.ToHelpString()}.", commands.ToArray());

		var optNode = new DxOption<string>(ParameterType.Node, null, null, true);
		optNode.Description += $" If no {Context.Keyword.Node} name is provided, the command will {action} the monitors " +
		$"for the currently-connected {Context.Keyword.Node}.";

		optNode.EnableDxCompletions();

		var optType = new DxOption<string>(ParameterType.Service, $"The type of application to {action}. To {action} monitors for all apps, " +
			$"omit this option. Acceptable values: {string.Join(", ", types)}");

		// Defaults to "all", so omitting --type selects index 0.
		optType.SetDefaultValue(types[0]);
		optType.AddCompletions(types);
		optType.AddGenericValidator();


		var optFormat = new DxOption<MessageFormat>(Utils.GetAllFormats());
		var optMonitor = new DxOption<string>(ParameterType.Monitor, $"The type of monitor to {action} for the application. Omitting this option " +
			$"will {action} all monitors for the app. Note that 'docker' and 'share' do not have registry monitors. " +
			$"Acceptable values: {string.Join(", ", monitors)}");

		optMonitor.AddCompletions(monitors);
		optMonitor.AddGenericValidator();

		cmd.AddRange(new IParameter[] { optNode, optType, optMonitor });
		// Only get exposes an output format; reload is built without it.
		if (action.Equals("get"))
		{
			cmd.Add(optFormat);
		}

		cmd.SetHandler((name, service, monitor, format) =>
		{
			int index = 0;
			if (!service.Equals("all", StringComparison.OrdinalIgnoreCase))
			{
				// Matches by substring, e.g. "docker" finds "get-monitored-dockers" at index 1.
				index = commands.FindIndex(a => a.Contains(service.ToLower()));
			}

			if (!string.IsNullOrEmpty(monitor))
			{
				// Translates the user-facing monitor names into the internal names the node
				// expects; any other value passes through unchanged.
				if (monitor.Equals("health", StringComparison.OrdinalIgnoreCase))
				{
					monitor = "DxHealthMonitor";
				}
				else if (monitor.Equals("registry", StringComparison.OrdinalIgnoreCase))
				{
					monitor = "DxRegMonitor";
				}
				return cmd.Run(format, index, name, monitor);
			}
			else
			{
				return cmd.Run(format, index, name);
			}
		}, optNode, optType, optMonitor, optFormat);

		return cmd;
	}
}
