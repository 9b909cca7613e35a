/*
 * Builds the network command group: a per-node interface query, a hidden default that lists
 * interfaces for all nodes, and a command that sets a node's addresses. Get and Set hand their
 * parsed options directly to Run, and Set joins the address list into one argument.
 */
using ObtaLio;
using System.CommandLine;
using System.CommandLine.Parsing;

namespace DxCmd.Commands.Node;

class NetworkSubcommand : Subcommand
{
	public NetworkSubcommand() : base("network", $"Manage {Context.Keyword.Node} networks and interfaces.", new[] { "net" })
	{
		AddRange(new Func<Subcommand>[] { Get, List, Set });
	}

	[Products(Product.All)]
	private static DxCommand Get()
	{
		// Shared.CreateOptTuple returns the command together with its node option, which still has
		// to be added to the command here.
		var (cmd, optNode) = Shared.CreateOptTuple("get", $"Get a list of available network interfaces for one {Context.Keyword.Node}.",
			new[] { "get-interfaces" }, ParameterType.Node, true);

		var optFormat = new DxOption<MessageFormat>(Utils.GetAllFormats());
		cmd.Add(optNode);
		cmd.Add(optFormat);

		cmd.SetHandler((name, format) => { return cmd.Run(format, name); }, optNode, optFormat);
		return cmd;
	}

	[Products(Product.All)]
	private static DxCommand List() => new DxCommand("list", $"List all available network interfaces for all {Context.Keyword.Node}s.",
		new[] { "get-interfaces" }, hidden: true, formats: Utils.GetAllFormats(), isDefault: true);

	[Products(Product.All)]
	private static DxCommand Set()
	{
		var cmd = new DxCommand("set-network", $"Set the network interfaces and protocols for a {ParameterType.Node.ToHelpString()}.",
			new[] { "set-cluster-member-addresses", "set-gateway-group-member-addresses" });

		var optNode = new DxOption<string>(ParameterType.Node, null, null, true) { IsRequired = true };
		optNode.EnableDxCompletions();
		// Both node and addresses are required, so Set cannot run against the connected node by
		// default.
		var optIPs = new DxOption<List<string>>(ParameterType.IpAddress, ar => Shared.RemoveCommas(ar))
		{
			IsRequired = true
		};
		optIPs.SetDescription($"The IP addresses or interfaces to set for the {Context.Keyword.Node}. " +
			$"The order you provide IP addresses and/or interfaces will determine their priority." +
			$"An asterisk '*' means the {Context.Keyword.Node} will cycle through all available interfaces " +
			$"until it can establish a connection to the other {Context.Keyword.Cluster} {Context.Keyword.Node}s. " +
			$"Interfaces must be enclosed in brackets '{{INTERFACE}}', optionally with a colon-separated " +
			$"protocol '{{INTERFACE:PROTOCOL}}'. Acceptable protocol types are IPV4 and IPV6.", null);
		cmd.Add(optNode);
		cmd.Add(optIPs);

		cmd.SetHandler((name, ips) => { return cmd.Run(name, String.Join(",", ips.ToArray())); }, optNode, optIPs);
		return cmd;
	}
}
