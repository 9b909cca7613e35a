/*
 * Controls one systemd service unit over the D-Bus system bus. The constructor resolves a name to
 * a unit file, including template instances, and binds unit and service property proxies. State,
 * enablement, environment and ExecStart data are read from those properties. Start and Stop drive
 * the unit through the systemd manager and poll its state until it settles or a deadline passes.
 * Each D-Bus call is waited on synchronously with a 15-second limit, and the manager proxy is
 * cached in a static field guarded by the shared connection lock.
 */
using AccessControl;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Logging
{
	internal class SystemdUnit : global::App.Caching.DBusConnectionProvider, IDisposable
	{
		public enum UnitState
		{
			Inactive = 1,
			Activating = 2,
			Deactivating = 3,
			Active = 4,
			Reloading = 5,
			Maintenance = 6,
			Unknown = 7
		}

		/// <summary>
		/// Milliseconds allowed for each D-Bus task in WaitTask before a TimeoutException is
		/// thrown.
		/// </summary>
		private const int TaskTimeout = 15000;

		/// <summary>
		/// Hides the inherited GetConnection. Unqualified calls in this class get this availability
		/// check, so the real bus connection is reached through the qualified base name.
		/// </summary>
		public static new bool GetConnection()
		{
			return !HostUtilities.IsContainer;
		}

		private static void WaitTask(Task l)
		{
			if (!l.Wait(TaskTimeout)) throw new TimeoutException("D-Bus task failed to complete within timeout period");
		}

		protected static ObtaLio.Systemd1.ISystemdManager GetManager() {
			EnsureAvailable();
			lock(global::App.Caching.DBusConnectionProvider.connectionLock)
			{
				// The proxy is created once and shared by all units. Locking with the base class's
				// connectionLock also serialises it with connection creation.
				if (SystemdUnit.manager == null) SystemdUnit.manager = global::App.Caching.DBusConnectionProvider.GetConnection().CreateProxy<ObtaLio.Systemd1.ISystemdManager>("org.freedesktop.systemd1", new Tmds.DBus.ObjectPath("/org/freedesktop/systemd1"));
				return SystemdUnit.manager;
			}
		}

		private object GetUnitProperty(string l)
		{
			EnsureAvailable();
			Task<object> m = this.unitProxy.GetAsync(l);
			WaitTask(m);
			return m.Result;
		}

		private object GetServiceProperty(string l)
		{
			EnsureAvailable();
			Task<object> m = this.serviceProxy.GetAsync(l);
			WaitTask(m);
			return m.Result;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public string GetUnitName()
		{
			return this.unitName;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public UnitState GetState()
		{
			// Maps systemd's ActiveState onto UnitState. 'failed', any unlisted state such as
			// 'reloading', and 'activating' with SubState 'auto-restart' all count as Inactive.
			string l = (string)this.GetUnitProperty("ActiveState");
			string m = (string)this.GetUnitProperty("SubState");
			switch (l)
			{
				case "active":
					return SystemdUnit.UnitState.Active;
				case "inactive":
				case "failed":
					return SystemdUnit.UnitState.Inactive;
				case "activating":
					return (m == "auto-restart") ? SystemdUnit.UnitState.Inactive : SystemdUnit.UnitState.Activating;
				case "deactivating":
					return SystemdUnit.UnitState.Deactivating;
			}
			return SystemdUnit.UnitState.Inactive;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public bool IsDisabled()
		{
			string l = (string)this.GetUnitProperty("UnitFileState");
			return l == "disabled";
		}

		[System.Runtime.CompilerServices.SpecialName]
		public void SetEnabled(bool l)
		{
			string m = (string)this.GetUnitProperty("UnitFileState");
			// Only 'enabled' counts as enabled. For a unit in another file state such as 'static',
			// an enable call is issued when l is true and nothing is done when l is false.
			bool n = m == "enabled";
			if (n != l)
			{
				string[] p = new string[]{ this.unitFileName };
				Task r;
				// Enabling passes runtime false and force true; disabling changes the persistent
				// configuration only.
				if (l) r = GetManager().EnableUnitFilesAsync(p, false, true);
				else r = GetManager().DisableUnitFilesAsync(p, false);

				WaitTask(r);
			}
		}

		[System.Runtime.CompilerServices.SpecialName]
		public bool IsEnabled()
		{
			string l = (string)this.GetUnitProperty("UnitFileState");
			return l == "enabled";
		}

		[System.Runtime.CompilerServices.SpecialName]
		public int GetDefaultTimeout()
		{
			return this.defaultTimeout;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public void SetDefaultTimeout(int l)
		{
			this.defaultTimeout = l;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public IEnumerable<SystemdUnit> GetDependencies()
		{
			return new SystemdUnit[0];
		}

		[System.Runtime.CompilerServices.SpecialName]
		public IEnumerable<SystemdUnit> GetDependents()
		{
			return new SystemdUnit[0];
		}

		[System.Runtime.CompilerServices.SpecialName]
		public string[] GetEnvironment()
		{
			return ReadEnvironment();
		}

		private string unitName = string.Empty;
		private string unitFileName = string.Empty;

		/// <summary>
		/// Deadline used by Start and Stop, added to the current Timestamp.
		/// </summary>
		private int defaultTimeout = 300000;

		private Tmds.DBus.ObjectPath objectPath;
		private ObtaLio.Systemd1.ISystemdUnit unitProxy;
		private ObtaLio.Systemd1.ISystemdService serviceProxy;
		private static ObtaLio.Systemd1.ISystemdManager manager;

		private bool TryBind(string l)
		{
			// The unit name is escaped because systemd object paths allow only a restricted
			// character set.
			this.objectPath = new Tmds.DBus.ObjectPath("/org/freedesktop/systemd1/unit/" + HostUtilities.EscapePathComponent(l));
			// Inside a container no proxies are created and binding reports success; later
			// property reads then fail in EnsureAvailable.
			if (GetConnection())
			{
				this.unitProxy = global::App.Caching.DBusConnectionProvider.GetConnection().CreateProxy<ObtaLio.Systemd1.ISystemdUnit>("org.freedesktop.systemd1", this.objectPath);

				// A LoadState of 'not-found' means there is no unit by that name, so binding fails
				// before the service proxy is made.
				string m = (string)this.GetUnitProperty("LoadState");
				if (m == "not-found") return false;

				this.serviceProxy = global::App.Caching.DBusConnectionProvider.GetConnection().CreateProxy<ObtaLio.Systemd1.ISystemdService>("org.freedesktop.systemd1", this.objectPath);
			}
			return true;
		}

		public SystemdUnit(string l, bool m = false)
		{
			string n = l;
			// Normalises the name: 'foo.service' gives unitName 'foo' and file 'foo.service',
			// while 'foo' gives file 'foo.service'.
			if (n.EndsWith(".service")) l = l.Substring(0, l.Length - 8);
			else n = l + ".service";

			if (TryBind(n))
			{
				this.unitName = l;
				this.unitFileName = n;
			}
			else
			{
				int o = l.IndexOf('@');
				string p = o > 0 ? l.Substring(0, o + 1) + ".service" : n;
				string r = (o > 0 ? l.Substring(o + 1).ToLower() : null);
				Task<global::App.Caching.UnitFileEntry[]> t = GetManager().ListUnitFilesAsync();
				WaitTask(t);
				foreach (global::App.Caching.UnitFileEntry v in t.Result)
				{
					string w = GetFileName(v.Path);
					if (w.Equals(p, StringComparison.OrdinalIgnoreCase))
					{
						string x = w.Substring(0, w.Length - 8);
						if (!string.IsNullOrEmpty(r)) x += r;

						string y = x + ".service";
						if (TryBind(y))
						{
							this.unitName = x;
							this.unitFileName = y;
							return;
						}
					}
				}
				// Reached when no listed file matched or every match failed to bind.
				throw new Exception(string.Format("Service {0} does not exist", l));
			}
		}

		~SystemdUnit()
		{
			this.Dispose3(false);
		}

		public void Dispose()
		{
			this.Dispose3(true);
		}

		protected virtual void Dispose3(bool l)
		{
		}

		private static string GetFileName(string l)
		{
			// Returns the text after the last '/', or the whole path when there is none.
			int m = l.LastIndexOf('/');
			if (m < 0) return l;

			return l.Substring(m + 1);
		}

		public static IEnumerable<SystemdUnit> ListServices()
		{
			Task<global::App.Caching.UnitFileEntry[]> l = GetManager().ListUnitFilesAsync();
			WaitTask(l);

			List<string> m = new List<string>();
			foreach (global::App.Caching.UnitFileEntry p in l.Result)
			{
				string r = GetFileName(p.Path);
				// Keeps .service files but skips templates. In 'getty@.service', the character
				// nine from the end, just before '.service', is '@'.
				if (r.EndsWith(".service") && r[r.Length-9] != '@') m.Add(r);
			}

			// Units are created only as the caller iterates, one at a time.
			return new UnitEnumerator(m.ToArray());
		}

		public void Start()
		{
			this.StartWithTimeout(this.defaultTimeout);
		}

		/// <summary>
		/// Serves as both the sequence and its enumerator, so it can be walked only once unless
		/// Reset is called. Each unit is built lazily by Current and disposed on the next MoveNext
		/// or Dispose, so callers must not keep a unit beyond one step.
		/// </summary>
		private class UnitEnumerator : System.Collections.Generic.IEnumerator<global::Logging.SystemdUnit>, System.Collections.Generic.IEnumerable<global::Logging.SystemdUnit>
		{
			public void Dispose()
			{
				if (current != null)
				{
					current.Dispose();
					current = null;
				}
			}

			public UnitEnumerator(string[] l)
			{
				this.names = l;
				this.index = -1;
			}

			global::Logging.SystemdUnit System.Collections.Generic.IEnumerator<global::Logging.SystemdUnit>.Current {
				get
				{
					// Current is valid only after MoveNext has returned true; repeated reads
					// return the same cached unit.
					if (index < 0 || index >= names.Length) throw new System.InvalidOperationException();
					if (current == null) current = new global::Logging.SystemdUnit(names[index]);
					return current;
				}
			}

			public object Current {
				get
				{
					return ((System.Collections.Generic.IEnumerator<global::Logging.SystemdUnit>)this).Current;
				}
			}

			public bool MoveNext()
			{
				if (current != null)
				{
					current.Dispose();
					current = null;
				}

				index++;
				return index < names.Length;
			}

			public void Reset()
			{
				index = -1;
			}

			public System.Collections.Generic.IEnumerator<global::Logging.SystemdUnit> GetEnumerator()
			{
				return this;
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this;
			}

			private string[] names;
			private int index;
			private global::Logging.SystemdUnit current;
		}

		private bool WaitWhileState(UnitState l, Timestamp m)
		{
			while (true)
			{
				// Polls every 100 ms. The state is checked before the deadline, so a change seen
				// on the last poll still counts as success.
				Thread.Sleep(100);
				if (this.GetState() != l) return true;
				if (Timestamp.Now() > m) return false;
			}
		}

		private static void EnsureAvailable()
		{
			if (!GetConnection()) throw new Exception("System service control is unavailable -- is this running in a container?");
		}

		public void StartWithTimeout(int l)
		{
			EnsureAvailable();
			// Set after the first start-limit reset, so that a second start-limit result is
			// reported rather than retried again.
			bool m = false;

			Timestamp n = Timestamp.Now();
			Timestamp o = n + l;

			while (true)
			{
				UnitState p = this.GetState();
				// A unit that is still stopping is waited out before a start is attempted.
				if (p == UnitState.Deactivating)
				{
					if (!this.WaitWhileState(UnitState.Deactivating, o)) throw new TimeoutException("Timeout waiting for service to stabilize");
					p = this.GetState();
				}

				if (p == UnitState.Inactive)
				{
					string v = (string)this.GetUnitProperty("SubState");
					switch (v)
					{
						// A unit waiting to auto-restart is stopped first, and a failed or
						// rate-limited unit has its failure state reset, before the start request
						// is sent.
						case "auto-restart":
						{
							Task<Tmds.DBus.ObjectPath> y = GetManager().StopUnitAsync(this.unitFileName, "fail");
							WaitTask(y);

							break;
						}
						case "failed":
						case "start-limit":
						case "start-limit-hit":
						{
							Task z = GetManager().ResetFailedUnitAsync(this.unitFileName);
							WaitTask(z);

							break;
						}
					}

					// Mode 'fail' makes systemd refuse the job if it conflicts with one already
					// queued. A root job path is treated as a rejected request.
					Task<Tmds.DBus.ObjectPath> w = GetManager().StartUnitAsync(this.unitFileName, "fail");
					WaitTask(w);
					Tmds.DBus.ObjectPath x = w.Result;
					if (x == Tmds.DBus.ObjectPath.Root) throw new global::App.Caching.ServiceStartFailureException("Failed to issue service start command", 1);
					p = UnitState.Activating;
				}

				if (p == UnitState.Activating)
				{
					if (!this.WaitWhileState(UnitState.Activating, o)) throw new TimeoutException("Timeout waiting for service to start");
					p = this.GetState();
				}

				// Any other settled state is a failure, described from the service's StatusText
				// and Result.
				if (p == UnitState.Active) return;

				string ag = (string)this.GetServiceProperty("StatusText");
				string ah = (string)this.GetServiceProperty("Result");
				int ai = 1;
				switch (ah)
				{
					case "start-limit":
					case "start-limit-hit":
					{
	 					// The first start-limit result resets the failure and restarts the loop; a
	 					// second one leaves the switch and is reported.
	 					if (m) break;
						m = true;

						Task an = GetManager().ResetFailedUnitAsync(this.unitFileName);
						WaitTask(an);
						continue;
					}
					case "exit-code":
					{
						try
						{
							// For 'exit-code', the status comes from the Retries field of the
							// first ExecStart record, or 999 when that cannot be read.
							global::App.Caching.NodeRecord[] ao = this.GetExecRecords("ExecStart");
							ai = ao[0].Retries;
						}
						catch
						{
							ai = 999;
						}
						break;
					}
				}

				// ai stays 1 unless it was set by the switch above.
				if (string.IsNullOrEmpty(ag) && string.IsNullOrEmpty(ah)) throw new global::App.Caching.ServiceStartFailureException("Failed to start service", ai);

				List<string>aj = new List<string>();
				if (!string.IsNullOrEmpty(ag)) aj.Add(string.Format("Status: {0}", ag));
				if (!string.IsNullOrEmpty(ah)) aj.Add(string.Format("Result: {0}", ah));

				throw new global::App.Caching.ServiceStartFailureException(string.Format("Failed to start service: {0}", string.Join(", ", aj)), ai);
			}
		}

		public void Stop()
		{
			this.StopWithTimeout(this.defaultTimeout);
		}

		public void StopWithTimeout(int l)
		{
			EnsureAvailable();
			Timestamp m = Timestamp.Now();
			Timestamp n = m + l;

			// Mirrors StartWithTimeout: wait out activation, stop if active, wait out
			// deactivation, then require Inactive.
			UnitState o = this.GetState();
			if (o == UnitState.Activating)
			{
				if (!this.WaitWhileState(UnitState.Activating, n)) throw new TimeoutException("Timeout waiting for service to stabilize");
				o = this.GetState();
			}

			if (o == UnitState.Active)
			{
				Task<Tmds.DBus.ObjectPath> u = GetManager().StopUnitAsync(this.unitFileName, "fail");
				WaitTask(u);
				Tmds.DBus.ObjectPath v = u.Result;
				// A root job path means the stop request was not accepted.
				if (v == Tmds.DBus.ObjectPath.Root) throw new global::App.Caching.ServiceStartFailureException("Failed to issue service stop command", 1);
				o = UnitState.Deactivating;
			}

			if (o == UnitState.Deactivating)
			{
				if (!this.WaitWhileState(UnitState.Deactivating, n)) throw new TimeoutException("Timeout waiting for service to stop");
				o = this.GetState();
			}

			if (o != UnitState.Inactive)
			{
				string aa = (string)this.GetUnitProperty("ActiveState");
				string ab = (string)this.GetUnitProperty("SubState");
				string ac = (string)this.GetServiceProperty("StatusText");
				throw new Exception(string.Format("Failed to stop service: In state {0} sub {1}, status {2}", aa, ab, ac));
			}
		}

		public void Disable()
		{
			// Disables the unit in both the persistent and the runtime configuration.
			Task<global::App.Caching.UnitChange[]> l = GetManager().DisableUnitFilesAsync(new string[]{ this.unitFileName }, false);
			WaitTask(l);

			l = GetManager().DisableUnitFilesAsync(new string[]{ this.unitFileName }, true);
			WaitTask(l);
		}

		public void Enable(bool l=true)
		{
			// Enables the unit persistently with force, whatever its current file state.
			Task<global::App.Caching.UnitFileChanges> m = GetManager().EnableUnitFilesAsync(new string[]{ this.unitFileName }, false, true);
			WaitTask(m);
		}

		public string GetUser()
		{
			string l = (string)this.GetServiceProperty("User");
			// An empty User property means systemd runs the service as root.
			if (string.IsNullOrEmpty(l)) l = "root";

			return l;
		}

		/// <summary>
		/// Copies each element of a D-Bus struct array into a NodeRecord by position, pairing
		/// public fields in order. A source field named 'Rest', the nested tuple used by long value
		/// tuples, is descended into so its first field continues the sequence. Copying stops when
		/// either side runs out of fields.
		/// </summary>
		private global::App.Caching.NodeRecord[] GetExecRecords(string l="ExecStart")
		{
			List<global::App.Caching.NodeRecord> m = new List<global::App.Caching.NodeRecord>();

			System.Collections.IEnumerable n = (System.Collections.IEnumerable)this.GetServiceProperty(l);
			foreach (object p in n)
			{
				object r = p;
				global::App.Caching.NodeRecord t = new global::App.Caching.NodeRecord();
				System.Collections.IEnumerator u = r.GetType().GetFields().GetEnumerator();
				System.Collections.IEnumerator v = t.GetType().GetFields().GetEnumerator();
				while (u.MoveNext() && v.MoveNext())
				{
					FieldInfo w = (FieldInfo)u.Current;
					FieldInfo x = (FieldInfo)v.Current;
					if (w.Name == "Rest")
					{
						r = w.GetValue(r);
						u = r.GetType().GetFields().GetEnumerator();
						u.MoveNext();
						w = (FieldInfo)u.Current;
					}
					x.SetValue(t, w.GetValue(r));
				}
				m.Add(t);
			}

			return m.ToArray();
		}

		public string GetExecPath()
		{
			global::App.Caching.NodeRecord[] l = this.GetExecRecords("ExecStart");
			// Returns the Title of the first record, which comes from the first ExecStart line.
			return l[0].Title;
		}

		public string[] GetExecArguments()
		{
			global::App.Caching.NodeRecord[] l = this.GetExecRecords("ExecStart");
			if (l == null || l.Length == 0) return new string[0];

			// The first element of Aliases is removed and the rest are returned.
			List<string> m = new List<string>(l[0].Aliases);
			m.RemoveAt(0);
			return m.ToArray();
		}

		private string[] ReadEnvironment()
		{
			// A missing value or one that is not a string[] yields an empty array.
			return this.GetServiceProperty("Environment") as string[] ?? new string[0];
		}
	}
}
