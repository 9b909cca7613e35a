using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using AccessControl;
using App.Caching;
using ObtaLio;

namespace Server
{
    /// <summary>
    /// Marks a worker method as the handler of a DxCom command: internal void X(IList&lt;string&gt; parameters).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public string Name { get; }

        public CommandAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// The base of dxvhost's workers: the vhost (VhostWorker) and its applications, each stored as an element of a
    /// &lt;vhost&gt; in DxVhost.xml (service, docker, fileshare). A worker serves one command: it loads the vhost's
    /// configuration, edits it under the file lock, moves the resource on this node and collects the final status
    /// reply. The subclasses call this API in three dialects (VirtualHostService, Docker/FileShareResource, VhostWorker);
    /// each member of one dialect is the same member as its twin in the others. On one node the cluster lock, the
    /// health monitor and the configuration broadcast of dxcluster are local: a lock per resource, a monitored list, a log line.
    /// </summary>
    public class ServiceBase : IDisposable
    {
        /// <summary>A registered worker kind: its element in DxVhost.xml and whether it is an application.</summary>
        public class WorkerKind
        {
            public string Prefix, Element, AddCommand;
            public ResourceType Type;
            public bool IsApplication;
            public Type WorkerType;
        }

        /// <summary>Edits a worker's element inside a locked configuration edit.</summary>
        public delegate void EditCallback(XmlElement element);

        /// <summary>A failure a worker reports with its message (and code).</summary>
        public class ResourceException : App.Caching.ResourceException
        {
            public ResourceException(string text) : base(text) { }
            public ResourceException(int code, string format, params object[] args) : base(code, format, args) { }
        }

        /// <summary>Where log lines go (the service's log); the host sets it.</summary>
        public static Action<string> LogSink = text => Console.Error.WriteLine(text);

        /// <summary>The applications that are health-monitored on this node (dxcluster's monitor, kept locally).</summary>
        public static readonly HashSet<string> Monitored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, SemaphoreSlim> locks = new Dictionary<string, SemaphoreSlim>();
        private static List<WorkerKind> registry;

        private readonly WorkerKind kind;
        private readonly List<SemaphoreSlim> held = new List<SemaphoreSlim>();
        private Dictionary<string, string> settings = new Dictionary<string, string>();
        private int replyStatus;
        private readonly List<string> replyText = new List<string>();
        private int verbose;

        /// <summary>The configuration file, DxVhost.xml under DXE_CONFIG_DIR.</summary>
        protected string configPath = Path.Combine(ObtaLio.Common.ConfigBaseDirectory, "DxVhost.xml");

        protected string serviceType;
        protected System.Text.StringBuilder parameters = new System.Text.StringBuilder();

        public ServiceBase(string prefix, string element, ResourceType type, bool isApp, bool commandOnly)
        {
            kind = new WorkerKind { Prefix = prefix, Element = element, Type = type, IsApplication = isApp, WorkerType = GetType() };
            serviceType = element;
            b_commandOnly_ = commandOnly;
        }

        #region State (one field, three names)

        /// <summary>The vhost's name.</summary>
        protected string vhostName;
        protected string m_HostName_ { get => vhostName; set => vhostName = value; }
        protected string displayName { get => vhostName; set => vhostName = value; }

        /// <summary>The command's status (0 = success).</summary>
        protected int statusCode;
        protected int m_errCode_ { get => statusCode; set => statusCode = value; }

        /// <summary>The status text written to the element.</summary>
        protected string statusText;
        protected string m_state_command_ { get => statusText; set => statusText = value; }

        /// <summary>The resource's name (the application's name attribute).</summary>
        protected string m_name_;

        /// <summary>The vhost worker of the command that moves this application: its role is the application's.</summary>
        private ServiceBase parent;
        private bool member, passive = true;

        /// <summary>This node is a member of the vhost.</summary>
        protected bool m_role_ { get => parent?.m_role_ ?? member; set => member = value; }
        protected bool isMemberNode { get => m_role_; set => m_role_ = value; }

        /// <summary>The vhost is not active on this node.</summary>
        protected bool isPassive { get => parent?.isPassive ?? passive; set => passive = value; }

        /// <summary>The vhost is active on this node.</summary>
        protected bool isActive => !isPassive;

        protected string m_activeNode_;
        protected bool b_commandOnly_;

        public int GetStatus() => statusCode;
        protected int errCode() => statusCode;

        public void SetVhostName(string vhost) => vhostName = vhost;
        protected void setSequence(string vhost) => vhostName = vhost;

        /// <summary>Sets the status text (stop-node's status argument).</summary>
        protected void SetStatusText(string status) => statusText = status;

        public virtual string GetName() => m_name_;
        public virtual void SetName(string name) => m_name_ = name;
        protected void SetServiceName(string name) => SetName(name);

        /// <summary>This node's name as the vhost's &lt;node&gt; elements hold it.</summary>
        public string LocalNodeName() => HostUtilities.LocalNodeName();

        #endregion

        #region Replies and log

        /// <summary>Adds to the final status reply of the command (an application's, to its vhost worker's); a nonzero code makes it a failure.</summary>
        public void AddReply(int code, string[] text)
        {
            if (parent != null)
            {
                parent.AddReply(code, text);
                return;
            }
            if (code != 0 && replyStatus == 0)
                replyStatus = code;
            replyText.AddRange(text);
        }

        protected void logEx(int code, string[] text) => AddReply(code, text);
        protected void IncVersion(int code, string text) => AddReply(code, new[] { text });

        /// <summary>The final status reply: its code and text.</summary>
        public (int Status, string[] Text) Reply => (replyStatus != 0 ? replyStatus : statusCode, replyText.ToArray());

        private void Write(string level, string text) => LogSink(string.Format("{0} [{1}] {2}", level, kind.Prefix, text));

        private static string Format(string format, object[] args) => args == null || args.Length == 0 ? format : string.Format(format, args);

        protected void LogInfo(int code, string format, params object[] args) => Write("Info", Format(format, args));
        protected void LogWarning(int code, string format, params object[] args) => Write("Warning", Format(format, args));
        protected void LogDebug(int code, string format, params object[] args) => Write("Debug", Format(format, args));
        protected void writeDebugEx(int code, string format, object[] args) => LogDebug(code, format, args);
        protected void LogVL(int code, string format, params object[] args) => LogDebug(code, format, args);
        protected void LogFormat(string format, params object[] args) => LogDebug(0, format, args);

        protected void LogInfo(string text) => Write("Info", text);
        protected void logInfo(string text) => LogInfo(text);
        protected void Log2(string text) => LogInfo(text);

        protected void LogException(Exception ex) => Write("Error", ex.Message);
        protected void setError(Exception ex) => LogException(ex);
        protected void Log(Exception ex) => LogException(ex);

        /// <summary>A progress line: the step and how long it may take.</summary>
        protected void LogProgress(string step, int seconds, int maxSeconds)
        {
            if (verbose > 0)
                Write("Debug", step);
        }

        protected void setStatusListener(string step, int seconds, int maxSeconds) => LogProgress(step, seconds, maxSeconds);
        protected void LogV(string step, int seconds, int maxSeconds) => LogProgress(step, seconds, maxSeconds);

        /// <summary>Begins and ends the verbose progress of a step.</summary>
        protected void BeginVerbose(string name) => verbose++;
        protected void EndVerbose() => verbose = Math.Max(0, verbose - 1);
        protected void writeDebug(bool on) => verbose++;
        protected void enableVerbose(bool on) => verbose++;
        protected void disableVerbose() => EndVerbose();

        protected void checkParameters(IList<string> args, int count) => RequireArguments(args, count);

        /// <summary>Refuses a command with fewer parameters than it needs.</summary>
        protected void RequireArguments(IList<string> args, int count)
        {
            if (args == null || args.Count < count)
                throw new ResourceException(1, "Invalid parameters: {0} expected", count);
        }

        #endregion

        #region Locks and health monitor

        private string LockName(string what) => string.Join(":", what ?? kind.Prefix, vhostName?.ToUpper(), m_name_?.ToUpper());

        /// <summary>Takes the resource's lock, waiting up to timeoutMs (0 = as long as it takes).</summary>
        protected bool AcquireLock(string what, int timeoutMs)
        {
            SemaphoreSlim sem;
            lock (locks)
            {
                if (!locks.TryGetValue(LockName(what), out sem))
                    locks[LockName(what)] = sem = new SemaphoreSlim(1, 1);
            }
            if (held.Contains(sem))
                return true;
            if (!sem.Wait(timeoutMs <= 0 ? Timeout.Infinite : timeoutMs))
                return false;
            held.Add(sem);
            return true;
        }

        /// <summary>Takes the resource's lock if it is free.</summary>
        protected bool TryAcquireLock(string what) => AcquireLock(what, 1);

        protected bool checkApplication(string what, int timeoutMs) => AcquireLock(what, timeoutMs);
        protected bool checkResource(string what) => TryAcquireLock(what);

        protected void ReleaseLock()
        {
            foreach (var sem in held)
                sem.Release();
            held.Clear();
        }

        private string MonitorName(string name) => name ?? string.Join(":", kind.Prefix, vhostName?.ToUpper(), m_name_?.ToUpper());

        protected void StartHealthMonitor(string name)
        {
            lock (Monitored)
                Monitored.Add(MonitorName(name));
            LogDebug(0, "Health monitor started for {0}", MonitorName(name));
        }

        protected void StopHealthMonitor(string name)
        {
            lock (Monitored)
                Monitored.Remove(MonitorName(name));
            LogDebug(0, "Health monitor stopped for {0}", MonitorName(name));
        }

        protected void startMonitor(string name) => StartHealthMonitor(name);
        protected void stopMonitor(string name) => StopHealthMonitor(name);

        #endregion

        #region Settings and configuration

        /// <summary>A global setting (DxVhost.xml &lt;globalsettings&gt;) by its id.</summary>
        protected bool TryGetSetting(string key, out string value) => settings.TryGetValue(key, out value);

        protected virtual void LoadSettings()
        {
        }

        /// <summary>Loads the configuration: the settings from the document, then the vhost's element and this worker's.</summary>
        public void LoadConfiguration(XmlDocument doc, XmlElement element, XmlElement vhost)
        {
            settings = DxVhostInfo.Load(doc).globalsettings;
            LoadSettings();
            if (kind.IsApplication && element != null)
                LoadFromXml(element);
            var v = vhost ?? (kind.IsApplication ? element?.ParentNode as XmlElement : element);
            if (v != null)
                LoadVhostElement(v);
        }

        /// <summary>Takes the vhost's element: this node's role in it, and the vhost's own settings.</summary>
        protected void LoadVhostElement(XmlElement vhost)
        {
            string local = LocalNodeName();
            var active = vhost.SelectNodes("nodes/node").OfType<XmlElement>()
                .FirstOrDefault(n => n.GetAttribute("status") is "Active" or "Frozen");
            m_activeNode_ = active?.GetAttribute("name");
            isPassive = !local.Equals(m_activeNode_, StringComparison.OrdinalIgnoreCase);
            m_role_ = vhost.SelectNodes("nodes/node").OfType<XmlElement>()
                .Any(n => n.GetAttribute("name").Equals(local, StringComparison.OrdinalIgnoreCase));
            if (!kind.IsApplication)
                ApplyConfigElement(vhost);
        }

        protected virtual void ApplyConfigElement(XmlElement vhost)
        {
        }

        /// <summary>Reads this application from its element (the three dialects chain to one another).</summary>
        protected virtual void LoadFromXml(XmlElement element) => LoadConfig(element);

        protected virtual void LoadConfig(XmlElement element)
        {
            SetName(element.GetAttribute("name"));
            statusText = element.GetAttribute("status");
        }

        protected void loadElement(XmlElement element) => LoadFromXml(element);
        protected void UpdateConfig(XmlElement element) => LoadFromXml(element);

        /// <summary>Writes this application to its element.</summary>
        protected virtual void SaveToXml(XmlElement element) => SaveConfig(element);

        protected virtual void SaveConfig(XmlElement element)
        {
            element.SetAttribute("name", m_name_?.ToUpper());
            element.SetAttribute("status", statusText ?? "");
        }

        /// <summary>Saves the edited configuration; notify broadcasts the change to the cluster (here: the log).</summary>
        private protected void SaveConfiguration(XmlConfigWriterHandle file, XmlDocument doc, bool notify, string[] notifyArgs = null)
        {
            file.Save(doc);
            if (notify || notifyArgs != null)
                LogDebug(0, "Configuration changed{0}", notifyArgs == null ? "" : ": " + string.Join(",", notifyArgs));
        }

        /// <summary>Edits this application's element of its vhost under the file lock (Add makes it, Remove takes it out after the callback).</summary>
        protected void editConfig(EditAction action, EditCallback callback, bool notify)
        {
            using (var file = new XmlConfigWriterHandle(configPath, false, 30000))
            {
                var doc = new XmlDocument();
                file.Load(doc);
                settings = DxVhostInfo.Load(doc).globalsettings;
                LoadSettings();
                var vhost = doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name = \"" + vhostName?.ToUpper() + "\"]") as XmlElement
                    ?? throw new ResourceException(1, "Vhost {0} does not exist", vhostName);
                LoadVhostElement(vhost);
                var element = vhost.ChildNodes.OfType<XmlElement>().FirstOrDefault(e =>
                    e.Name == kind.Element && e.GetAttribute("name").Equals(GetName(), StringComparison.OrdinalIgnoreCase));
                if (action == EditAction.Add)
                {
                    if (element != null)
                        throw new ResourceException(1, "[{0}] already exists in {1}", GetName(), vhostName);
                    element = (XmlElement)vhost.AppendChild(doc.CreateElement(kind.Element));
                }
                else if (element == null)
                    throw new ResourceException(1, "{0} {1} does not exist in vhost {2}", kind.Element, GetName(), vhostName);
                callback(element);
                if (action == EditAction.Remove)
                    vhost.RemoveChild(element);
                SaveConfiguration(file, doc, notify);
            }
        }

        protected void EditConfiguration(EditAction action, EditCallback callback, bool notify) => editConfig(action, callback, notify);

        #endregion

        #region Worker registry and the vhost's applications

        /// <summary>The worker kinds, found among ServiceBase's subclasses.</summary>
        private static List<WorkerKind> Registry
        {
            get
            {
                lock (locks)
                    return registry ??= typeof(ServiceBase).Assembly.GetTypes()
                        .Where(t => t.IsSubclassOf(typeof(ServiceBase)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                        .Select(t => (ServiceBase)Activator.CreateInstance(t))
                        .Select(w => { w.kind.AddCommand = "add-" + w.serviceType; return w.kind; }).ToList();
            }
        }

        /// <summary>The worker kind stored as this element; null if none.</summary>
        public static WorkerKind FindKind(string element) => Registry.FirstOrDefault(m => m.Element == element);

        /// <summary>A worker for an application element of a vhost; null for other elements.</summary>
        protected ServiceBase CreateWorker(XmlNode node)
        {
            var m = FindKind(node.Name);
            if (m == null || !m.IsApplication)
                return null;
            var worker = (ServiceBase)Activator.CreateInstance(m.WorkerType);
            worker.vhostName = vhostName;
            worker.LoadFromXml((XmlElement)node);
            worker.LoadVhostElement((XmlElement)node.ParentNode);
            return worker;
        }

        /// <summary>Hands this worker's settings and role to an application worker.</summary>
        protected void AttachWorker(ServiceBase worker, bool load)
        {
            worker.parent = this;
            worker.settings = settings;
            if (load)
                worker.LoadSettings();
        }

        /// <summary>A command's worker: one of the kinds with a [Command] method of that name.</summary>
        public static bool TryRun(string command, IList<string> parameters, out (int Status, string[] Text) reply)
        {
            foreach (var m in Registry)
            {
                var method = m.WorkerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(x => x.GetCustomAttribute<CommandAttribute>()?.Name == command);
                if (method == null && command != m.AddCommand)
                    continue;
                using (var worker = (ServiceBase)Activator.CreateInstance(m.WorkerType))
                {
                    try
                    {
                        if (method != null)
                            method.Invoke(worker, new object[] { parameters });
                        else
                            worker.AddCommand(parameters);
                    }
                    catch (TargetInvocationException ex)
                    {
                        worker.AddReply(1, new[] { ex.InnerException.Message });
                    }
                    catch (Exception ex)
                    {
                        worker.AddReply(1, new[] { ex.Message });
                    }
                    reply = worker.Reply;
                    return true;
                }
            }
            reply = default;
            return false;
        }

        /// <summary>add-&lt;service type&gt; (add-docker, add-service, add-share): VHOST NAME [parameters...] adds the application to its vhost.</summary>
        private void AddCommand(IList<string> args)
        {
            RequireArguments(args, 2);
            if (string.IsNullOrEmpty(args[1]))
                throw new ResourceException(1, "Invalid parameters: a {0} name expected", kind.Element);
            SetVhostName(args[0]);
            SetName(args[1]);
            var rest = args.Skip(2).ToList();
            LoadArguments(rest, new List<byte[]>());
            LoadParameters(rest, new List<byte[]>());
            Add();
            AddReply(GetStatus(), new[] { string.Format("Add {0} completed with status {1}", kind.Element, GetStatus()) });
        }

        /// <summary>start-/stop-/remove-&lt;service type&gt;: VHOST NAME loads the application from its vhost (remove: takes it out)
        /// and, where the vhost is active on this node, runs the step on it.</summary>
        protected void RunCommand(IList<string> args, EditAction action, Action step, string name)
        {
            RequireArguments(args, 2);
            SetVhostName(args[0]);
            SetName(args[1]);
            editConfig(action, LoadFromXml, action == EditAction.Remove);
            if (!isPassive)
                step();
            AddReply(GetStatus(), new[] { string.Format("{0} completed with status {1}", name, GetStatus()) });
        }

        protected virtual void LoadArguments(IList<string> args, IList<byte[]> data)
        {
        }

        protected virtual void LoadParameters(IList<string> args, IList<byte[]> data)
        {
        }

        #endregion

        #region Lifecycle

        /// <summary>Adds the application to its vhost's configuration and, where the vhost is active here, starts it.</summary>
        public void Add()
        {
            editConfig(EditAction.Add, SaveToXml, true);
            if (!isPassive)
            {
                AddService();
                Start();
            }
        }

        protected void InitializeResource() => Add();

        /// <summary>Virtualizes the application (service / docker / share).</summary>
        protected void Create()
        {
            AddService();
            Start();
        }

        protected void StartInstance() => Create();

        protected void Delete()
        {
            RemoveService();
            Devirtualize();
        }

        protected void ReactivateInstance() => Delete();

        protected void Stop()
        {
            StartService();
            StartDocker();
            StartFileShare();
        }

        protected void StartAll() => Stop();

        protected void Refresh()
        {
            StopService();
            StopDocker();
            StopShare();
        }

        protected void StopInstance() => Refresh();

        protected virtual void AddService() { }
        protected virtual void Start() { }
        protected virtual void RemoveService() { }
        protected virtual void Devirtualize() { }
        protected virtual void StartService() { }
        protected virtual void StartDocker() { }
        protected virtual void StartFileShare() { }
        protected virtual void StopService() { }
        protected virtual void StopDocker() { }
        protected virtual void StopShare() { }

        public virtual void OnStopping(bool creating) { }
        public virtual void OnStarted(bool creating) { }
        public virtual void OnDeactivating(bool creating) { }
        public virtual void OnActivated(bool creating) { }
        public virtual void OnNodeAdded(bool creating) { }
        public virtual void PrepareOnNewNode(bool creating) { }

        /// <summary>The vhost started here: start the application.</summary>
        public void StartApplication()
        {
            statusCode = 0;
            Stop();
        }

        /// <summary>The vhost stops: stop the application.</summary>
        public void StopApplication(string status)
        {
            statusText = status;
            Refresh();
        }

        /// <summary>Nodes were added to the vhost; local: this node is one of them.</summary>
        public void AddNodes(bool local)
        {
            OnNodeAdded(local);
            PrepareOnNewNode(local);
        }

        /// <summary>Nodes were removed from the vhost; local: this node is one of them.</summary>
        public void RemoveNodes(string[] nodes, bool local)
        {
            if (local)
                StopHealthMonitor(null);
        }

        /// <summary>The vhost is frozen or unfrozen: health monitoring stops or starts.</summary>
        public void Freeze(bool local)
        {
            OnDeactivating(local);
            OnStopping(local);
        }

        public void Unfreeze(bool local)
        {
            OnActivated(local);
            OnStarted(local);
        }

        /// <summary>A node of the vhost is enabled or disabled; the application stays as it is.</summary>
        public void EnableNode(bool local) { }
        public void DisableNode(bool local) { }

        /// <summary>Per-element updates inside the vhost's locked edit: the worker takes the element as it now is.</summary>
        public void UpdateAddedNodes(XmlElement element, HashSet<string> addedNodes) => LoadVhostElement((XmlElement)element.ParentNode);
        public void UpdateRemovedNodes(XmlElement element, string[] removedNodes, bool local) => LoadVhostElement((XmlElement)element.ParentNode);
        public void UpdateFrozen(XmlElement element, bool local) => LoadVhostElement((XmlElement)element.ParentNode);
        public void UpdateUnfrozen(XmlElement element, bool local) => LoadVhostElement((XmlElement)element.ParentNode);

        /// <summary>Steps around starting and stopping the vhost's resources; nothing to do on one node.</summary>
        protected void PrepareStart() { }
        protected void WaitForStartup() { }
        protected void PrepareStop() { }
        protected void CompleteStop() { }
        protected void assumeVirtualHost() => PrepareStart();
        protected void releaseVirtualHost() => WaitForStartup();
        protected void restartRecoveryOff() => PrepareStop();
        protected void cleanupAfterStop() => CompleteStop();
        protected void priorityChange() { }
        protected void SetAutoStart(bool on) { }
        protected void SetAutoRecover(bool on) { }

        /// <summary>The registry monitor is a Windows feature.</summary>
        protected void MonitorRegistryStart() { }
        protected void MonitorRegistryStop() { }
        protected void unsetVirtualHostVariables(string name) { }
        protected bool VerifyTakesVirtualHostNames() => true;

        #endregion

        #region Processes and ports

        protected int ExecuteProcess(string exe, string args, int timeoutMs, object state) =>
            HostUtilities.RunExternal(exe, args, timeoutMs, line => LogDebug(0, "{0}", line), line => LogDebug(0, "{0}", line), state, null);

        protected int RunProcess(string exe, string args, int timeoutMs, object state) => ExecuteProcess(exe, args, timeoutMs, state);

        /// <summary>Opens or closes a port in the firewall (firewalld, absent here: logged).</summary>
        protected void MapPort(bool add, int port, string name) =>
            LogDebug(0, "{0} port {1} for {2}: no firewall to configure", add ? "Open" : "Close", port, name);

        #endregion

        protected virtual void ReleaseController(bool disposing)
        {
            ReleaseLock();
        }

        public void Dispose()
        {
            ReleaseController(true);
        }
    }
}
