/*
 * Tmds.DBus proxy interfaces for systemd. The manager object controls units and jobs by name,
 * lists units, jobs and unit files, and changes unit-file enablement. Unit and service objects act
 * on one unit's object path, and the job interface declares per-job calls. The App.Caching structs
 * define the shapes that the list and unit-file calls return.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus;
using App.Caching;

namespace ObtaLio.Systemd1
{
	/// <summary>
	/// Defines DBus bindings for communicating with Systemd.
	/// </summary>
	[DBusInterface("org.freedesktop.systemd1.Manager")]
	public interface ISystemdManager : IDBusObject
	{
		/// <summary>
		/// GetUnitAsync resolves a name to the unit's object path, while LoadUnitAsync also loads a
		/// unit that is not loaded yet; either path can back an ISystemdUnit or ISystemdService
		/// proxy.
		/// </summary>
		Task<ObjectPath> GetUnitAsync (string name);
		Task<ObjectPath> GetUnitByPIDAsync (uint pid);
		Task<ObjectPath> LoadUnitAsync (string name);
		/// <summary>
		/// The mode is a systemd job mode such as "replace" or "fail", and the returned path names
		/// the queued job, not the unit.
		/// </summary>
		Task<ObjectPath> StartUnitAsync (string name, string mode);
		Task<ObjectPath> StartUnitReplaceAsync (string old_unit, string new_unit, string mode);
		Task<ObjectPath> StopUnitAsync (string name, string mode);
		Task<ObjectPath> ReloadUnitAsync (string name, string mode);
		Task<ObjectPath> RestartUnitAsync (string name, string mode);
		Task<ObjectPath> TryRestartUnitAsync (string name, string mode);
		Task<ObjectPath> ReloadOrRestartUnitAsync (string name, string mode);
		Task<ObjectPath> ReloadOrTryRestartUnitAsync (string name, string mode);
		/// <summary>
		/// who selects which processes get the signal, for example "main" or "all"; signal is the
		/// numeric signal, such as 15 for SIGTERM.
		/// </summary>
		Task KillUnitAsync (string name, string who, int signal);
		Task ResetFailedUnitAsync (string name);
		Task<ObjectPath> GetJobAsync (uint id);
		Task CancelJobAsync (uint id);
		Task ClearJobsAsync ();
		Task ResetFailedAsync ();
		Task<UnitStatus[]> ListUnitsAsync ();
		Task<JobStatus[]> ListJobsAsync ();
		/// <summary>
		/// systemd sends most manager signals to a bus client only after this call, until
		/// UnsubscribeAsync.
		/// </summary>
		Task SubscribeAsync ();
		Task UnsubscribeAsync ();
		Task<ObjectPath> CreateSnapshotAsync (string name, bool cleanup);
		Task RemoveSnapshotAsync (string name);
		Task ReloadAsync ();
		Task ReexecuteAsync ();
		Task ExitAsync ();
		Task RebootAsync ();
		Task PowerOffAsync ();
		Task HaltAsync ();
		Task KExecAsync ();
		Task SwitchRootAsync (string new_root, string init);
		Task SetEnvironmentAsync (string[] names);
		Task UnsetEnvironmentAsync (string[] names);
		Task UnsetAndSetEnvironmentAsync (string[] unset, string[] set);
		Task<UnitFileEntry[]> ListUnitFilesAsync ();
		Task<string> GetUnitFileStateAsync (string unitfile);
		/// <summary>
		/// The results describe the symlinks created or removed; runtime writes to the runtime
		/// directory rather than persistent configuration, and force replaces existing links.
		/// </summary>
		Task<UnitFileChanges> EnableUnitFilesAsync (string[] files, bool runtime, bool force);
		Task<UnitChange[]> DisableUnitFilesAsync (string[] files, bool runtime);
		Task<UnitFileChanges> ReenableUnitFilesAsync (string[] files, bool runtime, bool force);
		Task<UnitChange[]> LinkUnitFilesAsync (string[] files, bool runtime, bool force);
		Task<UnitFileChanges> PresetUnitFilesAsync (string[] files, bool runtime, bool force);
		Task<UnitChange[]> MaskUnitFilesAsync (string[] files, bool runtime, bool force);
		Task<UnitChange[]> UnmaskUnitFilesAsync (string[] files, bool runtime);
		Task<UnitChange[]> SetDefaultTargetAsync (string[] files);
		Task<string> GetDefaultTargetAsync ();
	}

	[DBusInterface("org.freedesktop.systemd1.Service")]
	public interface ISystemdService : IDBusObject
	{
		/// <summary>
		/// Tmds.DBus maps GetAsync, SetAsync and GetAllAsync to org.freedesktop.DBus.Properties for
		/// this interface, so names are systemd property names such as MainPID.
		/// </summary>
		Task<object> GetAsync(string property_name);
		Task SetAsync(string property_name, object value);
		Task<IDictionary<string, object>> GetAllAsync();
	}

	[DBusInterface("org.freedesktop.systemd1.Unit")]
	public interface ISystemdUnit : IDBusObject
	{
		Task<ObjectPath> StartAsync(string mode);
		Task<ObjectPath> StopAsync(string mode);
		Task<ObjectPath> ReloadAsync(string mode);
		Task<ObjectPath> RestartAsync(string mode);
		Task<ObjectPath> TryRestartAsync(string mode);
		Task<ObjectPath> ReloadOrRestartAsync(string mode);
		Task<ObjectPath> ReloadOrTryRestartAsync(string mode);
		Task KillAsync(string who, int signal);
		Task ResetFailedAsync();
		/// <summary>
		/// With runtime true, changes last only until reboot; each PropertyValue carries a name and
		/// a boxed value.
		/// </summary>
		Task SetPropertiesAsync(bool runtime, PropertyValue[] properties);
		Task<object> GetAsync(string property_name);
		Task SetAsync(string property_name, object value);
		Task<IDictionary<string, object>> GetAllAsync();
	}

	[DBusInterface("org.freedesktop.systemd1.Job")]
	public interface ISystemdJob : IDBusObject
	{
		ObjectPath Start (string mode);
		ObjectPath Stop (string mode);
		ObjectPath Reload (string mode);
		ObjectPath Restart (string mode);
		ObjectPath TryRestart (string mode);
		ObjectPath ReloadOrRestart (string mode);
		ObjectPath ReloadOrTryRestart (string mode);
		void Kill (string who, int signal);
		void RestartFailed ();
		void SetProperties (bool runtime, PropertyValue[] properties);
	}
}
