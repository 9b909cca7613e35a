/*
 * Classifies the NAT in front of this host by binding one DTLS client endpoint per configured
 * local address, opening a session from each to every resolved NAT agent address, and comparing
 * the external endpoints the agents report. Start binds the endpoints, launches a worker thread
 * that runs the transport's event processing, and schedules a timer; each tick runs Poll, which
 * starts an asynchronous DNS lookup on the first pass and later resends na-report queries and
 * retires sessions that time out. Agent replies arrive through session callbacks as na-status
 * messages, which record mapped addresses, reclassify the group and can finish the run early. All
 * mutable state is guarded by lockObj, which is released around calls out to sessions, sockets,
 * the worker thread and the status handler. Finish reports one result to the status handlers,
 * tears down the groups and wakes WaitForStop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ObtaLio;

namespace NatTraversal
{
    public class NatDetector : IDisposable
    {
        /// <summary>
        /// Age in milliseconds, measured from its last na-report, after which a session that
        /// already has a mapped address is disconnected and retried.
        /// </summary>
        public const int ReportTimeoutMs = 70000;
        /// <summary>
        /// Default send and receive socket buffer size, 1024 × 1024 bytes, applied to each endpoint
        /// as it is created.
        /// </summary>
        public const int DefaultBufferSize = 1048576;
        /// <summary>
        /// Initial agent port; when the configured port equals the shared default, GetServer and
        /// GetDefaultServer print the host alone.
        /// </summary>
        public const int DefaultPort = 7982;
        /// <summary>
        /// Minimum gap between receive-overrun log lines, so a burst of overruns yields at most one
        /// message per second.
        /// </summary>
        public const int OverrunLogIntervalMs = 1000;
        /// <summary>
        /// Initial MaxRetries: how many failed report attempts on an inactive session are tolerated
        /// before it is treated as expired.
        /// </summary>
        public const int DefaultMaxRetries = 10;
        /// <summary>
        /// How long an active session may leave a query unanswered, counted from the first report
        /// since its last na-status, before Poll closes it.
        /// </summary>
        private const int QueryTimeoutMs = 5000;
        private const int DefaultIntervalMs = 1000;

        /// <summary>
        /// Wildcard IPv4 and IPv6 endpoints with port 0, used when no local endpoints are given, so
        /// one ephemeral-port group per family is bound.
        /// </summary>
        private static readonly IPEndPoint[] AnyEndPoints = new IPEndPoint[] { new IPEndPoint(IPAddress.Any, 0), new IPEndPoint(IPAddress.IPv6Any, 0) };
        /// <summary>
        /// Process-wide defaults shared by every instance; each new detector copies them into
        /// hostName and udpPort.
        /// </summary>
        private static string defaultServerHost = "natagent.example";
        private static int defaultServerPort = DefaultPort;
        /// <summary>
        /// Shared by all instances, so the overrun log throttle applies across detectors.
        /// </summary>
        private static DateTime lastOverrunLog = DateTime.MinValue;

        /// <summary>
        /// Delay between timer polls in milliseconds; read each time the timer is rescheduled.
        /// </summary>
        public int IntervalMs;
        /// <summary>
        /// Compared against AgentSession.FailureCount by HasExceededRetries.
        /// </summary>
        public int MaxRetries;
        /// <summary>
        /// When non-empty at group creation, its UTF-8 bytes go into the endpoint's cipher
        /// configuration; groups already bound keep their setting.
        /// </summary>
        public string AuthToken;

        /// <summary>
        /// Guards every field below; methods running under it release it around outgoing calls with
        /// Monitor.Exit/Enter pairs and re-enter before returning.
        /// </summary>
        private object lockObj = new object();
        /// <summary>
        /// True between a successful Start and Shutdown or Finish; WaitForStop blocks while it is
        /// set.
        /// </summary>
        private bool isStarted = false;
        private Thread listenerThread;
        private DxComEventHandler transport;
        /// <summary>
        /// One group per bound local endpoint, in the order of localEndPoints; null before Start
        /// and after ReleaseGroups.
        /// </summary>
        private ServerGroup[] groups;
        private List<IPEndPoint> localEndPoints;
        private string hostName = string.Empty;
        private int udpPort;
        /// <summary>
        /// resolved means a DNS answer or failure has been handled and resolving means a lookup is
        /// in flight; Poll finishes only when resolved is set and resolving is clear.
        /// </summary>
        private bool resolved;
        private bool resolving;
        /// <summary>
        /// Set only when DNS returned at least one address; still false at finish selects
        /// DnsUnavailable.
        /// </summary>
        private bool agentResolved;
        /// <summary>
        /// Count of sessions that became active; zero at finish selects NatAgentUnavailable.
        /// </summary>
        private int completedHandshakes;
        /// <summary>
        /// One entry per resolved agent endpoint; each tracks the sessions that probe it from every
        /// group.
        /// </summary>
        private ProbeTarget[] targets;
        private DateTime resolvedAt;
        private int sendBufferSize;
        private int receiveBufferSize;
        /// <summary>
        /// Created once and reused, so RemoveTimer finds the same entry that AddTimer registered.
        /// </summary>
        private DxComEventHandler.TimerEntry timerCallback;
        /// <summary>
        /// Set while a timer is registered; OnTimer ignores firings that arrive after it was
        /// cleared.
        /// </summary>
        private bool timerPending;

        private event StatusCallback statusUpdated;
        private event LogCallback logHandlers;

        /// <summary>
        /// Returns the host alone when the shared port is the built-in default, else host:port;
        /// after setting port 9000 the result is "host:9000".
        /// </summary>
        public static string GetDefaultServer()
        {
            if (defaultServerPort == DefaultPort) return defaultServerHost;
            return string.Format("{0}:{1}", defaultServerHost, defaultServerPort);
        }

        /// <summary>
        /// The port is seeded with the current default before parsing; on success host and port
        /// replace the shared defaults read by detectors created afterwards.
        /// </summary>
        public static void SetDefaultServer(string server)
        {
            if (string.IsNullOrEmpty(server)) throw new ArgumentNullException();
            string host = server;
            int port = defaultServerPort;
            if (!EndpointParser.TryParse(ref host, ref port)) throw new ArgumentException("Invalid UDP port");
            defaultServerHost = host;
            defaultServerPort = port;
        }

        /// <summary>
        /// Null or empty counts as the default; the parse result is ignored and the parsed host and
        /// port are compared with the shared defaults.
        /// </summary>
        public static bool IsDefaultServer(string server)
        {
            if (string.IsNullOrEmpty(server)) return true;
            string host = server;
            int port = defaultServerPort;
            EndpointParser.TryParse(ref host, ref port);
            return host == defaultServerHost && port == defaultServerPort;
        }

        /// <summary>
        /// Omits the port when it equals the current shared default port, which may have changed
        /// since this detector copied it.
        /// </summary>
        public string GetServer()
        {
            if (udpPort == defaultServerPort) return hostName;
            return string.Format("{0}:{1}", hostName, udpPort);
        }

        /// <summary>
        /// Parses into this instance's host and port, seeding the port with the current udpPort;
        /// ResolveServer and OnServerResolved read them at the next lookup.
        /// </summary>
        public void SetServer(string server)
        {
            if (string.IsNullOrEmpty(server)) throw new ArgumentNullException();
            string host = server;
            int port = udpPort;
            if (!EndpointParser.TryParse(ref host, ref port)) throw new ArgumentException("Invalid UDP port");
            hostName = host;
            udpPort = port;
        }

        public DxComEventHandler GetTransport()
        {
            return transport;
        }

        public int GetSendBufferSize()
        {
            return sendBufferSize;
        }

        public void SetSendBufferSize(int size)
        {
            ApplySendBufferSize(size);
        }

        public int GetReceiveBufferSize()
        {
            return receiveBufferSize;
        }

        public void SetReceiveBufferSize(int size)
        {
            ApplyReceiveBufferSize(size);
        }

        public void AddStatusHandler(StatusCallback handler)
        {
            statusUpdated += handler;
        }

        public void RemoveStatusHandler(StatusCallback handler)
        {
            statusUpdated -= handler;
        }

        /// <summary>
        /// Copies the shared server defaults and sets default buffer sizes, interval and retry
        /// limit.
        /// </summary>
        public NatDetector()
        {
            // Throws DllNotFoundException when DTLS is unavailable, before anything is allocated.
            if (!DtlsSupport.IsSupported()) throw new DllNotFoundException("DTLS is not supported by host operating system");

            transport = new DxComEventHandler();
            resolvedAt = DateTime.MinValue;
            localEndPoints = new List<IPEndPoint>(AnyEndPoints);

            // Does nothing here because isStarted is still false; binding waits for Start.
            this.UpdateBindings();
            hostName = defaultServerHost;
            udpPort = defaultServerPort;
            sendBufferSize = DefaultBufferSize;
            receiveBufferSize = DefaultBufferSize;
            IntervalMs = DefaultIntervalMs;
            MaxRetries = DefaultMaxRetries;
            AuthToken = null;
            timerCallback = new DxComEventHandler.TimerEntry(new DxComEventHandler.TimerEntry.TimerFunction(OnTimer));
        }

        /// <summary>
        /// Null or empty input falls back to the wildcard IPv4 and IPv6 endpoints. While started,
        /// the new list is bound at once, reusing groups whose endpoints still match.
        /// </summary>
        public void SetLocalEndPoints(IEnumerable<IPEndPoint> addrs)
        {
            if (addrs == null || addrs.Count() == 0) addrs = AnyEndPoints;
            lock (lockObj)
            {
                localEndPoints = new List<IPEndPoint>(addrs);
                UpdateBindings();
            }
        }

        /// <summary>
        /// Rebinds only while running; otherwise the list is kept for Start.
        /// </summary>
        private void UpdateBindings()
        {
            if (isStarted) BindLocalAddresses(localEndPoints);
        }

        /// <summary>
        /// Each address is paired with port 0, so every one is bound on an ephemeral port.
        /// </summary>
        public void SetLocalEndPoints(IEnumerable<IPAddress> addrs)
        {
            List<IPEndPoint> endPoints = new List<IPEndPoint>();
            foreach (var addr in addrs) endPoints.Add(new IPEndPoint(addr, 0));
            SetLocalEndPoints(endPoints);
        }

        public void SetLocalEndPoints(params IPEndPoint[] addrs)
        {
            SetLocalEndPoints((IEnumerable<IPEndPoint>)addrs);
        }

        public void SetLocalEndPoints(params IPAddress[] addrs)
        {
            SetLocalEndPoints((IEnumerable<IPAddress>)addrs);
        }

        /// <summary>
        /// Does nothing while already running and throws if no local endpoint could be bound. The
        /// worker thread is created only when none exists; Finish does not join or clear it, so a
        /// later Start reuses it. Counters are reset for the new run and an immediate timer starts
        /// the first poll.
        /// </summary>
        public void Start()
        {
            lock (lockObj)
            {
                if (!isStarted)
                {
                    if (!BindLocalAddresses(localEndPoints)) throw new Exception("Unable to bind any local address");
                    isStarted = true;
                    if (listenerThread == null)
                    {
                        Thread thread = new Thread(new ParameterizedThreadStart(RunTransport));
                        thread.Start();
                        listenerThread = thread;
                    }
                    agentResolved = false;
                    completedHandshakes = 0;
                    // force replaces any timer still registered from an earlier run.
                    ScheduleTimer(true, true);
                }
            }
        }

        /// <summary>
        /// Returns only after the worker thread has been joined, since Shutdown joins it.
        /// </summary>
        public void Stop()
        {
            lock (lockObj)
            {
                Shutdown();
            }
        }

        /// <summary>
        /// Caller must hold lockObj. Clearing isStarted and pulsing wakes WaitForStop; groups are
        /// then released and the worker joined, both of which briefly drop the lock.
        /// </summary>
        private void Shutdown()
        {
            if (isStarted)
            {
                isStarted = false;
                Monitor.PulseAll(lockObj);
                CancelTimer();
            }
            ReleaseGroups();
            if (listenerThread != null) StopWorker();
        }

        /// <summary>
        /// Caller must hold lockObj. Clears resolved so a later Start resolves again, disconnects
        /// every session and closes each group's endpoint.
        /// </summary>
        private void ReleaseGroups()
        {
            resolved = false;
            if (groups != null)
            {
                foreach (ServerGroup group in groups)
                {
                    AgentSession session;
                    // Re-reads the first entry on each pass because the lock is dropped during
                    // Disconnect and the dictionary can change; the loop ends only once
                    // group.Sessions is empty, and OnSessionClosed is where entries are removed.
                    while ((session = group.Sessions.FirstOrDefault().Value) != null)
                    {
                        // Drops the lock so session callbacks that take lockObj on other threads
                        // are not blocked while disconnecting.
                        Monitor.Exit(lockObj);
                        try
                        {
                            session.Disconnect();
                        }
                        finally
                        {
                            Monitor.Enter(lockObj);
                        }
                    }
                    CloseGroup(group);
                }
                groups = null;
            }
        }

        /// <summary>
        /// Called on every state change; only a session that is now active counts as a completed
        /// handshake, gets its failure count reset and sends a report over the new channel.
        /// </summary>
        private void OnSessionConnected(AgentSession session)
        {
            lock (lockObj)
            {
                if (session.IsActive)
                {
                    LogError("DTLS completed with NAT agent {0}, {1}", session.RemoteAddress.ToString(), session.ProtocolDetails);
                    completedHandshakes++;
                    session.FailureCount = 0;
                    session.SendNaReport();
                }
            }
        }

        /// <summary>
        /// Removes the group entry only if it still maps to this same object, so a newer session
        /// for the same remote is left in place.
        /// </summary>
        private void OnSessionClosed(AgentSession session)
        {
            lock (lockObj)
            {
                AgentSession existing;
                if (session.Group.Sessions.TryGetValue(session.RemoteAddress, out existing) && existing == session) session.Group.Sessions.Remove(session.RemoteAddress);
                session.Target.Sessions.Remove(session);
            }
        }

        /// <summary>
        /// Only na-status is handled; other actions are ignored.
        /// </summary>
        private void OnSessionMessage(AgentSession session, DxComMessage message)
        {
            lock (lockObj)
            {
                switch (message.Action)
                {
                    case "na-status":
                        HandleNaStatus(session, message);
                        break;
                }
            }
        }

        /// <summary>
        /// Needs at least four params: a uint in params[0], an optional external endpoint in
        /// params[1] and a non-empty agent name of at most 16 characters in params[2]. Anything
        /// else is logged and dropped without touching the session.
        /// </summary>
        private void HandleNaStatus(AgentSession session, DxComMessage message)
        {
            IPEndPoint external = null;
            uint reportTime;
            List<string> args = message.Params;
            if (!(args.Count >= 4 && uint.TryParse(args[0], out reportTime) && (string.IsNullOrEmpty(args[1]) || EndpointParser.TryParse(args[1], out external, 0)) && !string.IsNullOrEmpty(args[2])) || args[2].Length > 16)
            {
                LogDebug("Received malformed na-status from NAT agent");
                return;
            }
            // A valid reply closes the open query, so IsQueryExpired no longer applies until the
            // next report.
            session.QueryStarted = false;
            if (external != null)
            {
                // The first reported mapping sticks and triggers reclassification of the group; a
                // later, different mapping is logged and the message is dropped before the
                // completion check.
                if (session.MappedAddress == null)
                {
                    LogWarning("NAT Agent {0} reports external address {1}", session.RemoteAddress, external);
                    session.MappedAddress = external;
                    Classify(session.Group);
                }
                else if (!session.MappedAddress.Equals(external))
                {
                    LogDebug("NAT agent reported inconsistent external address for session");
                    return;
                }
            }
            // The agent name is recorded only from messages that carry a correlation id.
            if (!message.CorrelationId.Equals(Guid.Empty))
            {
                session.NatAgentName = args[2];
            }
            // Lets a run finish as soon as the last reply arrives instead of waiting for the next
            // timer tick.
            CheckCompletion();
        }

        /// <summary>
        /// Counts sessions with a mapped address and collects the distinct mapped addresses that
        /// differ from the local endpoint. Example: two sessions both report external E while bound
        /// to L ≠ E, so mapped is 2, translated is {E} and the result is PermissiveNat with
        /// ExternalAddress E; reports of E1 and E2 would give SymmetricNat, and a single translated
        /// session gives UnknownNat.
        /// </summary>
        private void Classify(ServerGroup group)
        {
            int mapped = 0;
            HashSet<IPEndPoint> translated = new HashSet<IPEndPoint>();
            foreach (AgentSession session in group.Sessions.Values)
            {
                if (session.MappedAddress != null)
                {
                    mapped++;
                    if (session.HasDifferentLocalAddress()) translated.Add(session.MappedAddress);
                }
            }
            // ExternalAddress is set only when exactly one distinct translated address exists, and
            // keeps its old value otherwise.
            if (translated.Count == 1) group.ExternalAddress = translated.First();
            if (mapped == 0) SetClassification(DxNatTesterNatType.Unknown, group);
            else if (translated.Count == 0) SetClassification(DxNatTesterNatType.NoNat, group);
            else if (mapped == 1) SetClassification(DxNatTesterNatType.UnknownNat, group);
            else if (translated.Count == 1) SetClassification(DxNatTesterNatType.PermissiveNat, group);
            else SetClassification(DxNatTesterNatType.SymmetricNat, group);
        }

        private void SetClassification(DxNatTesterNatType type, ServerGroup group)
        {
            group.Classification = type;
        }

        /// <summary>
        /// Evaluates passively, so nothing is resent and no failures are counted. Finishes with
        /// success only when no session is waiting and DNS has completed; failure statuses are
        /// chosen only in Poll.
        /// </summary>
        private void CheckCompletion()
        {
            Timestamp now = Timestamp.Now();
            bool waiting = false;
            if (targets != null)
            {
                foreach (ProbeTarget target in targets)
                {
                    foreach (AgentSession session in target.Sessions)
                        if (EvaluateSession(session, now, true) == QueryOutcome.Waiting) waiting = true;
                }
            }
            if (!waiting && resolved && !resolving) Finish(DxNatTesterFailureState.None);
        }

        public void Dispose()
        {
            DisposeCore(true);
            GC.SuppressFinalize(this);
        }

        ~NatDetector()
        {
            DisposeCore(false);
        }

        /// <summary>
        /// Shuts down whatever the disposing flag, so Dispose, Stop and finalization all take the
        /// lock and tear down the same way.
        /// </summary>
        protected virtual void DisposeCore(bool disposing)
        {
            lock (lockObj)
            {
                Shutdown();
            }
        }

        /// <summary>
        /// Always returns a group; if binding fails the error is logged and the group has no
        /// endpoint, which BindLocalAddresses counts as not bound.
        /// </summary>
        private ServerGroup CreateGroup(IPEndPoint address)
        {
            ServerGroup group = new ServerGroup(this, address);
            try
            {
                DxComDtlsEndpoint socket = DxComDtlsEndpoint.CreateClient(address.Address, address.Port, null, null);
                group.Endpoint = socket;
                group.LocalAddress = socket.LocalEndPoint;
                if (!string.IsNullOrEmpty(AuthToken)) socket.SetCipherConfig(new DxComCipherConfig(null, null, System.Text.Encoding.UTF8.GetBytes(AuthToken)));
                // Buffer-size failures are ignored so a socket that refuses the size still binds.
                try
                {
                    socket.TxBufferSize = sendBufferSize;
                }
                catch
                {
                }
                try
                {
                    socket.RxBufferSize = receiveBufferSize;
                }
                catch
                {
                }
                socket.ContextCreationBlocked = true;
                // Wires the endpoint's callbacks to this detector; CreateSession makes each new
                // association an AgentSession, which EnsureSessions relies on when it casts.
                socket.ConnectionLost += new DxComEndpoint.ConnectionLostHandler(OnEndpointClosed);
                socket.ReceiveBufferOverrun += new DxComDatagramEndpoint.ReceiveBufferOverrunFunction(OnReceiveOverrun);
                socket.CreateAssociation = new DxComDtlsEndpoint.CreateAssociationCallout(CreateSession);
                socket.OutboundQueueOverrun = new DxComDtlsEndpoint.OutboundQueueOverrunCallout(OnOutboundOverrun);
                // The endpoint joins the transport that the worker thread processes.
                transport.AddEndpoint(socket);
            }
            catch (Exception ex)
            {
                LogDebug("Failed to bind local address {0}: {1}", address, ex.Message);
                // Disposes a socket created before a later step threw, and clears both fields so
                // the group reads as unbound.
                if (group.Endpoint != null)
                {
                    group.Endpoint.Dispose();
                    group.Endpoint = null;
                    group.LocalAddress = null;
                }
            }
            return group;
        }

        /// <summary>
        /// Caller must hold lockObj. Rebuilds groups for the requested endpoints, reusing live
        /// groups where possible; live groups are indexed by the address originally requested
        /// (reusable) and by the address actually bound (existing). Returns true if at least one
        /// resulting group has an endpoint; throws on null or empty input.
        /// </summary>
        private bool BindLocalAddresses(IEnumerable<IPEndPoint> addrs)
        {
            if (addrs == null || !addrs.Any()) throw new ArgumentException("addrs");
            bool anyBound = false;
            Dictionary<IPEndPoint, List<ServerGroup>> reusable = new Dictionary<IPEndPoint, List<ServerGroup>>();
            Dictionary<IPEndPoint, ServerGroup> existing = new Dictionary<IPEndPoint, ServerGroup>();
            List<ServerGroup> result = new List<ServerGroup>();
            if (groups != null)
            {
                foreach (ServerGroup group in groups)
                {
                    // Groups whose endpoint was lost are left out of both indexes and simply
                    // dropped.
                    if (group.Endpoint == null) continue;
                    List<ServerGroup> list;
                    if (!reusable.TryGetValue(group.BindAddress, out list))
                    {
                        list = new List<ServerGroup>();
                        reusable.Add(group.BindAddress, list);
                    }
                    list.Add(group);
                    if (group.LocalAddress != null) existing.Add(group.LocalAddress, group);
                }
            }
            Dictionary<IPEndPoint, ServerGroup> bound = new Dictionary<IPEndPoint, ServerGroup>();
            // First pass: endpoints with a fixed port reuse the group already bound to exactly
            // that address, or get a new one; repeats are skipped.
            foreach (IPEndPoint addr in addrs)
            {
                if (addr.Port == 0) continue;
                if (bound.ContainsKey(addr)) continue;
                ServerGroup group;
                if (existing.TryGetValue(addr, out group))
                {
                    // Removing the reused group from both indexes keeps it from being closed below
                    // or handed to a port-0 request.
                    existing.Remove(addr);
                    List<ServerGroup> list;
                    if (reusable.TryGetValue(group.BindAddress, out list))
                    {
                        list.Remove(group);
                        if (list.Count == 0) reusable.Remove(group.BindAddress);
                    }
                }
                else group = CreateGroup(addr);
                bound.Add(addr, group);
            }
            // Second pass builds the result in input order. Each port-0 request takes one earlier
            // group created for the same request, so two identical wildcard entries keep two
            // groups; when none is left a new group is created.
            foreach (IPEndPoint addr in addrs)
            {
                ServerGroup group;
                if (addr.Port != 0) group = bound[addr];
                else
                {
                    List<ServerGroup> list;
                    if (reusable.TryGetValue(addr, out list))
                    {
                        group = list[0];
                        if (group.LocalAddress != null) existing.Remove(group.LocalAddress);
                        list.RemoveAt(0);
                        if (list.Count == 0) reusable.Remove(addr);
                    }
                    else group = CreateGroup(addr);
                    if (group.LocalAddress != null) bound.Add(group.LocalAddress, group);
                }
                result.Add(group);
                if (group.Endpoint != null) anyBound = true;
            }
            // Groups still indexed as existing are no longer requested and are closed; CloseGroup
            // drops the lock while disposing.
            foreach (ServerGroup group in existing.Values) CloseGroup(group);
            groups = result.ToArray();
            return anyBound;
        }

        /// <summary>
        /// Callout from the DTLS endpoint for each new remote association; EnsureSessions links the
        /// sessions it obtains to their group and target.
        /// </summary>
        private DxComDtlsAssociation CreateSession(DxComDtlsEndpoint socket, IPEndPoint endpoint, int channel)
        {
            return new AgentSession(this, socket, endpoint, channel);
        }

        /// <summary>
        /// Runs without the lock; the static timestamp limits logging to once per
        /// OverrunLogIntervalMs across all detectors.
        /// </summary>
        private void OnReceiveOverrun(DxComDatagramEndpoint socket, int received, int capacity)
        {
            DateTime now = DateTime.Now;
            if ((now - lastOverrunLog).TotalMilliseconds >= OverrunLogIntervalMs)
            {
                LogInfo("UDP receive overrun on {0}, {1}/{2} bytes", socket, received, capacity);
                lastOverrunLog = now;
            }
        }

        /// <summary>
        /// Marks the group whose endpoint closed as unbound, so EnsureSessions skips it and the
        /// next bind leaves it out and creates a fresh group.
        /// </summary>
        private void OnEndpointClosed(DxComEndpoint endpoint)
        {
            lock (lockObj)
            {
                if (groups != null)
                {
                    foreach (ServerGroup group in groups)
                        if (ReferenceEquals(group.Endpoint, endpoint))
                        {
                            LogDebug("UDP endpoint {0} unexpectedly closed", endpoint.LocalEndPoint);
                            group.Endpoint = null;
                            group.LocalAddress = null;
                            break;
                        }
                }
            }
        }

        private void OnOutboundOverrun(DxComDtlsEndpoint socket)
        {
            LogDebug("Outbound queue overrun on UDP endpoint {0}", socket.LocalEndPoint);
        }

        /// <summary>
        /// No-op when unchanged. Otherwise stores the size for groups created later and applies it
        /// to each live endpoint, routing failures to the global unhandled-exception handler so one
        /// endpoint cannot stop the rest.
        /// </summary>
        private void ApplySendBufferSize(int size)
        {
            lock (lockObj)
            {
                if (sendBufferSize == size) return;
                sendBufferSize = size;
                if (groups != null)
                {
                    foreach (ServerGroup group in groups)
                        if (group.Endpoint != null)
                        {
                            try
                            {
                                group.Endpoint.TxBufferSize = size;
                            }
                            catch (Exception ex)
                            {
                                DxComEndpoint.UnhandledExceptionHandler?.Invoke(ex);
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Same as ApplySendBufferSize, for the receive side.
        /// </summary>
        private void ApplyReceiveBufferSize(int size)
        {
            lock (lockObj)
            {
                if (receiveBufferSize == size) return;
                receiveBufferSize = size;
                if (groups != null)
                {
                    foreach (ServerGroup group in groups)
                        if (group.Endpoint != null)
                        {
                            try
                            {
                                group.Endpoint.RxBufferSize = size;
                            }
                            catch (Exception ex)
                            {
                                DxComEndpoint.UnhandledExceptionHandler?.Invoke(ex);
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Blocks until the detector stops via Stop, Dispose or Finish. A negative timeout waits
        /// without limit; otherwise the deadline is fixed before taking the lock, so 5000 throws
        /// TimeoutException if the detector is still running 5 s after the call. isStarted is
        /// re-checked after each wake-up.
        /// </summary>
        public void WaitForStop(int timeoutMs = -1)
        {
            Timestamp deadline = Timestamp.Now() + Timestamp.FromMilliseconds(timeoutMs);
            lock (lockObj)
            {
                while (isStarted)
                {
                    if (timeoutMs < 0) Monitor.Wait(lockObj);
                    else
                    {
                        Timestamp now = Timestamp.Now();
                        if (now >= deadline || !Monitor.Wait(lockObj, (deadline - now).TotalMilliseconds())) throw new TimeoutException();
                    }
                }
            }
        }

        /// <summary>
        /// Clearing the flag first makes OnTimer ignore a firing that was already dispatched.
        /// </summary>
        private void CancelTimer()
        {
            timerPending = false;
            transport.RemoveTimer(timerCallback);
        }

        /// <summary>
        /// Caller must hold lockObj. A DNS result under 30 seconds old is reused and only missing
        /// sessions are created; otherwise an asynchronous lookup starts, falling back to the
        /// default host when none is set, and OnServerResolved completes it.
        /// </summary>
        private void ResolveServer()
        {
            if (!resolving)
            {
                if (resolved && (DateTime.Now - resolvedAt).TotalSeconds < 30)
                {
                    if (targets != null && EnsureSessions()) ScheduleTimer(false);
                }
                else
                {
                    resolving = true;
                    string host = hostName;
                    if (string.IsNullOrEmpty(host)) host = defaultServerHost;
                    try
                    {
                        Dns.GetHostAddressesAsync(host).ContinueWith(new Action<Task<IPAddress[]>>(OnServerResolved));
                    }
                    catch
                    {
                        // Clears the flag so a later poll can retry the lookup; the error still
                        // reaches the caller.
                        resolving = false;
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Caller must hold lockObj. Keeps the ProbeTarget objects for endpoints that remain, so
        /// their session sets carry over, creates targets for new endpoints, and invalidates
        /// outside the lock every session whose target is gone.
        /// </summary>
        private void UpdateTargets(IEnumerable<IPEndPoint> endpoints)
        {
            Dictionary<IPEndPoint, ProbeTarget> existing = new Dictionary<IPEndPoint, ProbeTarget>();
            if (targets != null)
            {
                foreach (ProbeTarget target in targets) existing.Add(target.Endpoint, target);
            }
            HashSet<ProbeTarget> current = new HashSet<ProbeTarget>();
            if (endpoints != null)
            {
                foreach (IPEndPoint endpoint in endpoints)
                {
                    ProbeTarget target;
                    if (!existing.TryGetValue(endpoint, out target)) target = new ProbeTarget(this, endpoint);
                    current.Add(target);
                }
            }
            targets = current.ToArray();
            List<AgentSession> stale = new List<AgentSession>();
            if (groups != null)
            {
                foreach (ServerGroup group in groups)
                {
                    foreach (AgentSession session in group.Sessions.Values) if (!current.Contains(session.Target)) stale.Add(session);
                }
            }
            if (stale.Count > 0)
            {
                Monitor.Exit(lockObj);
                try
                {
                    foreach (AgentSession session in stale) session.Invalidate();
                }
                finally
                {
                    Monitor.Enter(lockObj);
                }
            }
        }

        /// <summary>
        /// Runs as a task continuation, so it takes the lock itself and passes exceptions to the
        /// global handler. A completion arriving when resolving is no longer set is ignored. A
        /// failed lookup still marks DNS as done with agentResolved false, so the next poll
        /// finishes with DnsUnavailable.
        /// </summary>
        private void OnServerResolved(Task<IPAddress[]> task)
        {
            try
            {
                lock (lockObj)
                {
                    if (resolving)
                    {
                        resolving = false;
                        resolved = true;
                        if (!task.IsFaulted && isStarted)
                        {
                            resolvedAt = DateTime.Now;
                            List<IPEndPoint> endpoints = new List<IPEndPoint>();
                            // agentResolved is set only inside the loop, so an empty address list
                            // ends the same way as a failed lookup.
                            foreach (IPAddress address in task.Result)
                            {
                                agentResolved = true;
                                // A zero configured port falls back to the shared default port.
                                endpoints.Add(new IPEndPoint(address, udpPort != 0 ? udpPort : defaultServerPort));
                            }
                            UpdateTargets(endpoints);
                            if (EnsureSessions()) ScheduleTimer(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DxComEndpoint.UnhandledExceptionHandler?.Invoke(ex);
            }
        }

        /// <summary>
        /// Creates one session per target of the group's address family that has none yet and sends
        /// its first report; a group without an endpoint gets none. Returns true if any session was
        /// created.
        /// </summary>
        private bool EnsureSessions(ServerGroup group)
        {
            if (group.Endpoint == null) return false;
            bool created = false;
            foreach (ProbeTarget target in targets)
            {
                if (target.Endpoint.AddressFamily != group.LocalAddress.AddressFamily) continue;
                AgentSession session;
                if (!group.Sessions.TryGetValue(target.Endpoint, out session))
                {
                    // The cast relies on CreateSession, installed as this endpoint's
                    // CreateAssociation callout, producing the association.
                    session = (AgentSession)group.Endpoint.GetAssociation(target.Endpoint, true, 0);
                    session.Group = group;
                    session.Target = target;
                    target.Sessions.Add(session);
                    group.Sessions.Add(target.Endpoint, session);
                    session.SendNaReport();
                    created = true;
                }
            }
            return created;
        }

        private bool EnsureSessions()
        {
            bool created = false;
            if (groups != null)
            {
                foreach (ServerGroup group in groups) created |= EnsureSessions(group);
            }
            return created;
        }

        /// <summary>
        /// Caller must hold lockObj. Clears the group's fields before dropping the lock so other
        /// threads already see it as closed, then disposes the socket outside the lock.
        /// </summary>
        private void CloseGroup(ServerGroup group)
        {
            if (group.Endpoint != null)
            {
                DxComDtlsEndpoint socket = group.Endpoint;
                group.Endpoint = null;
                group.LocalAddress = null;
                Monitor.Exit(lockObj);
                try
                {
                    socket.Dispose();
                }
                finally
                {
                    Monitor.Enter(lockObj);
                }
            }
        }

        /// <summary>
        /// Keeps at most one pending timer: a plain call while one is pending does nothing and a
        /// forced call replaces it. immediate fires with zero delay, otherwise after IntervalMs.
        /// </summary>
        private void ScheduleTimer(bool immediate, bool force = false)
        {
            if (timerPending)
            {
                if (!force) return;
                transport.RemoveTimer(timerCallback);
            }
            timerPending = true;
            transport.AddTimer(timerCallback, immediate ? 0 : IntervalMs);
        }

        /// <summary>
        /// Clears timerPending before polling so Poll can schedule the next tick; a firing after
        /// stop or cancellation finds the flag clear and does nothing.
        /// </summary>
        private void OnTimer(DxComEventHandler loop, DxComEventHandler.TimerEntry callback)
        {
            try
            {
                lock (lockObj)
                {
                    if (isStarted && timerPending)
                    {
                        timerPending = false;
                        Poll(false);
                    }
                }
            }
            catch (Exception ex)
            {
                DxComEndpoint.UnhandledExceptionHandler?.Invoke(ex);
            }
        }

        /// <summary>
        /// Inactive session: expired once FailureCount reaches MaxRetries, otherwise an active poll
        /// counts a failure and resends, so with 10 retries and a 1000 ms interval it gives up
        /// after about ten polls. Active session: expired once its open query reaches
        /// QueryTimeoutMs, waiting until it has a mapped address, and retried once its last report
        /// is ReportTimeoutMs old. Passive calls never send.
        /// </summary>
        private QueryOutcome EvaluateSession(AgentSession session, Timestamp now, bool passive)
        {
            if (!session.IsActive)
            {
                if (session.HasExceededRetries()) return QueryOutcome.Expired;
                if (!passive)
                {
                    session.FailureCount++;
                    session.SendNaReport();
                }
                return QueryOutcome.Waiting;
            }
            if (session.IsQueryExpired(now, QueryTimeoutMs))
            {
                LogError("NAT agent query timed out on {0}", session.RemoteAddress);
                return QueryOutcome.Expired;
            }
            if (session.MappedAddress == null)
            {
                if (!passive) session.SendNaReport();
                return QueryOutcome.Waiting;
            }
            if (!session.IsActive || session.IsReportTimedOut(now)) return QueryOutcome.Retry;
            return QueryOutcome.Done;
        }

        /// <summary>
        /// Caller must hold lockObj. Sorts every session by outcome: waiting sessions delay
        /// completion, expired ones are invalidated and retried ones disconnected, both outside the
        /// lock, after which missing sessions are recreated.
        /// </summary>
        private void Poll(bool passive)
        {
            if (groups == null) return;
            List<AgentSession> toDisconnect = new List<AgentSession>();
            List<AgentSession> toClose = new List<AgentSession>();
            Timestamp now = Timestamp.Now();
            int waiting = 0;
            int restarted = 0;
            if (targets != null)
            {
                foreach (ProbeTarget target in targets)
                {
                    foreach (AgentSession session in target.Sessions)
                        switch (EvaluateSession(session, now, passive))
                        {
                            case QueryOutcome.Waiting:
                                waiting++;
                                break;
                            case QueryOutcome.Expired:
                                restarted++;
                                toClose.Add(session);
                                break;
                            case QueryOutcome.Retry:
                                restarted++;
                                toDisconnect.Add(session);
                                break;
                            case QueryOutcome.Done:
                                break;
                        }
                }
            }
            // The first poll has no targets, so nothing waits and the DNS lookup starts here;
            // while it runs resolving is set and the else branch keeps the timer going.
            if (waiting == 0 && !resolved) ResolveServer();
            // Once DNS is done and nothing waits, the status is chosen: no resolved agent address
            // gives DnsUnavailable, no completed handshake gives NatAgentUnavailable, anything
            // else success.
            if (waiting == 0 && resolved && !resolving)
            {
                DxNatTesterFailureState status;
                if (!agentResolved) status = DxNatTesterFailureState.DnsUnavailable;
                else if (completedHandshakes == 0) status = DxNatTesterFailureState.NatAgentUnavailable;
                else status = DxNatTesterFailureState.None;
                Finish(status);
            }
            else
            {
                // Queued first, so polling continues even if tearing down a session below throws.
                ScheduleTimer(false);
                if (toDisconnect.Count > 0 || toClose.Count > 0)
                {
                    Monitor.Exit(lockObj);
                    try
                    {
                        foreach (AgentSession session in toDisconnect) session.Disconnect();
                        foreach (AgentSession session in toClose) session.Invalidate();
                    }
                    finally
                    {
                        Monitor.Enter(lockObj);
                    }
                    // Recreates sessions for targets whose old session was removed while the lock
                    // was dropped.
                    if (restarted > 0) EnsureSessions();
                }
            }
        }

        /// <summary>
        /// Caller must hold lockObj. Success reports the first group with a known classification,
        /// or else the first group, with its local address; a failure reports Failed with no
        /// address. Handlers run outside the lock with their exceptions sent to the global handler;
        /// then the timer is cancelled, groups released and waiters woken, but the worker thread is
        /// not joined.
        /// </summary>
        private void Finish(DxNatTesterFailureState status)
        {
            DxNatTesterState result = null;
            if (status == DxNatTesterFailureState.None)
            {
                ServerGroup group = groups.FirstOrDefault(g => g.Classification != DxNatTesterNatType.Unknown) ?? groups[0];
                result = new DxNatTesterState(status, group.Classification, group.LocalAddress);
            }
            else result = new DxNatTesterState(status, DxNatTesterNatType.Failed, null);
            // Copies the delegate so handlers added or removed meanwhile do not affect this call.
            StatusCallback handler = statusUpdated;
            if (handler != null)
            {
                Monitor.Exit(lockObj);
                try
                {
                    try
                    {
                        handler(result);
                    }
                    catch (Exception ex)
                    {
                        DxComEndpoint.UnhandledExceptionHandler?.Invoke(ex);
                    }
                }
                finally
                {
                    Monitor.Enter(lockObj);
                }
            }
            CancelTimer();
            ReleaseGroups();
            isStarted = false;
            Monitor.PulseAll(lockObj);
        }

        public void AddLogHandler(LogCallback handler)
        {
            logHandlers += handler;
        }

        public void RemoveLogHandler(LogCallback handler)
        {
            logHandlers -= handler;
        }

        /// <summary>
        /// Handlers receive the format and arguments unformatted; nothing runs when none are
        /// registered.
        /// </summary>
        private void LogError(string format, params object[] args)
        {
            logHandlers?.Invoke(LogLevel.Error, format, args);
        }

        private void LogWarning(string format, params object[] args)
        {
            logHandlers?.Invoke(LogLevel.Warning, format, args);
        }

        private void LogInfo(string format, params object[] args)
        {
            logHandlers?.Invoke(LogLevel.Info, format, args);
        }

        private void LogDebug(string format, params object[] args)
        {
            logHandlers?.Invoke(LogLevel.Debug, format, args);
        }

        /// <summary>
        /// Exceptions are logged at Debug level.
        /// </summary>
        private void LogException(Exception ex)
        {
            logHandlers?.Invoke(LogLevel.Debug, "Caught exception: {0}", new object[] { ex });
        }

        /// <summary>
        /// Caller must hold lockObj. Releases it while joining the worker thread so the thread's
        /// callbacks can still take the lock; if Join throws, the finally re-enters so the caller's
        /// lock statement stays balanced.
        /// </summary>
        private void StopWorker()
        {
            bool unlocked = false;
            try
            {
                Monitor.Exit(lockObj);
                unlocked = true;
                listenerThread.Join();
                Monitor.Enter(lockObj);
                unlocked = false;
                listenerThread = null;
            }
            finally
            {
                if (unlocked) Monitor.Enter(lockObj);
            }
        }

        /// <summary>
        /// Worker thread body: runs the transport's event processing and logs any exception it
        /// throws, which ends the thread.
        /// </summary>
        private void RunTransport(object state)
        {
            try
            {
                transport.ProcessEvents();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Runs one detection synchronously with default settings and captures the result from the
        /// status handler; if the detector stops without reporting, an Unknown failure is returned.
        /// Disposal stops the detector.
        /// </summary>
        public static DxNatTesterState RunNatTest(LogCallback log = null)
        {
            using (NatDetector detector = new NatDetector())
            {
                DxNatTesterState result = null;
                if (log != null) detector.AddLogHandler(log);
                detector.AddStatusHandler(r => result = r);
                detector.Start();
                detector.WaitForStop(-1);
                if (result != null) return result;
                return new DxNatTesterState(DxNatTesterFailureState.Unknown, DxNatTesterNatType.Failed, null);
            }
        }

        /// <summary>
        /// The failure state in result.fault is checked first; only a non-failing result is
        /// described by its NAT type, and other types fall through to "Unknown".
        /// </summary>
        public static string DescribeResult(DxNatTesterState result)
        {
            switch (result.fault)
            {
                case DxNatTesterFailureState.DnsUnavailable:
                    return "Test failed: Unable to resolve NAT agent using DNS";
                case DxNatTesterFailureState.NatAgentUnavailable:
                    return "Test failed: NAT agent unavailable";
                case DxNatTesterFailureState.Unknown:
                    return "Test failed: Unknown reason";
                default:
                    switch (result.state)
                    {
                        case DxNatTesterNatType.NoNat:
                            return "No NAT detected";
                        case DxNatTesterNatType.UnknownNat:
                            return "NAT is present but not enough information to determine type";
                        case DxNatTesterNatType.PermissiveNat:
                            return "Permissive NAT";
                        case DxNatTesterNatType.SymmetricNat:
                            return "Symmetric NAT";
                    }
                    return "Unknown";
            }
        }

        /// <summary>
        /// One bound local endpoint and its sessions, keyed by agent endpoint. BindAddress is what
        /// was requested and LocalAddress what was actually bound; Endpoint and LocalAddress are
        /// both null once the socket is gone.
        /// </summary>
        private class ServerGroup
        {
            public NatDetector Owner;
            public IPEndPoint BindAddress;
            public IPEndPoint LocalAddress;
            public DxComDtlsEndpoint Endpoint;
            public Dictionary<IPEndPoint, AgentSession> Sessions;
            /// <summary>
            /// True for wildcard binds, where the real source address has to be looked up per
            /// remote.
            /// </summary>
            public bool IsAnyAddress;
            public DxNatTesterNatType Classification;
            public IPEndPoint ExternalAddress;

            public ServerGroup(NatDetector owner, IPEndPoint address)
            {
                Owner = owner;
                BindAddress = address;
                Sessions = new Dictionary<IPEndPoint, AgentSession>();
                Classification = DxNatTesterNatType.Unknown;
                IsAnyAddress = address.Address.Equals(IPAddress.Any) || address.Address.Equals(IPAddress.IPv6Any);
            }
        }

        /// <summary>
        /// DTLS association to one agent from one group; its library callbacks forward to the
        /// detector, which does all locking.
        /// </summary>
        private class AgentSession : DxComDtlsAssociation
        {
            public NatDetector Detector;
            public ServerGroup Group;
            public IPEndPoint MappedAddress;
            public ProbeTarget Target;
            /// <summary>
            /// Failed report attempts while inactive; reset when the session becomes active.
            /// </summary>
            public int FailureCount;
            /// <summary>
            /// Set by the first report of a query and cleared by a valid na-status, so
            /// QueryStartTime marks the oldest unanswered report.
            /// </summary>
            public bool QueryStarted;
            public string NatAgentName;
            public Timestamp ReportSentTime;
            public Timestamp QueryStartTime;
            public IPEndPoint LocalAddress;

            public bool HasExceededRetries()
            {
                return FailureCount >= Group.Owner.MaxRetries;
            }

            public bool IsReportTimedOut(Timestamp now)
            {
                return (now - ReportSentTime).TotalMilliseconds() >= ReportTimeoutMs;
            }

            public AgentSession(NatDetector detector, DxComDtlsEndpoint socket, IPEndPoint endpoint, int channel) : base(socket, endpoint, channel)
            {
                Detector = detector;
            }

            /// <summary>
            /// Sends a disconnect status when active, ignoring send errors, and always invalidates
            /// the session.
            /// </summary>
            public void Disconnect()
            {
                if (IsActive)
                {
                    DxComMessage message = new DxComMessage(DxComMessageType.Status);
                    message.Action = "disconnect";
                    try
                    {
                        Submit(message, false, 0);
                    }
                    catch
                    {
                    }
                }
                Invalidate();
            }

            /// <summary>
            /// For a specific bind, compares the mapped address with the bound endpoint. For a
            /// wildcard bind, connects a throwaway UDP socket to the agent, which sends no packet,
            /// to learn the source IP the OS would use, pairs it with the bound port and caches it;
            /// if that fails the session counts as untranslated.
            /// </summary>
            public bool HasDifferentLocalAddress()
            {
                if (MappedAddress == null) return false;
                else if (!Group.IsAnyAddress) return !MappedAddress.Equals(Group.LocalAddress);
                else
                {
                    if (LocalAddress == null)
                    {
                        try
                        {
                            IPEndPoint remote = base.RemoteAddress;
                            if (remote != null)
                            {
                                using (Socket socket = new Socket(remote.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                                {
                                    socket.Connect(remote);
                                    LocalAddress = new IPEndPoint(((IPEndPoint)socket.LocalEndPoint).Address, Group.LocalAddress.Port);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (LocalAddress != null) return !MappedAddress.Equals(LocalAddress);
                    return false;
                }
            }

            /// <summary>
            /// Accepts the agent's certificate only when the chain check reported no errors.
            /// </summary>
            protected override bool ValidateCertificate(X509Certificate2 certificate, X509Chain chain, bool hasErrors)
            {
                return !hasErrors;
            }

            /// <summary>
            /// Forwarded whatever the success flag; OnSessionConnected checks IsActive.
            /// </summary>
            protected override void StateChanged(bool success)
            {
                Detector.OnSessionConnected(this);
            }

            protected override void Removed()
            {
                Detector.OnSessionClosed(this);
            }

            protected override void StatusHandler(DxComMessage message, bool reliable)
            {
                Detector.OnSessionMessage(this, message);
            }

            /// <summary>
            /// Records the start time only for the first report of a query; resends keep the
            /// original time so the query timeout is not pushed back.
            /// </summary>
            public void StartQuery()
            {
                if (!QueryStarted)
                {
                    QueryStarted = true;
                    QueryStartTime = Timestamp.Now();
                }
            }

            /// <summary>
            /// True only for an open query at least timeoutMs old; with 5000, a query started
            /// exactly 5000 ms ago has expired.
            /// </summary>
            public bool IsQueryExpired(Timestamp now, int timeoutMs)
            {
                return QueryStarted && !((now - QueryStartTime).TotalMilliseconds() < timeoutMs);
            }

            /// <summary>
            /// Sends an na-report with the single param "0", updates ReportSentTime on every send
            /// and opens a query if none is open. Send errors are ignored; Poll's timing drives
            /// retries.
            /// </summary>
            public void SendNaReport()
            {
                DxComMessage message = new DxComMessage(DxComMessageType.Status);
                message.Action = "na-report";
                message.Params.Add("0");
                ReportSentTime = Timestamp.Now();
                this.StartQuery();
                try
                {
                    Submit(message, true, 0);
                }
                catch { }
            }
        }

        /// <summary>
        /// One resolved agent endpoint and the sessions from all groups that probe it; Poll and
        /// CheckCompletion walk these sets.
        /// </summary>
        private class ProbeTarget
        {
            public NatDetector Owner;
            public IPEndPoint Endpoint;
            public HashSet<AgentSession> Sessions;

            public ProbeTarget(NatDetector owner, IPEndPoint endpoint)
            {
                Owner = owner;
                Endpoint = endpoint;
                Sessions = new HashSet<AgentSession>();
            }
        }

        /// <summary>
        /// Poll's verdict per session: Waiting blocks completion, Expired invalidates, Retry
        /// disconnects, Done needs nothing.
        /// </summary>
        private enum QueryOutcome
        {
            Waiting = 0,
            Expired = 1,
            Retry = 2,
            Done = 3,
        }

        /// <summary>
        /// Invoked from Finish, outside the lock, with the run's single result.
        /// </summary>
        public delegate void StatusCallback(DxNatTesterState result);

        /// <summary>
        /// Receives the format string and arguments unformatted, with the level first.
        /// </summary>
        public delegate void LogCallback(LogLevel level, string format, object[] args);
    }
}
