/*
 * Declares callback signatures for job creation, job removal, plain notification, state changes
 * and memory metrics, plus the PortSpec pair. Nothing here invokes them; they only fix what
 * subscribers receive.
 */
using System;
using Tmds.DBus;

namespace Common
{
	public delegate void JobNewHandler( UInt32                       Id,
										ObjectPath                   Path,
										string                       Status );

	public delegate void JobRemovedHandler( UInt32                   Id,
											ObjectPath               Path,
											string                   Type,
											string                   Status );

	public delegate void NotifyHandler();

	public delegate void StateChangedHandler( bool                   issue_firewall_command );

	/// <summary>
	/// FirewallD Zone.getPortsAsync returns these, with the port kept as a string.
	/// </summary>
	public struct PortSpec
	{
		public string   Port;
		public string   Protocol;
	}

	public delegate void MetricsHandler( UInt64 mem_total,
										 UInt64 repl_total,
										 UInt64 ag_effective_mem_total,
										 UInt64 ag_effective_mem_limit,
										 UInt64 mem_min,
										 UInt64 mem_limit );
}
