/*
 * Hosts the process as a long-running service. Execute installs an assert hook, names the process
 * and parses the command line. RunService then runs the start-up hooks, optionally switches user
 * and capabilities, claims a name on the system D-Bus, and blocks until a stop is requested. The
 * wait is a Monitor.Wait on syncRoot, woken by the SIGTERM/SIGQUIT handler. That handler cancels
 * default termination so OnStopping and connection cleanup still run, and Stop reaches it by
 * sending SIGTERM to the process itself. Log output goes to a combined delegate that threads can
 * change without locking.
 */
using Cluster;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using Tmds.DBus;

namespace App.Persistence
{
    public class ServiceRunner : IDisposable
    {
        /// <summary>
        /// Must be set before Execute, because it names the process and log identity and forms the
        /// D-Bus name requested in RunService.
        /// </summary>
        public string ServiceName;

        public bool IsConsoleMode;

        public bool IsTraceEnabled;

        public bool IsStarted;

        /// <summary>
        /// This is RunService's return value, and it stays 0 unless something assigns it.
        /// </summary>
        public int ExitCode;

        /// <summary>
        /// Opened in RunService only when systemd is in use, and disposed there after OnStopping;
        /// null otherwise.
        /// </summary>
        public Connection DBusConnection;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private LogCallback logHandler;

        internal UsageBuilder usageBuilder;

        private string runAsUser;

        private string capabilities;

        private const int SigTerm = 15;

        [DllImport("libc.so.6", EntryPoint = "kill")]
        private static extern int Kill(int pid, int signal);

        [DllImport("libc.so.6", EntryPoint = "getpid")]
        private static extern int GetPid();

        /// <summary>
        /// Stays 0 until RunService records getpid just before it starts waiting. Stop skips kill
        /// while this is 0, because POSIX kill with pid 0 would signal the whole process group.
        /// </summary>
        private int processId;

        private object syncRoot;

        private bool stopRequested;

        private PosixSignalRegistration sigtermRegistration;

        private PosixSignalRegistration sigquitRegistration;

        internal delegate void LogCallback(int id, DxComLogSeverity level, string format, object[] args);

        /// <summary>
        /// Adds a handler without a lock. It combines the delegate it last saw with the new one and
        /// swaps the result in with CompareExchange, retrying if another thread changed logHandler
        /// in between.
        /// </summary>
        internal void AddLogHandler(LogCallback handler)
        {
            var current = logHandler;
            LogCallback previous;
            do
            {
                previous = current;
                var combined = (LogCallback)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref logHandler, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// Removes a handler with the same compare-and-swap retry loop; removing a handler that is
        /// not registered leaves the delegate unchanged.
        /// </summary>
        internal void RemoveLogHandler(LogCallback handler)
        {
            var current = logHandler;
            LogCallback previous;
            do
            {
                previous = current;
                var remaining = (LogCallback)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref logHandler, remaining, previous);
            }
            while (!ReferenceEquals(current, previous));
        }

        public ServiceRunner()
        {
            usageBuilder = new UsageBuilder();
            usageBuilder.AddEntry("Service Management (INTERNAL USE ONLY)", "run-service", "Run program as a system service" + "\n-f Write log messages to stdout");
        }

        ~ServiceRunner()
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

        /// <summary>
        /// Setting the flag alone would not wake RunService, which rechecks only after a pulse. The
        /// SIGTERM sent here reaches OnTerminationSignal, and that handler pulses.
        /// </summary>
        public void Stop()
        {
            stopRequested = true;
            if (processId != 0)
                Kill(processId, SigTerm);
        }

        protected virtual void OnStarting()
        {
        }

        protected virtual void OnConfigure(string[] args)
        {
        }

        protected virtual void OnStopping()
        {
        }

        protected virtual void OnInitialized()
        {
        }

        protected virtual void LogTestMessage()
        {
            WriteLog(10000, DxComLogSeverity.Information, "Test");
        }

        protected virtual void OnShutdown()
        {
        }

        /// <summary>
        /// Drops the message when no handler is registered.
        /// </summary>
        private void WriteLog(int id, DxComLogSeverity level, string format, params object[] args)
        {
            if (logHandler != null)
                logHandler(id, level, format, args);
        }

        /// <summary>
        /// Routes failed Debug assertions into the log by setting a private static hook through
        /// reflection. It tries Debug.s_ShowAssertDialog, then Debug.s_ShowDialog, then
        /// DebugProvider.s_FailCore. The first one found gets a delegate of the matching shape; if
        /// none exists, nothing changes.
        /// </summary>
        private void InstallAssertHandler()
        {
            var showAssertField = typeof(System.Diagnostics.Debug).GetField("s_ShowAssertDialog", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (showAssertField != null)
            {
                showAssertField.SetValue(null, new System.Action<string, string, string>(OnAssertFailed));
            }
            else
            {
                var showDialogField = typeof(System.Diagnostics.Debug).GetField("s_ShowDialog", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (showDialogField != null)
                {
                    showDialogField.SetValue(null, new System.Action<string, string, string, string>(OnAssertFailed));
                }
                else
                {
                    System.Type providerType = null;
                    foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
                    {
                        providerType = assembly.GetType("System.Diagnostics.DebugProvider", false);
                        if (providerType != null)
                        {
                            break;
                        }
                    }

                    if (providerType != null)
                    {
                        var failCoreField = providerType.GetField("s_FailCore", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                        if (failCoreField != null)
                        {
                            failCoreField.SetValue(null, new System.Action<string, string, string, string>(OnAssertFailed));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The two overloads match the three-string and four-string delegate shapes the hooks take.
        /// Both log event 1001 with the message and the stack trace.
        /// </summary>
        private void OnAssertFailed(string stackTrace, string message, string detailMessage)
        {
            WriteLog(1001, DxComLogSeverity.Error, "Assertion failed: {0}\n{1}", message, stackTrace);
        }

        private void OnAssertFailed(string stackTrace, string message, string detailMessage, string errorSource)
        {
            WriteLog(1001, DxComLogSeverity.Error, "Assertion failed: {0}\n{1}", message, stackTrace);
        }

        /// <summary>
        /// Setting Cancel stops the runtime from ending the process on this signal, so RunService
        /// can leave its wait and run OnStopping. The flag is set and pulsed under syncRoot, so a
        /// waiting RunService cannot miss it.
        /// </summary>
        private void OnTerminationSignal(PosixSignalContext context)
        {
            context.Cancel = true;

            lock (syncRoot)
            {
                stopRequested = true;
                Monitor.PulseAll(syncRoot);
            }
        }

        /// <summary>
        /// syncRoot is created before the signal handlers are registered, because the handler locks
        /// it. The lock is held through all of start-up, so a signal that arrives early waits in
        /// the handler until Monitor.Wait releases the lock, and the loop then sees the flag at
        /// once.
        /// </summary>
        protected int RunService()
        {
            syncRoot = new object();
            sigtermRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnTerminationSignal);
            sigquitRegistration = PosixSignalRegistration.Create(PosixSignal.SIGQUIT, OnTerminationSignal);

            lock (syncRoot)
            {
                OnStarting();

                if (!string.IsNullOrEmpty(runAsUser))
                    AppFiles.RunAsUser(runAsUser);

                if (!string.IsNullOrEmpty(capabilities))
                {
                    try
                    {
                        ObtaLio.PosixCapabilities.ApplyToProcess(capabilities);
                    }
                    catch (Exception ex)
                    {
                        // A capability failure is only printed, and start-up continues.
                        System.Console.WriteLine("Failed to set capabilities: {0}", ex.Message);
                    }
                }

                if (!AppFiles.NoSystemd)
                {
                    DBusConnection = new Connection(Address.System);
                    var connectTask = DBusConnection.ConnectAsync();
                    connectTask.Wait();
                }

                OnConfigure(new string[0]);

                if (!AppFiles.NoSystemd)
                {
                    // Requests a bus name made of a fixed prefix plus ServiceName.
                    // AllowReplacement and ReplaceExisting let this process take the name from a
                    // current owner and let a later process take it back.
                    var busName = "com.obtalio." + ServiceName;
                    var task = DBusConnection.RegisterServiceAsync(busName, null, ServiceRegistrationOptions.AllowReplacement | ServiceRegistrationOptions.ReplaceExisting);
                    task.Wait();
                    if (!task.IsCompletedSuccessfully)
                        throw new Exception("Failed to register DBus identity");
                }

                processId = GetPid();

                // Loops because Monitor.Wait can return without the flag being set. Each Wait
                // releases syncRoot until a pulse arrives.
                while (!stopRequested)
                    Monitor.Wait(syncRoot);

                OnStopping();

                if (DBusConnection != null)
                {
                    DBusConnection.Dispose();
                    DBusConnection = null;
                }
            }

            return ExitCode;
        }

        /// <summary>
        /// Runs only the first runner after asserting that exactly one was passed, and discards its
        /// exit code.
        /// </summary>
        public static void RunHost(ServiceRunner[] runners)
        {
            Trace.Assert(runners.Length == 1);
            runners[0].RunService();
        }

        /// <summary>
        /// Returns true when it handled the command line itself (ran the service, formatted XML or
        /// printed usage). It returns false only for an empty argument list, which Execute answers
        /// by running the service directly. Options are cut to two characters, so '-force' acts as
        /// '-f'. Example: for run-service -f -u svc, '-f' sets console mode; then, at index 2 with
        /// four arguments, 4 &lt; 4 fails, so 'svc' becomes runAsUser, and the service runs.
        /// </summary>
        protected virtual bool ParseArguments(string[] args, ref int exitCode)
        {
            if (args.Length == 0)
                return false;

            int index;
            switch (args[0].ToLower())
            {
                case "run-service":
                    index = 1;
                    break;

                // Reads an entire XML document from standard input and writes it back indented by
                // two spaces. A malformed document makes LoadXml throw.
                case "format-xml":

                    XmlDocument document = new XmlDocument();
                    document.LoadXml(Console.In.ReadToEnd());

                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.IndentChars = "  ";

                    using (var writer = XmlWriter.Create(Console.Out, settings))
                    {
                        document.WriteTo(writer);
                    }
                    return true;

                default:
                    PrintUsage();
                    return true;
            }

            while (index < args.Length)
            {
                string option = args[index].ToString().ToLower();
                option = option.Substring(0, Math.Min(2, option.Length));

                switch (option)
                {
                    case "-f":
                    case "/f":
                        IsConsoleMode = true;
                        break;

                    case "-u":
                        // The value must follow the option. When index + 2 exceeds Length, the
                        // value is missing and usage is printed instead.
                        if (args.Length < index + 2)
                        {
                            PrintUsage();
                            return true;
                        }

                        runAsUser = args[++index];
                        break;

                    case "-c":
                        if (args.Length < index + 2)
                        {
                            PrintUsage();
                            return true;
                        }

                        capabilities = args[++index];
                        break;

                    default:
                        PrintUsage();
                        return true;
                }

                index++;
            }

            exitCode = RunService();
            return true;
        }

        protected void PrintUsage()
        {
            global::System.Console.Write(usageBuilder.BuildUsage(null));
        }

        /// <summary>
        /// The assert hook, process name and log identity are set up before parsing, so they apply
        /// to every command, including usage output.
        /// </summary>
        public int Execute(string[] args)
        {
            int exitCode = 0;

            InstallAssertHandler();
            AppFiles.SetProcessName(ServiceName);
            AppFiles.SetLogIdentity(ServiceName);

            if (ParseArguments(args, ref exitCode))
                return exitCode;

            return RunService();
        }
    }
}
