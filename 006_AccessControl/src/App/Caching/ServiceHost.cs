/*
 * Hosts a program as a Linux system service. Execute hooks debug assertions into the log, sets the
 * process name, then either handles a command-line verb or runs the service. Run drives the
 * lifecycle while holding stopLock: OnStarting, an optional user switch and capability change, the
 * system-bus connection and OnConfigure, then bus-name registration. It then waits until SIGTERM,
 * SIGQUIT or Stop sets stopRequested, and finishes with OnStopped and disposal of the bus
 * connection. Subclasses adjust behaviour through the virtual On* hooks and ParseArguments, and
 * receive log output through listeners added with AddLogListener.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using Tmds.DBus;
using AccessControl;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;

namespace App.Caching
{
	public class ServiceHost : IDisposable
	{
		internal delegate void LogHandler(int p0, AccessControl.LogOptions p1, String p2, object[] p3);

		public string ServiceName;
		public bool CanStop;
		public bool CanReload;
		public bool CanPause;
		public int ExitCode;

		public Connection BusConnection;

		/// <summary>
		/// Multicast delegate of log listeners; it is changed only through the compare-exchange
		/// loops below and invoked by RaiseLog.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable(DebuggerBrowsableState.Never)] private LogHandler logHandlers;

		[System.Runtime.CompilerServices.SpecialName]
		internal void AddLogListener(LogHandler aa)
		{
			// Retries until no other thread has replaced the delegate between the read and the
			// swap, so concurrent adds are not lost.
			LogHandler ab = this.logHandlers;
			LogHandler ac;
			do
			{
				ac = ab;
				LogHandler ad = (LogHandler)System.Delegate.Combine(ac, aa);
				ab = System.Threading.Interlocked.CompareExchange(ref logHandlers, ad, ac);
			} while (ab != ac);
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal void RemoveLogListener(LogHandler aa)
		{
			// Uses the same lock-free loop as AddLogListener; removing a listener that was never
			// added leaves the delegate unchanged.
			LogHandler ab = this.logHandlers;
			LogHandler ac;
			do
			{
				ac = ab;
				LogHandler ad = (LogHandler)System.Delegate.Remove(ac, aa);
				ab = System.Threading.Interlocked.CompareExchange(ref logHandlers, ad, ac);
			} while (ab != ac);
		}

		internal AccessControl.UsageHelp UsageBuilder;

		public ServiceHost()
		{
			this.UsageBuilder = new AccessControl.UsageHelp();
			this.UsageBuilder.AddOption("Service Management (INTERNAL USE ONLY)", "run-service", "Run program as a system service\n-f Write log messages to stdout");
		}

		~ServiceHost()
		{
			this.Dispose2(false);
		}

		public void Dispose()
		{
			this.Dispose2(true);
		}

		protected virtual void Dispose2(bool aa)
		{
		}

		public void Stop()
		{
			// Sets the flag, then sends signal 15 (SIGTERM) to this process so that
			// OnTerminateSignal wakes the waiting Run loop. Until Run records processId it is
			// zero, and no signal is sent.
			this.stopRequested = true;
			if (this.processId != 0)
				kill(this.processId, 15);
		}

		protected virtual void OnStarting()
		{
		}

		protected virtual void OnConfigure(string[] aa)
		{
		}

		protected virtual void OnStopped()
		{
		}

		protected virtual void OnReload()
		{
		}

		protected virtual void OnSelfTest()
		{
			this.RaiseLog(10000, AccessControl.LogOptions.Console, "Test", Array.Empty<object>());
		}

		protected virtual void OnPause()
		{
		}

		private void RaiseLog(int aa, AccessControl.LogOptions ab, String ac, params object[] args)
		{
			if (this.logHandlers != null) logHandlers(aa, ab, ac, args);
		}

		private void HookAssertions()
		{
			// Three private hook points of the runtime's debug support are tried in turn, and the
			// first one found is pointed at OnAssertFailed. If none exists, nothing is changed.
			FieldInfo aa = typeof(System.Diagnostics.Debug).GetField("s_ShowAssertDialog", BindingFlags.Static | BindingFlags.NonPublic);
			if (aa != null) aa.SetValue(null, new Action<string, string, string>(this.OnAssertFailed));
			else {
				FieldInfo ac = typeof(System.Diagnostics.Debug).GetField("s_ShowDialog", BindingFlags.Static | BindingFlags.NonPublic);
				if (ac != null) ac.SetValue(null, new Action<string, string, string, string>(this.OnAssertFailed));
				else
				{
					Type ae = null;
					foreach(Assembly ah in AppDomain.CurrentDomain.GetAssemblies())
					{
						ae = ah.GetType("System.Diagnostics.DebugProvider", false);
						if (ae != null)
						{
							break;
						}
					}

					if (ae != null)
					{
						FieldInfo ak = ae.GetField("s_FailCore", BindingFlags.Static | BindingFlags.NonPublic);
						if (ak != null)
						{
							ak.SetValue(null, new Action<string, string, string, string>(this.OnAssertFailed));
						}
					}
				}
			}
		}

		private void OnAssertFailed(string aa, string ab, string ac)
		{
			// Logs the second argument before the first with event id 1001; the third argument is
			// not logged.
			this.RaiseLog(1001, AccessControl.LogOptions.Journal, "Assertion failed: {0}\n{1}", ab, aa);
		}

		private void OnAssertFailed(string aa, string ab, string ac, string ad)
		{
			this.RaiseLog(1001, AccessControl.LogOptions.Journal, "Assertion failed: {0}\n{1}", ab, aa);
		}

		private void OnTerminateSignal(PosixSignalContext aa)
		{
			// Cancelling stops the runtime's default termination for the signal, leaving shutdown
			// to Run. Taking stopLock works here because Monitor.Wait in Run releases the lock
			// while it waits.
			aa.Cancel = true;
			lock(this.stopLock)
			{
				this.stopRequested = true;
				System.Threading.Monitor.PulseAll(this.stopLock);
			}
		}

		protected int Run()
		{
			// stopLock must exist before the signal handlers are registered, since the handler
			// locks it.
			this.stopLock = new object();
			this.termRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, this.OnTerminateSignal);
			this.quitRegistration = PosixSignalRegistration.Create(PosixSignal.SIGQUIT, this.OnTerminateSignal);
			lock (this.stopLock)
			{
				this.OnStarting();
				// The user switch happens before the capability change, so capabilities are set
				// for the new user. A capability failure is only printed, and startup continues.
				if (!string.IsNullOrEmpty(this.userName)) AccessControl.HostUtilities.SwitchUser(this.userName);
				if (!string.IsNullOrEmpty(this.capabilities))
				{
					try
					{
						global::App.Caching.CapabilityNative.ApplyCapabilityText(this.capabilities);
					}
					catch (System.Exception ae)
					{
						Console.WriteLine("Failed to set capabilities: {0}", ae.Message);
					}
				}
				// Inside a container no bus connection is made, so BusConnection stays null and
				// name registration is skipped.
				if (!HostUtilities.IsContainer)
				{
					this.BusConnection = new Connection(Address.System);
					System.Threading.Tasks.Task ag = BusConnection.ConnectAsync();
					ag.Wait();
				}
				this.OnConfigure(new string[0]);
				if (!HostUtilities.IsContainer)
				{
					// Registers a bus name formed from a fixed prefix and ServiceName, allowing
					// this host to replace an existing owner and to be replaced by a later one.
					string ai = "com.obtalio." + ServiceName;
					Task aj = BusConnection.RegisterServiceAsync(ai, null, ServiceRegistrationOptions.ReplaceExisting | ServiceRegistrationOptions.AllowReplacement);
					aj.Wait();
					if (!aj.IsCompletedSuccessfully) throw new Exception("Failed to register DBus identity");
				}
				// processId is recorded only now, so Stop sends no signal before startup has
				// finished. The loop also covers spurious wakeups and a stop request that arrived
				// before the wait began.
				this.processId = ServiceHost.getpid();
				while (!this.stopRequested) System.Threading.Monitor.Wait(this.stopLock);

				this.OnStopped();

				if (this.BusConnection != null)
				{
					this.BusConnection.Dispose();
					this.BusConnection = null;
				}
			}
			// ExitCode is whatever a subclass set, zero by default.
			return this.ExitCode;
		}

		public static void RunServices(global::App.Caching.ServiceHost[] aa)
		{
			// Only a single host is supported, and the assertion fails for any other count.
			System.Diagnostics.Trace.Assert(aa.Length == 1);
			aa[0].Run();
		}

		protected virtual bool ParseArguments(string[] aa, ref int ab)
		{
			// Returns false for no arguments or an unknown verb, which makes Execute run the
			// service directly. True means the verb was handled, and ab then holds the exit code.
			if (aa.Length == 0) return false;
			switch (aa[0].ToLower())
			{
				case "run-service":
				{
					int ag = 1;
					while (ag < aa.Length)
					{
						// Only the first two characters are compared, so '-foo' counts as -f. An
						// argument shorter than two characters makes Substring throw.
						switch (aa[ag].ToString().ToLower().Substring(0, 2))
						{
							case "-f":
							case "/f":
								global::AccessControl.LoggerBase.LoggingEnabled = true;
								break;
							case "-u":
								// The switch needs a following value. For ["run-service", "-u"],
								// length 2 is less than 1 + 2, so usage is printed and the exit
								// code stays 0.
								if (aa.Length < ag + 2)
								{
									this.PrintUsage();
									return true;
								}
								this.userName = aa[++ag];
								break;
							case "-c":
								if (aa.Length < ag + 2)
								{
									this.PrintUsage();
									return true;
								}
								this.capabilities = aa[++ag];
								break;
							default:
								this.PrintUsage();
								return true;
						}
						ag++;
					}
					ab = this.Run();
					return true;
				}
				case "format-xml":
				{
					// format-xml reads an XML document from standard input and writes it back to
					// standard output, indented by two spaces.
					XmlDocument am = new XmlDocument();
					am.LoadXml(Console.In.ReadToEnd());
		
					XmlWriterSettings an = new XmlWriterSettings();
					an.Indent = true;
					an.IndentChars = "  ";
	
					using (XmlWriter ao = XmlWriter.Create(Console.Out, an))
					{
						am.WriteTo(ao);
					}
	
					return true;
				}
			}
			return false;
		}

		protected void PrintUsage()
		{
			Console.Write(this.UsageBuilder.BuildUsage(null));
		}

		public int Execute(string[] aa)
		{
			int ab = 0;
			// Assertion hooks and the process and log identity are set before parsing, so every
			// verb runs with them.
			this.HookAssertions();
			AccessControl.HostUtilities.SetProcessName(this.ServiceName);
			AccessControl.HostUtilities.SetLogIdentity(this.ServiceName);

			if (this.ParseArguments(aa, ref ab)) return ab;
			return this.Run();
		}

		private delegate void ExitCallback(int p0);

		private enum ToggleState
		{
			Off,
			On
		}

		[System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "signal")]
		private static extern int signal(int p0, nint p1);

		[StructLayout(LayoutKind.Sequential)]
		private class SignalSet
		{
			/// <summary>
			/// 128 bytes give room for 1024 signal bits, with bit n-1 standing for signal n.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] Bits;

			public SignalSet()
			{
				this.Bits = new byte[128];
			}

			public void AddSignal(int aa)
			{
				// Signal numbers start at 1, so signal 15 becomes bit 14, which is bit 6 of byte
				// 1.
				aa--;
				this.Bits[aa / 8] |= (byte)(1 << (aa % 8));
			}

			public void RemoveSignal(int aa)
			{
				aa--;
				this.Bits[aa / 8] &= (byte)~(1 << (aa % 8));
			}
		}

		[System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "sigprocmask")]
		private static extern int sigprocmask(int p0, SignalSet p1, SignalSet p2);

		[System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "sigwait")]
		private static extern int sigwait(SignalSet p0, out int p1);

		[System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "kill")]
		private static extern int kill(int p0, int p1);

		[System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "getpid")]
		private static extern int getpid();

		[System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "fork")]
		private static extern int fork();

		[System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "exit")]
		private static extern int exit(int p0);

		[System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "setsid")]
		private static extern int setsid();

		[System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "sysconf")]
		private static extern int sysconf(int p0);

		[System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "close")]
		private static extern int close(int p0);

		private const int SC_TZNAME_MAX = 6;
		private const int SIG_UNBLOCK = 1;

		private const int SIG_BLOCK = 0;
		private const int SIG_SETMASK = 2;
		private const string LibC = "libc.so.6";

		private int processId;

		private const int SIGHUP = 1;
		private const int SIGINT = 2;
		private const int SIGQUIT = 3;
		private const int SIGABRT = 6;
		private const int SIGTERM = 15;

		private const int SC_ARG_MAX = 0;
		private const int SC_CHILD_MAX = 1;
		private const int SC_CLK_TCK = 2;
		private const int SC_NGROUPS_MAX = 3;
		private const int SC_OPEN_MAX = 4;
		private const int SC_STREAM_MAX = 5;

		private object stopLock;
		private bool stopRequested;

		private string userName;
		private string capabilities;

		private PosixSignalRegistration termRegistration;
		private PosixSignalRegistration quitRegistration;
	}
}
