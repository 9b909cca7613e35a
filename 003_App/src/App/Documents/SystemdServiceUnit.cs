/*
 * Controls one systemd service over the system D-Bus. The constructor resolves a service name to a
 * unit object path, falling back to a template instance when needed, and builds unit and service
 * proxies on the shared connection. The properties and methods then read D-Bus properties or call
 * the shared systemd manager proxy synchronously. Each property read and manager call goes through
 * WaitForTask, so each one blocks the caller for at most fifteen seconds. Start and stop run as
 * polling loops that read State every 100 ms until the unit leaves a transitional state or a
 * deadline passes. When AppFiles.NoSystemd is set, no proxies are built, and any call that reaches
 * EnsureAvailable throws.
 */
using App.Persistence;
using Cluster;
using ObtaLio.Systemd1;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Tmds.DBus;
using App.Caching;

namespace App.Documents
{
    internal class SystemdServiceUnit : DBusConnectionProvider, IDisposable
    {
        /// <summary>
        /// Inactive is numbered 1, so this enum's default value 0 is not a named state.
        /// </summary>
        public enum UnitState
        {
            Inactive = 1,
            Activating,
            Deactivating,
            Active,
            Reloading,
            Refreshing,
            Unknown
        }

        /// <summary>
        /// This property hides the base class's GetSharedConnection method, so inside this class
        /// the bare name reads this flag. The connection itself must be fetched as
        /// DBusConnectionProvider.GetSharedConnection().
        /// </summary>
        public static new bool GetSharedConnection
        {
            get { return !AppFiles.NoSystemd; }
        }
        private const int TaskTimeoutMs = 15000;
        /// <summary>
        /// Blocks until the task ends. A task still running after 15 seconds becomes a
        /// TimeoutException, while a faulted task makes Wait throw an AggregateException wrapping
        /// its error.
        /// </summary>
        private static void WaitForTask(Task task)
        {
            if (!task.Wait(TaskTimeoutMs))
                throw new TimeoutException("D-Bus task failed to complete within timeout period");
        }
        private ObjectPath unitPath;
        private ISystemdUnit unit = null;
        private ISystemdService service = null;
        private static ISystemdManager manager = null;
        /// <summary>
        /// Creates the systemd manager proxy once and reuses it for every instance. It locks
        /// connectionLock, the same object the base class locks while opening the connection; C#
        /// locks are reentrant, so calling the base method inside this lock does not deadlock.
        /// </summary>
        protected static ISystemdManager GetManager()
        {
            EnsureAvailable();
            lock (connectionLock)
            {
                if (manager == null)
                    manager = DBusConnectionProvider.GetSharedConnection().CreateProxy<ISystemdManager>("org.freedesktop.systemd1", new ObjectPath("/org/freedesktop/systemd1"));

                return manager;
            }
        }
        /// <summary>
        /// Reads one unit property synchronously. unit is null when the constructor ran without
        /// systemd, and EnsureAvailable throws its own exception before that null proxy is touched.
        /// </summary>
        private object GetUnitProperty(string propertyName)
        {
            EnsureAvailable();
            var task = unit.GetAsync(propertyName);
            WaitForTask(task);
            return task.Result;
        }
        /// <summary>
        /// Same as GetUnitProperty but reads from the service proxy, which is where StatusText,
        /// Result, User, Environment and ExecStart are requested.
        /// </summary>
        private object GetServiceProperty(string propertyName)
        {
            EnsureAvailable();
            var task = service.GetAsync(propertyName);
            WaitForTask(task);
            return task.Result;
        }
        public string Name
        {
            get { return serviceName; }
        }
        /// <summary>
        /// Maps systemd's ActiveState and SubState onto four enum values. A failed unit counts as
        /// Inactive. A unit that is 'activating' in sub-state 'auto-restart' is also reported as
        /// Inactive, so the start logic treats it as stopped. Any unlisted ActiveState string falls
        /// to Inactive.
        /// </summary>
        public UnitState State
        {
            get
            {
                string activeState = (string)GetUnitProperty("ActiveState");
                string subState = (string)GetUnitProperty("SubState");

                switch (activeState)
                {
                    case "active":
                        return UnitState.Active;

                    case "inactive":
                    case "failed":
                        return UnitState.Inactive;

                    case "activating":
                        return subState == "auto-restart" ? UnitState.Inactive : UnitState.Activating;

                    case "deactivating":
                        return UnitState.Deactivating;

                    default:
                        return UnitState.Inactive;
                }
            }
        }
        /// <summary>
        /// Reads true only for UnitFileState 'disabled', so file states such as 'static' or
        /// 'masked' read as not disabled. The setter does nothing when the state already matches.
        /// Otherwise it enables the unit file (runtime false, force true) or disables it with
        /// runtime false.
        /// </summary>
        public bool IsDisabled
        {
            get
            {
                string activeState = (string)GetUnitProperty("UnitFileState");
                return activeState == "disabled";
            }
            set
            {
                string activeState = (string)GetUnitProperty("UnitFileState");
                bool disabled = activeState == "disabled";

                if (disabled != value)
                {
                    string[] files = new string[] { unitName };
                    Task task;

                    if (!value)
                        task = GetManager().EnableUnitFilesAsync(files, false, true);
                    else
                        task = GetManager().DisableUnitFilesAsync(files, false);

                    WaitForTask(task);
                }
            }
        }
        /// <summary>
        /// Only the exact file state 'enabled' counts, so 'enabled-runtime' and other states return
        /// false.
        /// </summary>
        public bool IsEnabledAtBoot
        {
            get
            {
                string fileState = (string)GetUnitProperty("UnitFileState");
                return fileState == "enabled";
            }
        }
        private string serviceName = string.Empty;
        private string unitName = string.Empty;
        /// <summary>
        /// Default wait for Start and Stop: 300000 ms, which is five minutes.
        /// </summary>
        private int timeout = 300000;
        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }
        public IEnumerable<SystemdServiceUnit> Dependents
        {
            get { return new SystemdServiceUnit[0]; }
        }
        public IEnumerable<SystemdServiceUnit> Requirements
        {
            get { return new SystemdServiceUnit[0]; }
        }
        public string[] Environment
        {
            get { return GetEnvironment(); }
        }
        /// <summary>
        /// Sets unitPath to the unit's object path, built from the name through
        /// AppFiles.EncodeBusPath. Returns false when systemd reports LoadState 'not-found'.
        /// Without systemd it returns true without building proxies, so the constructor's fallback
        /// search never runs in that case.
        /// </summary>
        private bool TryBindUnit(string fullName)
        {
            unitPath = new ObjectPath("/org/freedesktop/systemd1/unit/" + AppFiles.EncodeBusPath(fullName));
            if (GetSharedConnection)
            {
                unit = DBusConnectionProvider.GetSharedConnection().CreateProxy<ISystemdUnit>("org.freedesktop.systemd1", unitPath);
                // Whether the unit exists is decided by this property read; the service proxy is
                // built only after the check passes.
                string loadState = (string)GetUnitProperty("LoadState");
                if (loadState == "not-found")
                    return false;
                service = DBusConnectionProvider.GetSharedConnection().CreateProxy<ISystemdService>("org.freedesktop.systemd1", unitPath);
            }

            return true;
        }
        /// <summary>
        /// Accepts the name with or without the '.service' suffix, whose length of eight is
        /// stripped here: 'web' and 'web.service' both give serviceName 'web' and unitName
        /// 'web.service'. If that unit is not found, the name is matched as a possible template
        /// instance against the installed unit files. If nothing binds, a plain Exception is
        /// thrown.
        /// </summary>
        public SystemdServiceUnit(string name, bool create = false)
        {
            string fullName = name;
            if (fullName.EndsWith(".service"))
                name = name.Substring(0, name.Length - 8);
            else
                fullName = name + ".service";

            if (TryBindUnit(fullName))
            {
                serviceName = name;
                unitName = fullName;
            }
            else
            {
                // Splits 'App@Node1' into template 'App@.service' and instance 'node1',
                // lower-cased. A name with no '@', or one starting with '@', keeps its full unit
                // name and only gets a case-insensitive retry.
                int atIndex = name.IndexOf('@');
                string templateName = atIndex > 0 ? name.Substring(0, atIndex + 1) + ".service" : fullName;
                string instance = (atIndex > 0) ? name.Substring(atIndex + 1).ToLower() : null;
                var listTask = GetManager().ListUnitFilesAsync();
                WaitForTask(listTask);
                var files = listTask.Result;
                foreach (var file in files)
                {
                    string fileName = GetFileName(file.Path);
                    if (fileName.Equals(templateName, StringComparison.OrdinalIgnoreCase))
                    {
                        string candidate = fileName.Substring(0, fileName.Length - 8);
                        if (!string.IsNullOrEmpty(instance))
                            candidate += instance;
                        string candidateUnit = candidate + ".service";
                        if (TryBindUnit(candidateUnit))
                        {
                            serviceName = candidate;
                            unitName = candidateUnit;
                            return;
                        }
                    }
                }

                throw new Exception(string.Format("Service {0} does not exist", name));
            }
        }

        ~SystemdServiceUnit()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
        }
        protected virtual void Dispose(bool disposing)
        {
        }
        private static string GetFileName(string path)
        {
            int slash = path.LastIndexOf('/');
            if (slash < 0) return path;

            return path.Substring(slash + 1);
        }
        /// <summary>
        /// Turns an array of unit names into SystemdServiceUnit objects one at a time, on demand.
        /// It serves as its own enumerable, so GetEnumerator returns this same object at its
        /// current position.
        /// </summary>
        private class UnitEnumerator : IEnumerator<SystemdServiceUnit>, IEnumerator, IDisposable, IEnumerable<SystemdServiceUnit>, IEnumerable
        {
            public void Dispose()
            {
                if (current != null)
                {
                    current.Dispose();
                    current = null;
                }
            }

            private string[] names;

            private int index;

            private SystemdServiceUnit current;

            public UnitEnumerator(string[] unitNames)
            {
                names = unitNames;
                index = -1;
            }

            /// <summary>
            /// Builds the unit on first access and caches it until the next MoveNext. The
            /// constructor's 'does not exist' exception therefore surfaces here rather than in
            /// MoveNext. Throws InvalidOperationException before the first MoveNext or after the
            /// last name.
            /// </summary>
            SystemdServiceUnit IEnumerator<SystemdServiceUnit>.Current
            {
                get
                {
                    if (index < 0 || index >= names.Length)
                        throw new InvalidOperationException();

                    if (current == null)
                        current = new SystemdServiceUnit(names[index], false);

                    return current;
                }
            }

            public object Current
            {
                get
                {
                    return ((IEnumerator<SystemdServiceUnit>)this).Current;
                }
            }

            /// <summary>
            /// Disposes the unit built for the previous position before advancing, so at most one
            /// unit object is held at a time.
            /// </summary>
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

            public IEnumerator<SystemdServiceUnit> GetEnumerator()
            {
                return this;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this;
            }
        }

        /// <summary>
        /// Lists the installed unit files, keeps service files that are not templates, and defers
        /// building each unit until the caller reads it. The '@' test looks at the character just
        /// before '.service'. For 'worker@.service', index 6 is '@', so it is skipped; for
        /// 'worker.service', index 5 is 'r', so it is kept.
        /// </summary>
        public static IEnumerable<SystemdServiceUnit> EnumerateServices()
        {
            var listTask = GetManager().ListUnitFilesAsync();
            WaitForTask(listTask);

            var names = new List<string>();
            foreach (var file in listTask.Result)
            {
                string fileName = GetFileName(file.Path);
                if (fileName.EndsWith(".service") && fileName[fileName.Length - 9] != '@')
                    names.Add(fileName);
            }

            return new UnitEnumerator(names.ToArray());
        }

        public void Start()
        {
            StartWithTimeout(timeout);
        }
        /// <summary>
        /// Polls State every 100 ms, sleeping before the first check. Returns true as soon as the
        /// unit leaves the given state, or false once the deadline has passed. Each poll makes two
        /// property reads, and either read can throw a TimeoutException of its own.
        /// </summary>
        private bool WaitWhileState(UnitState state, Timestamp deadline)
        {
            while (true)
            {
                System.Threading.Thread.Sleep(100);
                if (State != state)
                    return true;
                if (Timestamp.Now() > deadline)
                    return false;
            }
        }
        /// <summary>
        /// Checked before D-Bus work. It passes only when GetSharedConnection is true, that is,
        /// when AppFiles.NoSystemd is unset.
        /// </summary>
        private static void EnsureAvailable()
        {
            if (GetSharedConnection)
                return;

            throw new Exception("System service control is unavailable -- is this running in a container?");
        }
        /// <summary>
        /// Drives the unit to Active before the deadline. A pass settles a deactivating unit,
        /// clears leftovers on an inactive one, issues a start job and waits out activation,
        /// returning once the unit is Active. Otherwise it reads the service's StatusText and
        /// Result and throws ServiceStartFailureException. The loop repeats only through the single
        /// reset-and-retry allowed for start-limit results.
        /// </summary>
        public void StartWithTimeout(int timeoutMs)
        {
            EnsureAvailable();

            bool resetAttempted = false;
            Timestamp start = Timestamp.Now();
            Timestamp deadline = start + timeoutMs;

            while (true)
            {
                UnitState state = State;
                if (state == UnitState.Deactivating)
                {
                    if (!WaitWhileState(UnitState.Deactivating, deadline))
                        throw new TimeoutException("Timeout waiting for service to stabilize");

                    state = State;
                }

                if (state == UnitState.Inactive)
                {
                    // A unit waiting to auto-restart is stopped first, so the explicit start
                    // replaces the pending restart. A failed or start-limited unit has its failure
                    // state reset so that systemd accepts the new start.
                    string subState = (string)GetUnitProperty("SubState");
                    switch (subState)
                    {
                        case "auto-restart":
                            var stopTask = GetManager().StopUnitAsync(unitName, "fail");
                            WaitForTask(stopTask);
                            break;

                        case "failed":
                        case "start-limit":
                        case "start-limit-hit":
                            Task resetTask = GetManager().ResetFailedUnitAsync(unitName);
                            WaitForTask(resetTask);
                            break;
                    }

                    // With job mode 'fail', systemd refuses the request if it conflicts with an
                    // already queued job. A returned job path of '/' counts as no job and raises
                    // status 1.
                    var startTask = GetManager().StartUnitAsync(unitName, "fail");
                    WaitForTask(startTask);

                    var job = startTask.Result;
                    if (job == ObjectPath.Root)
                        throw new ServiceStartFailureException("Failed to issue service start command", 1);

                    state = UnitState.Activating;
                }

                if (state == UnitState.Activating)
                {
                    if (!WaitWhileState(UnitState.Activating, deadline))
                        throw new TimeoutException("Timeout waiting for service to start");

                    state = State;
                }

                if (state == UnitState.Active)
                    return;

                // Reached only when the unit ended up neither Active nor in a transitional state.
                // Status starts at 1 and is replaced for the 'exit-code' result.
                string statusText = (string)GetServiceProperty("StatusText");
                string result = (string)GetServiceProperty("Result");
                int status = 1;
                switch (result)
                {
                    case "start-limit":
                    case "start-limit-hit":
                        // resetAttempted allows one reset-and-retry per call, so a unit that keeps
                        // hitting its start limit ends in the exception below.
                        if (!resetAttempted)
                        {
                            resetAttempted = true;
                            var resetTask = GetManager().ResetFailedUnitAsync(unitName);
                            WaitForTask(resetTask);
                            continue;
                        }
                        break;

                    case "exit-code":
                        try
                        {
                            // Uses the Timeout field that GetExecCommands fills for the first
                            // ExecStart entry. If the list is empty or the read fails, status
                            // becomes 999.
                            var commands = GetExecCommands();
                            status = commands[0].Timeout;
                        }
                        catch
                        {
                            status = 999;
                        }
                        break;
                }

                if (string.IsNullOrEmpty(statusText) && string.IsNullOrEmpty(result))
                    throw new ServiceStartFailureException("Failed to start service", status);

                var details = new List<string>();
                if (!string.IsNullOrEmpty(statusText))
                    details.Add(string.Format("Status: {0}", statusText));
                if (!string.IsNullOrEmpty(result))
                    details.Add(string.Format("Result: {0}", result));

                throw new ServiceStartFailureException(string.Format("Failed to start service: {0}", string.Join(", ", details)), status);
            }
        }
        public void Stop()
        {
            StopWithTimeout(timeout);
        }
        /// <summary>
        /// Follows the same pattern as the start logic. It waits out an activation, issues a stop
        /// job in mode 'fail' if the unit is Active, waits for deactivation, and requires Inactive
        /// at the end. Because State maps 'failed' to Inactive, a unit that failed while stopping
        /// still counts as stopped. A '/' job path raises ServiceStartFailureException with status
        /// 1.
        /// </summary>
        public void StopWithTimeout(int timeoutMs)
        {
            EnsureAvailable();
            Timestamp start = Timestamp.Now();
            Timestamp deadline = start + timeoutMs;
            UnitState state = State;
            if (state == UnitState.Activating)
            {
                if (!WaitWhileState(UnitState.Activating, deadline))
                    throw new TimeoutException("Timeout waiting for service to stabilize");

                state = State;
            }

            if (state == UnitState.Active)
            {
                var stopTask = GetManager().StopUnitAsync(unitName, "fail");
                WaitForTask(stopTask);
                var job = stopTask.Result;
                if (job == ObjectPath.Root)
                    throw new ServiceStartFailureException("Failed to issue service stop command", 1);
                state = UnitState.Deactivating;
            }

            if (state == UnitState.Deactivating)
            {
                if (!WaitWhileState(UnitState.Deactivating, deadline))
                    throw new TimeoutException("Timeout waiting for service to stop");

                state = State;
            }

            if (state != UnitState.Inactive)
            {
                // Re-reads the raw systemd states for the message, because State has already
                // collapsed them.
                string activeState = (string)GetUnitProperty("ActiveState");
                string subState = (string)GetUnitProperty("SubState");
                string statusText = (string)GetServiceProperty("StatusText");
                throw new Exception(string.Format("Failed to stop service: In state {0} sub {1}, status {2}", activeState, subState, statusText));
            }
        }
        /// <summary>
        /// Disables the unit file twice, first with runtime false and then with runtime true, so
        /// both persistent links and runtime-only links are removed.
        /// </summary>
        public void Disable()
        {
            var task = GetManager().DisableUnitFilesAsync(new string[] { unitName }, false);
            WaitForTask(task);
            task = GetManager().DisableUnitFilesAsync(new string[] { unitName }, true);
            WaitForTask(task);
        }
        /// <summary>
        /// Enables the unit file with runtime false and force true, the same call the IsDisabled
        /// setter makes.
        /// </summary>
        public void Enable(bool runtime = true)
        {
            var task = GetManager().EnableUnitFilesAsync(new string[] { unitName }, false, true);
            WaitForTask(task);
        }
        /// <summary>
        /// An empty User property means systemd runs the service as root, so "root" is returned
        /// instead.
        /// </summary>
        public string GetUser()
        {
            string user = (string)GetServiceProperty("User");
            if (string.IsNullOrEmpty(user))
                user = "root";
            return user;
        }
        /// <summary>
        /// Converts each entry of an Exec property into a NodeRecord by copying public fields in
        /// the order GetFields lists them, until either side runs out. D-Bus structs arrive as
        /// value tuples, which hold at most seven elements before a nested Rest tuple. When the
        /// copy reaches Rest, it steps into that tuple and continues from its first field, so
        /// NodeRecord's field order must match the struct's element order.
        /// </summary>
        private NodeRecord[] GetExecCommands(string propertyName = "ExecStart")
        {
            var commands = new List<NodeRecord>();
            var entries = (IEnumerable)GetServiceProperty(propertyName);
            foreach (var entry in entries)
            {
                var source = entry;
                var command = new NodeRecord();
                var sourceFields = source.GetType().GetFields().GetEnumerator();
                var targetFields = command.GetType().GetFields().GetEnumerator();
                while (sourceFields.MoveNext() && targetFields.MoveNext())
                {
                    var sourceField = (FieldInfo)sourceFields.Current;
                    var targetField = (FieldInfo)targetFields.Current;

                    if (sourceField.Name == "Rest")
                    {
                        source = sourceField.GetValue(source);
                        sourceFields = source.GetType().GetFields().GetEnumerator();
                        sourceFields.MoveNext();
                        sourceField = (FieldInfo)sourceFields.Current;
                    }

                    targetField.SetValue(command, sourceField.GetValue(source));
                }

                commands.Add(command);
            }

            return commands.ToArray();
        }
        public string GetExecPath()
        {
            var commands = GetExecCommands();
            return commands[0].Title;
        }
        /// <summary>
        /// Copies the Aliases list of the first command and drops its first element. With no
        /// commands, it returns an empty array.
        /// </summary>
        public string[] GetExecArguments()
        {
            var commands = GetExecCommands();
            if (commands == null || commands.Length == 0)
                return new string[0];

            var arguments = new List<string>(commands[0].Aliases);
            arguments.RemoveAt(0);
            return arguments.ToArray();
        }
        /// <summary>
        /// Any value that is not a string array, including null, yields an empty array, so callers
        /// never receive null.
        /// </summary>
        private string[] GetEnvironment()
        {
            string[] environment = GetServiceProperty("Environment") as string[];
            return environment ?? new string[0];
        }
    }
}
