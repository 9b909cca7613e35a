/*
 * Manages one named service unit as a resource of a virtual host, by overriding the add, start,
 * stop and remove hooks of ServiceBase. Each hook opens a SystemdUnit into m_service_ with
 * service_open and stops it with service_close, then stops or starts the health monitor and, only
 * when both a registry key and a registry path are set, the registry monitor. Settings arrive by
 * position through LoadParameters or as XML attributes through LoadFromXml, and SaveToXml writes
 * them back. The registry commands rewrite the stored key and path inside an editConfig callback,
 * and small state objects carry the previous values out of that callback.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using AccessControl;
using App.Caching;
using Logging;
using Server;

namespace VhostManagement
{
	public class VirtualHostService : ServiceBase
	{
		/// <summary>
		/// Names of the variables that getEnvironmentVariablesLocal builds as "NAME=value" pairs.
		/// </summary>
		private const string COMPUTERNAME = "COMPUTERNAME";

		private const string _CLUSTER_NETWORK_FQDN_ = "_CLUSTER_NETWORK_FQDN_";
		private const string _CLUSTER_NETWORK_HOSTNAME_ = "_CLUSTER_NETWORK_HOSTNAME_";
		private const string _CLUSTER_NETWORK_NAME_ = "_CLUSTER_NETWORK_NAME_";

		private string m_description_ = null;

		/// <summary>
		/// Set by service_open to a new unit for the current name; service_close stops it but keeps
		/// the reference, and ReleaseController disposes it.
		/// </summary>
		private SystemdUnit m_service_ = null;
		/// <summary>
		/// The registry steps run only when both the key and the path are non-empty.
		/// </summary>
		private string m_registryKey_ = null;
		private string m_registryPath_ = null;
		private bool m_AssumeVHostName = false;

		public VirtualHostService() : base("SVC", "service", ResourceType.vService, true, false) { }

		/// <summary>
		/// Nulling after Dispose means a second release call skips the dispose.
		/// </summary>
		protected override void ReleaseController(bool fDisposing)
		{
			base.ReleaseController(fDisposing);

			if (m_service_ != null)
			{
				m_service_.Dispose();
				m_service_ = null;
			}
		}

		public string GetServiceName() { return base.m_name_; }

		public void SetBaseName(string paramValue)
		{
			base.SetServiceName(paramValue);
		}

		private string getName() { return base.m_name_; }

		public void SetDescription(string paramValue)
		{
			m_description_ = paramValue;
		}

		public void SetAssumeVirtualHostName(bool paramValue)
		{
			m_AssumeVHostName = paramValue;
		}

		public string GetRegistryKey()
		{
			return m_registryKey_;
		}

		public void SetRegistryKey(string paramValue)
		{
			m_registryKey_ = paramValue;
		}

		public string GetRegistryPath()
		{
			return m_registryPath_;
		}

		public void SetRegistryPath(string paramValue)
		{
			m_registryPath_ = paramValue;
		}

		/// <summary>
		/// Values are positional: [0] description, [1] assume-vhost-name flag, [2] registry key,
		/// [3] registry path. The description and flag are reset first, so a short list resets
		/// them; the key and path keep their old values when absent. With two entries, "d" and
		/// "true", only the description and the flag change.
		/// </summary>
		protected override void LoadParameters(IList<String> paramValues, IList<byte[]> byteValues)
		{
			SetDescription(string.Empty);
			SetAssumeVirtualHostName(false);
			if (paramValues.Count > 0) SetDescription(paramValues[0]);
			if (paramValues.Count > 1) SetAssumeVirtualHostName(ObtaLio.Common.ParseBoolean(paramValues[1]));
			if (paramValues.Count > 2) SetRegistryKey(paramValues[2]);
			if (paramValues.Count > 3) SetRegistryPath(paramValues[3]);
		}

		public void Initialize() { base.Add(); }

		/// <summary>
		/// The unit is disabled and stopped first; then, unless command-only, it is started,
		/// followed by the health monitor and the registry monitor. The bHostnameAssumed flag lets
		/// the catch block undo the environment only once it has been set.
		/// </summary>
		protected override void AddService()
		{
			bool bHostnameAssumed = false;

			try
			{
				try
				{
					writeDebug(true);
					enableVerbose(true);
					// The finally block still runs on this return, so completion is logged even
					// when the check fails.
					if (!checkApplication("SVC", 0)) return;

					service_open();
					writeDebugEx(4554, "[{0}] Setting service to manual...", new object[] { getName() });
					m_service_.Disable();
					service_close();

					// Check if the registry key and path are set and add to registry monitor, if so
					if (!string.IsNullOrEmpty(m_registryPath_) && !string.IsNullOrEmpty(m_registryKey_))
						RegistryAdd(false);

					if ( ! b_commandOnly_)
					{
						if (!VerifyTakesVirtualHostNames()) return;

						if (m_AssumeVHostName)
						{
							setEnvironment(getName());
							bHostnameAssumed = true;
						}
						setStatusListener("Starting service", 60, 300);
						// m_service_ still refers to the unit opened above, because service_close
						// stops it without clearing the field.
						m_service_.Start();
						setStatusListener("Starting health monitor", 15, 300);
						startMonitor(null);

						if (!string.IsNullOrEmpty(m_registryPath_) && !string.IsNullOrEmpty(m_registryKey_))
						{
							RegistryAdd(true);
							prepareRegistryMonitor();
							setStatusListener("Starting registry monitor", 15, 300);
							MonitorRegistryStart();
						}
					}
				}
				catch (Exception ex)
				{
					base.setError(ex);
					// Code 99 marks a failure while adding; it is also the code passed to logEx.
					m_errCode_ = 99;
					if (bHostnameAssumed) removeEnvironment();
					logEx(99, new[] { ex.Message });
				}
			}
			finally
			{
				disableVerbose();
				writeDebugEx(4503, "[{0}] AddService {1} - {2} completed.", new object[] { getName(), m_HostName_, getName() });
				if ( ! b_commandOnly_)
				{
					string logString = string.Format("AddService {0} - {1} completed.", m_HostName_, getName());
					logInfo(logString);
				}
			}
		}

		public void ForwardBaseCreate() { base.Create(); }

		/// <summary>
		/// Unlike the other hooks there is no catch here, so exceptions reach the caller.
		/// </summary>
		protected override void RemoveService()
		{
			if ( ! b_commandOnly_)
			{
				logInfo("*****Removing service [" + getName() + "]*****");
				stopMonitor(null);
			}

			// Check if the registry key and path are set and remove from registry monitor, if so
			if (!string.IsNullOrEmpty(m_registryPath_) && !string.IsNullOrEmpty(m_registryKey_))
			{
				setStatusListener("Starting registry monitor", 15, 300);
				MonitorRegistryStop();
				RegistryUpdate(false, false);
			}

			// Opening and then closing stops the unit for the current name.
			service_open();
			service_close();
		}

		public void ForwardBaseDelete() { base.Delete(); }

		/// <summary>
		/// Both monitors are stopped before anything else. Then, unless command-only, the unit is
		/// stopped, the environment is cleared, and the unit is started while the virtual host is
		/// assumed. Failures set code 98. The health monitor starts only if Start returned. The
		/// registry steps run whenever a key and path are set, even in command-only mode or after a
		/// failed start.
		/// </summary>
		protected override void StartService()
		{
			bool bServiceStarted = false;

			try
			{
				writeDebugEx(4557, "[{0}] activeNode: {1}", new object[] { getName(), m_activeNode_ });
				setStatusListener("Stopping health monitor", 15, 300);
				stopMonitor(null);
				setStatusListener("Starting registry monitor", 15, 300);
				MonitorRegistryStop();

				if ( ! b_commandOnly_)
				{
					// This return is inside a try with no finally, so it skips the completion log
					// and priorityChange.
					if (!VerifyTakesVirtualHostNames() || !checkResource("SVC")) return;

					logInfo("*****StartService for [" + HostUtilities.GetLocalHostName() + "]*****");

					service_open();
					service_close();

					removeEnvironment();

					if (m_AssumeVHostName) setEnvironment(getName());

					assumeVirtualHost();
					setStatusListener("Starting service", 60, 300);
					m_service_.Start();
					bServiceStarted = true;
					releaseVirtualHost();
				}
			}
			catch (Exception ex)
			{
				m_errCode_ = 98;
				setError(ex);
				logEx(98, new[] { ex.Message });
			}

			if (bServiceStarted)
			{
				try
				{
					setStatusListener("Starting health monitor", 15, 300);
					startMonitor(null);
				}
				catch (Exception innerException)
				{
					setError(innerException);
				}
			}

			// Check if the registry key and path are set and add to registry monitor, if so
			if (!string.IsNullOrEmpty(m_registryPath_) && !string.IsNullOrEmpty(m_registryKey_))
			{
				// Registry failures are recorded on their own, so they do not undo the start
				// above.
				try
				{
					setStatusListener("Backing up local service registry", 15, 300);
					RegistryAdd(false);
					RegistryUpdate(true, true);
					setStatusListener("Starting registry monitor", 15, 300);
					MonitorRegistryStart();
				}
				catch (Exception innerException)
				{
					setError(innerException);
				}
			}

			disableVerbose();
			writeDebugEx(4508, "[{0}] StartService {1} - {2} completed.", new object[] { getName(), m_HostName_, getName() });
			if (!b_commandOnly_)
			{
				string logString = string.Format("StartService {0} - {1} completed.", m_HostName_, getName());
				logInfo(logString);
			}
			priorityChange();
		}

		public void ForwardBaseStop() { base.Stop(); }

		/// <summary>
		/// In command-only mode only the logging and priorityChange run. Otherwise the health
		/// monitor stops, the unit is opened, and the registry is restored when a key and path are
		/// set. Recovery restarts are then turned off and the environment is removed.
		/// </summary>
		protected override void StopService()
		{
			try
			{
				try
				{
					writeDebugEx(4557, "[{0}] activeNode: {1}", new object[] { getName(), m_activeNode_ });
					if ( ! b_commandOnly_)
					{
						logInfo("*****StopService for [" + getName() + "]*****");
						setStatusListener("Stopping health monitor", 15, 300);
						stopMonitor(null);
						service_open();

						// Check if the registry key and path are set and remove from registry monitor, if so
						if (!string.IsNullOrEmpty(m_registryPath_) && !string.IsNullOrEmpty(m_registryKey_))
						{
							try
							{
								setStatusListener("Starting registry monitor", 15, 300);
								MonitorRegistryStop();
								RegistryUpdate(false, false); //this assumes we can restore the original registry key safely...
							}
							catch (Exception innerException)
							{
								setError(innerException);
							}
						}

						restartRecoveryOff();

						// The unit is stopped here only when SystemdUnit.GetSharedConnection is
						// true.
						if (SystemdUnit.GetSharedConnection) service_close();
						removeEnvironment();
						cleanupAfterStop();
					}
				}
				catch (Exception ex)
				{
					setError(ex);
				}
			}
			finally
			{
				disableVerbose();
				writeDebugEx(4510, "[{0}] StopService {1} - {2} completed.", new object[] { getName(), m_HostName_, getName() });
				if (!b_commandOnly_)
				{
					string logString = string.Format("StopService {0} - {1} completed.", m_HostName_, getName());
					logInfo(logString);
				}
				priorityChange();
			}
		}

		public void ForwardBaseRefresh() { base.Refresh(); }

		/// <summary>
		/// These three commands pass a hook to RunCommand; the remove command uses
		/// EditAction.Remove and the other two use EditAction.Edit.
		/// </summary>
		[Command("start-service")]
		internal void StartServiceCommand(IList<string> paramValues) => RunCommand(paramValues, EditAction.Edit, StartService, "StartService");

		[Command("stop-service")]
		internal void StopServiceCommand(IList<string> paramValues) => RunCommand(paramValues, EditAction.Edit, StopService, "StopService");

		[Command("remove-service")]
		internal void RemoveServiceCommand(IList<string> paramValues) => RunCommand(paramValues, EditAction.Remove, RemoveService, "RemoveService");

		/// <summary>vhost-get-services VHOST: this node's service units, as &lt;services&gt;&lt;service name="..."/&gt;...</summary>
		[Command("vhost-get-services")]
		internal void GetServicesCommand(IList<string> paramValues)
		{
			checkParameters(paramValues, 1);
			var doc = new XmlDocument();
			var services = doc.AppendChild(doc.CreateElement("services"));
			foreach (var unit in SystemdUnit.EnumerateServices())
				((XmlElement)services.AppendChild(doc.CreateElement("service"))).SetAttribute("name", unit.Name);
			// The XML is returned as the message of logEx with code 0.
			logEx(0, new[] { doc.OuterXml });
		}

		[Command("add-service-registry")]
		internal void AddServiceRegistry(IList<string> paramValues)
		{
			// Parameters are positional: sequence, service name, registry key, registry path.
			checkParameters(paramValues, 4);
			setSequence(paramValues[0]);
			SetServiceName(paramValues[1]);
			SetRegistryKey(paramValues[2]);
			SetRegistryPath(paramValues[3]);
			ApplyServiceRegistry();
			logEx(errCode(), new[] { string.Format("AddServiceRegistry completed with status {0}", errCode()) });
		}

		/// <summary>
		/// The new key and path are saved in the state and the fields are blanked. Inside
		/// editConfig, ApplyAddState loads the stored values as the backup and writes the new ones.
		/// On a node that takes part in the virtual host, the old values are restored before the
		/// new ones are added and monitored.
		/// </summary>
		public void ApplyServiceRegistry()
		{
			try
			{
				try
				{
					AddRegistryState state = new AddRegistryState();
					state.owner = this;
					state.originalRegistryKey = m_registryKey_;
					state.originalRegistryPath = m_registryPath_;
					state.backupRegistryKey = null;
					state.backupRegistryPath = null;
					// If editConfig does not invoke the callback, the fields stay empty and every
					// later registry step is skipped.
					m_registryKey_ = m_registryPath_ = string.Empty;
					editConfig(EditAction.Edit, new ServiceBase.EditCallback(state.ApplyAddState), true);

					if ( ! b_commandOnly_) logInfo("*****Add service registry [" + getName() + "]*****");
					// The finally block still logs completion after this return.
					if ( ! m_role_)
					{
						writeDebugEx(4502, "[{0}] This node does not participate in the virtual host. No AddService needed.", new object[] { getName() });
						return;
					}

					// Example: stored K1/P1 and new K2/P2; RegistryUpdate runs with K1/P1, and
					// then the fields are set back to K2/P2.
					if (!string.IsNullOrEmpty(state.backupRegistryKey) && !string.IsNullOrEmpty(state.backupRegistryPath))
					{
						MonitorRegistryStop();

						//Restore the previously configured key and path, then switch back to the new ones
						m_registryKey_ = state.backupRegistryKey;
						m_registryPath_ = state.backupRegistryPath;
						RegistryUpdate(false, false);
						m_registryKey_ = state.originalRegistryKey;
						m_registryPath_ = state.originalRegistryPath;
					}

					if (!string.IsNullOrEmpty(m_registryPath_) && !string.IsNullOrEmpty(m_registryKey_)) RegistryAdd(false);

					if ( ! b_commandOnly_)
					{
						if (!string.IsNullOrEmpty(m_registryPath_) && !string.IsNullOrEmpty(m_registryKey_))
						{
							RegistryAdd(true);
							prepareRegistryMonitor();
							setStatusListener("Starting registry monitor", 15, 300);
							MonitorRegistryStart();
						}
					}
				}
				catch (Exception ex)
				{
					setError(ex);
				}
			}
			finally
			{
				disableVerbose();
				writeDebugEx(4577, "[{0}] AddServiceRegistry {1} - {2} completed.", new object[] { getName(), m_HostName_, getName() });
				if ( ! b_commandOnly_)
				{
					string logString = string.Format("AddServiceRegistry {0} - {1} completed.", m_HostName_, getName());
					logInfo(logString);
				}
			}
		}

		[Command("remove-service-registry")]
		internal void RemoveServiceRegistry(IList<string> paramValues)
		{
			checkParameters(paramValues, 2);
			setSequence(paramValues[0]);
			SetServiceName(paramValues[1]);
			DeleteServiceRegistry();
			logEx(errCode(), new[] { string.Format("RemoveServiceRegistry completed with status {0}", errCode()) });
		}

		/// <summary>
		/// The callback records the stored key and path as the backup and writes them back as
		/// empty. On a participating node that is not in command-only mode, the backup values are
		/// put into the fields and passed to RegistryUpdate, so they remain in memory while the
		/// saved element holds empty values.
		/// </summary>
		public void DeleteServiceRegistry()
		{
			try
			{
				try
				{
					RemoveRegistryState state = new RemoveRegistryState();
					state.owner = this;
					// These start empty, so if the callback never runs, RegistryUpdate sees empty
					// values.
					state.backupRegistryKey = string.Empty;
					state.backupRegistryPath = string.Empty;
					editConfig(EditAction.Edit, new ServiceBase.EditCallback(state.ApplyRemoveState), true);

					if ( ! m_role_)
					{
						writeDebugEx(4502, "[{0}] This node does not participate in the virtual host. No AddService needed.", new object[] { getName() });
						return;
					}

					if ( ! b_commandOnly_)
					{
						logInfo("*****Removing service registry [" + getName() + "]*****");
						setStatusListener("Starting registry monitor", 15, 300);
						MonitorRegistryStop();

						m_registryKey_ = state.backupRegistryKey;
						m_registryPath_ = state.backupRegistryPath;

						RegistryUpdate(false, false); //this assumes we can restore the original registry key safely...
					}
				}
				catch (Exception ex)
				{
					setError(ex);
				}
			}
			finally
			{
				disableVerbose();
				writeDebugEx(4578, "[{0}] RemoveServiceRegistry {1} - {2} completed.", new object[] { getName(), m_HostName_, getName() });
				if ( ! b_commandOnly_)
				{
					string logString = string.Format("RemoveServiceRegistry {0} - {1} completed.", m_HostName_, getName());
					logInfo(logString);
				}
			}
		}

		private void setEnvironment(string name)
		{

		}

		/// <summary>
		/// Clears the virtual host variables stored under this service's name.
		/// </summary>
		private void removeEnvironment()
		{
			writeDebugEx(4556, "[{0}] Deleting service environment", new object[] { getName() });
			unsetVirtualHostVariables(getName());
		}

		/// <summary>
		/// Four entries; all use m_HostName_ except the FQDN entry, which uses GetHostname. With
		/// m_HostName_ V, the first entry is "COMPUTERNAME=V".
		/// </summary>
		private string[] getEnvironmentVariablesLocal()
		{
			string[] env = new string[4];
			env[0] = COMPUTERNAME + "=" + m_HostName_;
			env[1] = _CLUSTER_NETWORK_FQDN_ + "=" + GetHostname();
			env[2] = _CLUSTER_NETWORK_HOSTNAME_ + "=" + m_HostName_;
			env[3] = _CLUSTER_NETWORK_NAME_ + "=" + m_HostName_;
			return env;
		}

		/// <summary>
		/// Replaces the first label of the local DNS name with m_HostName_. For local name n1.a.b
		/// and m_HostName_ V, the result is V.a.b. A name with no dot, or a name whose first dot is
		/// at index 0, yields m_HostName_ alone.
		/// </summary>
		private string GetHostname()
		{
			IPHostEntry local = Dns.GetHostEntry(Dns.GetHostName());
			string fqnd = local.HostName;
			if (fqnd.IndexOf(".") > 0)
				return (string.Format("{0}{1}", m_HostName_, fqnd.Substring(fqnd.IndexOf("."))));
			else
				return m_HostName_;
		}

		protected override void SaveToXml(XmlElement Element)
		{
			// The name is written in upper case, and a null status is written as an empty string.
			Element.SetAttribute("name", getName().ToUpper());
			Element.SetAttribute("status", m_state_command_ != null ? m_state_command_ : "");
			Element.SetAttribute("description", m_description_);
			// bool.ToString gives "True" or "False", and LoadFromXml compares case-insensitively,
			// so the flag round-trips.
			Element.SetAttribute("assumevhostname", m_AssumeVHostName.ToString());
			Element.SetAttribute("regkey", m_registryKey_);
			Element.SetAttribute("regpath", m_registryPath_);
		}

		/// <summary>
		/// Attribute names match those written by SaveToXml. Unknown attributes are ignored, and
		/// any attribute that is absent leaves its field unchanged.
		/// </summary>
		protected override void LoadFromXml(XmlElement paramValue)
		{
			base.LoadFromXml(paramValue);
			foreach (XmlAttribute node in paramValue.Attributes)
			{
				switch (node.Name)
				{
				case "description":
					m_description_ = node.Value;
					break;
				case "assumevhostname":
					m_AssumeVHostName = node.Value.Equals("true", StringComparison.OrdinalIgnoreCase);
					break;
				case "regkey":
					m_registryKey_ = node.Value;
					break;
				case "regpath":
					m_registryPath_ = node.Value;
					break;
				}
			}

			writeDebugEx(4551, "[{0}] Service info extracted - service: {0}, description: {1}, assumevhostname: {2}", new object[] { getName(), m_description_, m_AssumeVHostName });
		}

		/// <summary>
		/// Creates a new unit on every call; the previous reference is simply replaced.
		/// </summary>
		private void service_open()
		{
			m_service_ = new SystemdUnit(getName(), false);
		}

		/// <summary>
		/// Stops the unit but leaves m_service_ set, so callers can start the same unit again
		/// afterwards.
		/// </summary>
		private void service_close()
		{
			writeDebugEx(4558, "[{0}] Stopping service process", new object[] { getName() });
			setStatusListener("Stopping service", 15, 300);
			m_service_.Stop();
			disableVerbose();
		}

		public override void OnStopping(bool paramValue)
		{
			// The monitor is stopped only when the flag is true; OnStarted mirrors this for
			// starting.
			if (paramValue) stopMonitor(null);
		}

		//if service should go on-line, start the health monitor
		public override void OnStarted(bool paramValue)
		{
			if (paramValue) startMonitor(null);
		}

		/// <summary>
		/// Runs only when the flag is true and the application check passes. It disables and stops
		/// the unit, as AddService does, and sets code 1 on failure.
		/// </summary>
		public override void PrepareOnNewNode(bool paramValue)
		{
			if ( ! paramValue || ! checkApplication("SVC", 0))
				return;

			try
			{
				writeDebugEx(4579, "[{0}] *****Starting Service Preparation for [{1}]*****", new object[] { getName(), HostUtilities.GetLocalHostName() });
				service_open();
				writeDebugEx(4554, "[{0}] Setting service to manual...", new object[] { getName() });
				m_service_.Disable();
				service_close();
			}
			catch (Exception ex)
			{
				setError(ex);
				m_errCode_ = 1;
				logEx(1, new[] { ex.Message });
			}
			finally
			{
				disableVerbose();
				writeDebugEx(4580, "[{0}] PrepareOnNewNode {1} - {2} completed.", new object[] { getName(), m_HostName_, HostUtilities.GetLocalHostName() });
			}
		}

		private void prepareRegistryMonitor()
		{
		}

		private void RegistryAdd(bool replaceArg)
		{
		}

		/// <summary>
		/// Always returns true; every caller in this class ignores the result.
		/// </summary>
		private bool RegistryUpdate(bool replaceArg, bool force = false)
		{
			// returning true allows the application to continue
			return true;
		}

		/// <summary>
		/// Carries values into and out of the editConfig callback of ApplyServiceRegistry.
		/// </summary>
		private sealed class AddRegistryState
		{
			public string backupRegistryKey;
			public string backupRegistryPath;
			public string originalRegistryKey;
			public string originalRegistryPath;
			public VirtualHostService owner;

			/// <summary>
			/// Loads the stored element so that the owner's fields hold the old values, and keeps
			/// those as the backup. It then puts the new values back, writes them to the element,
			/// and reloads the owner from what was written.
			/// </summary>
			internal void ApplyAddState(XmlElement element)
			{
				owner.loadElement(element);
				backupRegistryKey = owner.m_registryKey_;
				backupRegistryPath = owner.m_registryPath_;
				owner.m_registryKey_ = originalRegistryKey;
				owner.m_registryPath_ = originalRegistryPath;
				owner.SaveToXml(element);
				owner.loadElement(element);
			}
		}

		/// <summary>
		/// Carries the stored key and path out of the editConfig callback of DeleteServiceRegistry.
		/// </summary>
		private sealed class RemoveRegistryState
		{
			public string backupRegistryKey;
			public string backupRegistryPath;
			public VirtualHostService owner;

			/// <summary>
			/// Keeps the stored key and path as the backup, then writes the element with both
			/// values empty.
			/// </summary>
			internal void ApplyRemoveState(XmlElement element)
			{
				owner.loadElement(element);
				backupRegistryKey = owner.m_registryKey_;
				backupRegistryPath = owner.m_registryPath_;
				owner.m_registryKey_ = owner.m_registryPath_ = string.Empty;
				owner.SaveToXml(element);
			}
		}
	}
}
