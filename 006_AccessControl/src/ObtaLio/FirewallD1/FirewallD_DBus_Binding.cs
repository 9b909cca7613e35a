/*
 * Tmds.DBus proxy interfaces for FirewallD: the root object reloads, the config object resolves a
 * zone name to an object path, and a zone object at that path adds, removes and lists ports.
 */
using System.Threading.Tasks;
using Tmds.DBus;
using Common;

namespace ObtaLio.FirewallD1
{
	/// <summary>
	/// Defines DBus bindings for communicating with FirewallD.
	/// </summary>
	[DBusInterface("org.fedoraproject.FirewallD1")]
	public interface Intf: IDBusObject
	{
		Task reloadAsync();
	}

	[DBusInterface("org.fedoraproject.FirewallD1.config")]
	public interface Config: IDBusObject
	{
		Task<ObjectPath> getZoneByNameAsync(string name);
	}

	[DBusInterface("org.fedoraproject.FirewallD1.config.zone")]
	public interface Zone: IDBusObject
	{
		Task addPortAsync(string port, string protocol);
		Task removePortAsync(string port, string protocol);
		Task<PortSpec[]> getPortsAsync();
	}
}
