using System;
using Tmds.DBus;

namespace App.Caching
{
	/// <summary>
	/// A struct containing information about a systemd unit.
	/// </summary>
	/// <remarks> See: https://www.freedesktop.org/wiki/Software/systemd/dbus </remarks>
	public struct UnitStatus
	{
		public string Name;
		public string Description;
		public string LoadState;
		public string ActiveState;
		public string SubState;
		public string Followed;
		public ObjectPath Path;
		public UInt32 JobId;
		public string JobType;
		public ObjectPath JobPath;
	}

	/// <summary>
	/// A struct containing information about a systemd job.
	/// </summary>
	/// <remarks> See: https://www.freedesktop.org/wiki/Software/systemd/dbus </remarks>
	public struct JobStatus
	{
		public UInt32 Id;
		public string UnitName;
		public string JobType;
		public string State;
		public ObjectPath Path;
		public ObjectPath UnitPath;
	}

	/// <summary>
	/// A struct containing information about a systemd change file.
	/// </summary>
	/// <remarks> See: https://www.freedesktop.org/wiki/Software/systemd/dbus </remarks>
	public struct UnitChange
	{
		public string Type;
		public string Source;
		public string Destination;
	}

	/// <summary>
	/// A struct containing information about a systemd property key-value pair.
	/// </summary>
	/// <remarks> See: https://www.freedesktop.org/wiki/Software/systemd/dbus </remarks>
	public struct PropertyValue
	{
		/// <summary>
		/// Value is sent as a D-Bus variant, so its runtime type decides the wire signature.
		/// </summary>
		public string Name;
		public object Value;
	}

	/// <summary>
	/// A struct containing information about a systemd unit file.
	/// </summary>
	/// <remarks> See: https://www.freedesktop.org/wiki/Software/systemd/dbus </remarks>
	public struct UnitFileEntry
	{
		public string Path;
		public string State;
	}

	/// <summary>
	/// A struct containing information about a systemd EnableUnitFiles() operation.
	/// </summary>
	/// <remarks> See: https://www.freedesktop.org/wiki/Software/systemd/dbus </remarks>
	/// <seealso cref="UnitChange" />
	public struct UnitFileChanges
	{
		public bool CarriesChanges;
		public UnitChange[] Changes;
	}

	public struct JobRef
	{
		public UInt32 Id;
		public ObjectPath JobPath;
	}

	public delegate void UnitNewHandler( string                           Job,
										 ObjectPath                       ObjectPath );
}
