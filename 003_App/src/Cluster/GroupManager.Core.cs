using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Cluster
{
    // The group manager's state, worker, index of members and the formation protocol: form1 proposes a membership,
    // the members accept it with form2, form3 makes it active and names the coordinator; xfer tells a member about
    // others; ping keeps the links alive; leave announces a member's departure.
    public sealed partial class GroupManager
    {
        private const int KeepAliveInterval = 1;        // seconds between pings over indirect paths
        private const int BandwidthScale = 100;         // milliseconds per keep-alive tick
        internal const int MinProbeInterval = 250;
        internal const int PollInterval = 1000;
        private const int FormDelay = 500;              // form1 is sent again until the members answer
        internal const int defaultStartIndex = 2;       // the first record of a form packet
        private static readonly Guid DefaultProtocolId = new Guid("3b1ec0f2-5f0a-4c3e-9d4b-7a1f5c2e8d61");
        private static readonly IEqualityComparer<byte[]> ByteComparer = new ByteArrayComparer();

        /// <summary>
        /// Milliseconds without an answer before a path counts as lost (timeout.ping).
        /// </summary>
        internal int ProbeTimeout { get; set; } = 9000;

        /// <summary>
        /// Milliseconds a proposed membership may take to become active (timeout.form).
        /// </summary>
        internal int FormTimeout { get; set; } = 4000;

        internal bool BeaconsEnabled = true;
        internal bool Verbose;

        private readonly object stateLock = new object();
        private readonly ClusterCoordinator clusterContext;
        private readonly Dictionary<string, Member> membersByName = new Dictionary<string, Member>();
        private readonly Dictionary<string, List<Member>> membersByAddress = new Dictionary<string, List<Member>>();
        private readonly Dictionary<byte[], KeyRecord> associationsByKey = new Dictionary<byte[], KeyRecord>(ByteComparer);
        private readonly Dictionary<Channel, ChannelSession> channelByTransport = new Dictionary<Channel, ChannelSession>();
        private readonly Dictionary<IPEndPoint, NatRoute> peersByEndpoint = new Dictionary<IPEndPoint, NatRoute>();
        private readonly HashSet<string> excludedNames = new HashSet<string>();
        private readonly HashSet<string> localNames = new HashSet<string>();
        private readonly Random random = new Random();
        private readonly DateTime startTime = DateTime.UtcNow;
        private DxComEventHandler scheduler = new DxComEventHandler();
        private readonly DxComEventHandler.TimerEntry announceHandler, evaluationTask, dataHandler, reformTimer, expiryTimer, ackHandler, formationTimer, addressHandler, keepAliveTimer;
        private Thread worker;
        private ChannelSession[] bindings;
        private Member localMember;
        private Member currentLeader, pendingForm;
        private MembershipPacket currentForm, pendingFormPacket;
        private ClientState groupState = ClientState.Inactive;
        private Guid clientId;
        private bool allowsForeignGroups, allowPending, allReady, hasActiveChannels, hasNat, pruneStale = true;
        private bool isDisposed, isPaused, isLoaded, isReady, isSearching, stopRequested;
        private bool evaluationScheduled, formationScheduled, pollScheduled;
        private int activeCount, formationEpoch, retryAttempts, tick;
        private int receiveBufferSize = 1 << 20, sendBufferSize = 1 << 20;
        private int[] beaconPorts;
        private List<NatAgent> natAgents;
        private LinkPair discovery, heartbeat;
        private DxComDtlsEndpoint.EncapPacketInterceptDelegate logHandler;
        private DateTime lastOverrunLog, lastSlowLog;
        private string lastState, publishedState;

        /// <summary>
        /// The group became active with a new membership or coordinator: the members (with the local one).
        /// </summary>
        internal Action<List<PeerInfo>> PeerChangedEvent;

        /// <summary>
        /// The active group is forming again.
        /// </summary>
        internal Action ReadyEvent;

        /// <summary>
        /// Every member's key is known (DTLS throughout) or no longer.
        /// </summary>
        internal Action<bool> ReadyChanged;

        internal BatchReadyHandler GroupUpdatedEvent;

        internal Action<int, DxComLogSeverity, string, object[]> LogSink;

        internal GroupManager(ClusterCoordinator clusterContext)
        {
            this.clusterContext = clusterContext;
            announceHandler = new DxComEventHandler.TimerEntry(OnProbeTimerFired);
            evaluationTask = new DxComEventHandler.TimerEntry(OnEvaluationTimer);
            dataHandler = new DxComEventHandler.TimerEntry(OnFormTimer);
            formationTimer = new DxComEventHandler.TimerEntry(OnFormationTimerFired);
            addressHandler = new DxComEventHandler.TimerEntry(OnPollExpired);
            expiryTimer = new DxComEventHandler.TimerEntry(OnFormExpired);
            reformTimer = new DxComEventHandler.TimerEntry(OnReformTimer);
            ackHandler = new DxComEventHandler.TimerEntry(OnAckTimer);
            keepAliveTimer = new DxComEventHandler.TimerEntry(OnKeepAliveTick);
            retryAttempts = random.Next(1, int.MaxValue);
        }

        public void Dispose()
        {
            lock (stateLock)
            {
                TryStop(true, false);
                if (worker != null)
                    ShutdownWorker();
                if (bindings != null)
                    foreach (ChannelSession session in bindings)
                        session.Server?.Dispose();
                bindings = null;
                channelByTransport.Clear();
            }
        }

        /// <summary>
        /// The local addresses that could not be bound.
        /// </summary>
        internal IEnumerable<IPEndPoint> GetFailedEndpoints()
        {
            lock (stateLock)
                return bindings == null ? new List<IPEndPoint>() : bindings.Where(s => !s.IsPlaceholder && s.Server == null && s.LastError != null).Select(s => s.LocalEndPoint).ToList();
        }

        #region Logging and helpers

        private void Log(int id, DxComLogSeverity severity, string format, object[] args)
        {
            LogSink?.Invoke(id, severity, format, args);
        }

        private void LogDebug(int id, string format, params object[] args) => Log(id, DxComLogSeverity.Debug, format, args);

        private void LogInfo(string format, params object[] args) => Log(0, DxComLogSeverity.Information, format, args);

        private void LogWarning(int id, string format, params object[] args) => Log(id, DxComLogSeverity.Warning, format, args);

        private void LogException(Exception error) => Log(1001, DxComLogSeverity.Error, "Caught exception: {0}", new object[] { error });

        private static IPEndPoint NormalizeEndPoint(IPEndPoint endPoint) => endPoint == null ? null : AppFiles.NormalizeEndPoint(endPoint);

        private static bool TryParseEndPoint(string text, out IPEndPoint endPoint)
        {
            bool parsed = Common.TryParseIPEndPoint(text, out endPoint, 0);
            endPoint = NormalizeEndPoint(endPoint);
            return parsed;
        }

        private static Guid GetProtocolId() => DefaultProtocolId;

        private string GetLocalName() => localMember?.Name;

        private bool HasSession() => localMember != null && localMember.Keys != null;

        /// <summary>
        /// IPv6 bindings also listen on the wildcard address of their port, for multicast beacons.
        /// </summary>
        private static IPEndPoint GetWildcardEndPoint(IPEndPoint endPoint) =>
            endPoint.AddressFamily == AddressFamily.InterNetworkV6 ? new IPEndPoint(IPAddress.IPv6Any, endPoint.Port) : null;

        private bool IsAssociatedWith(Attachable target, Member member) =>
            (target is Candidate candidate && candidate.Owner == member) || (target is NatRoute route && route.Candidates.Contains(member));

        private void InvokeHandler(Action handler) => handler?.Invoke();

        private void RaiseReadyChanged() => ReadyChanged?.Invoke(allReady);

        // The earlier a node started, the more senior it is: the same value whenever it is asked.
        private long ComputeSeniority() => -(long)(startTime - DateTime.UnixEpoch).TotalMilliseconds;

        #endregion

        #region Member index and links

        /// <summary>
        /// Rebuilds the index of members by address and numbers the members in the group (their ping slots).
        /// </summary>
        private void UpdateMemberIndex()
        {
            membersByAddress.Clear();
            foreach (Member member in membersByName.Values)
            {
                IEnumerable<string> keys = member.Candidates == null || member.Candidates.Length == 0 ? new[] { "" } : member.Candidates.Select(c => c.EndPoint.ToString());
                foreach (string key in keys)
                {
                    if (!membersByAddress.TryGetValue(key, out List<Member> members))
                        membersByAddress.Add(key, members = new List<Member>());
                    if (!members.Contains(member))
                        members.Add(member);
                }
            }
        }

        private void RegisterEntry(Member member) => UpdateMemberIndex();

        private void RemoveEntry(Member member) => UpdateMemberIndex();

        private void DetachEntry(Member member) => UpdateMemberIndex();

        /// <summary>
        /// The member leaves the index and its addresses leave the bindings.
        /// </summary>
        private void UnlinkEntry(Member member)
        {
            if (member.Candidates != null)
                foreach (Candidate candidate in member.Candidates)
                    DetachCandidate(candidate);
            if (member.NatRoutes != null)
                foreach (NatRoute route in member.NatRoutes)
                {
                    route.Candidates.Remove(member);
                    if (route.Candidates.Count == 0)
                        RemovePeer(route);
                }
            member.NatRoutes = null;
            UpdateMemberIndex();
        }

        /// <summary>
        /// The local addresses changed: the member's addresses take the new bindings.
        /// </summary>
        private void MarkEntryDirty(Member member)
        {
            if (member.Candidates != null)
                foreach (Candidate candidate in member.Candidates)
                    candidate.Bind(bindings);
            UpdateMemberIndex();
        }

        private void AttachCandidate(Candidate candidate) => candidate.Bind(bindings);

        private void DetachCandidate(Candidate candidate)
        {
            if (candidate.Owner.ActiveCandidate == candidate)
                candidate.Owner.ActiveCandidate = null;
            candidate.Detach();
        }

        /// <summary>
        /// Binds every address to the current bindings; true when a member's active path changed.
        /// </summary>
        private bool DetachAll()
        {
            bool changed = false;
            foreach (Member member in membersByName.Values)
            {
                if (member.Candidates != null)
                    foreach (Candidate candidate in member.Candidates)
                    {
                        Link primary = candidate.PrimaryLink;
                        candidate.Bind(bindings);
                        if (candidate == member.ActiveCandidate && primary != null && candidate.PrimaryLink != primary)
                            changed = true;
                    }
                if (member.NatRoutes != null)
                    foreach (NatRoute route in member.NatRoutes)
                        route.Bind(bindings);
            }
            foreach (Link stale in (bindings ?? new ChannelSession[0]).SelectMany(s => s.Links.Values).Where(l => l.GetTargets().Count == 0).ToList())
                stale.RemoveTarget(null);
            return changed;
        }

        private void MarkCandidateStale(Candidate candidate)
        {
            if (candidate.Links != null)
                foreach (Link link in candidate.Links)
                    link.Reset();
        }

        /// <summary>
        /// Forgets the NAT addresses learnt for the member but those it is talking over.
        /// </summary>
        private void ClearEndPoints(Member member) => ReconcileAddresses(member, (IEnumerable<IPEndPoint>)null, true);

        /// <summary>
        /// Numbers the members in the group: each gets its ping slot.
        /// </summary>
        private void PrepareProbing()
        {
            activeCount = 0;
            foreach (Member member in membersByName.Values.OrderBy(m => m.Name, StringComparer.Ordinal))
                member.Index = member.InGroup ? activeCount++ : -1;
        }

        #endregion

        #region NAT agents

        private void ResetNatAgents(bool rebind)
        {
            if (natAgents != null)
                foreach (NatAgent agent in natAgents)
                    if (rebind)
                        agent.Bind(bindings);
                    else
                        agent.Detach();
        }

        private void StartNatDiscovery()
        {
            hasNat = natAgents != null && natAgents.Count > 0;
            if (hasNat)
                ScheduleFormation(0);
        }

        /// <summary>
        /// Probes a NAT agent over the link; true when the probe round on it is over.
        /// </summary>
        private bool ProbeNatAgent(Link link, bool force)
        {
            if (link.Peer == null && link.ConnectFailed())
                return false;
            return true;
        }

        /// <summary>
        /// A message on a link that is no member's: a NAT agent's.
        /// </summary>
        private bool HandleAgentMessage(DxComMessage message, Link link) => link.GetTargets().Any(t => t is NatAgent);

        #endregion

        #region Worker

        private void PollTransport()
        {
            DxComEventHandler events;
            lock (stateLock)
            {
                events = scheduler;
                events.AddTimer(keepAliveTimer, BandwidthScale);
            }
            events.ProcessEvents(true);
        }

        /// <summary>
        /// Stops the worker thread; a new event handler takes the bindings and timers. Call with the lock.
        /// </summary>
        private void ShutdownWorker()
        {
            Thread thread = worker;
            worker = null;
            scheduler.Stop();
            Monitor.Exit(stateLock);
            try
            {
                if (thread != Thread.CurrentThread)
                    thread.Join();
            }
            finally
            {
                Monitor.Enter(stateLock);
            }
            scheduler = new DxComEventHandler();
            foreach (DxComEventHandler.TimerEntry timer in new[] { announceHandler, evaluationTask, dataHandler, reformTimer, expiryTimer, ackHandler, formationTimer, addressHandler, keepAliveTimer })
                scheduler.RemoveTimer(timer);
            isPaused = isLoaded = evaluationScheduled = formationScheduled = pollScheduled = false;
        }

        internal void Stop(bool leaving, bool wait)
        {
            lock (stateLock)
                TryStop(leaving, wait);
        }

        /// <summary>
        /// Stops taking part in the group (telling the members when leaving); Configure starts again.
        /// </summary>
        private bool TryStop(bool leaving, bool wait)
        {
            if (isDisposed)
                return false;
            if (leaving && localMember != null)
                foreach (Member member in membersByName.Values)
                    if (member != localMember && member.InGroup)
                    {
                        var leave = new DxComMessage("leave", DxComMessageType.Status);
                        BroadcastMessage(member, leave);
                    }
            isDisposed = true;
            stopRequested = true;
            ResetFormationTimers();
            ResetFormationRound();
            CancelPoll();
            groupState = ClientState.Inactive;
            currentLeader = pendingForm = null;
            currentForm = pendingFormPacket = null;
            ClearActiveFlags();
            if (bindings != null)
                foreach (ChannelSession session in bindings)
                    if (session.Server != null)
                        session.Server.ContextCreationBlocked = true;
            if (wait)
                Monitor.Wait(stateLock, 200);
            return true;
        }

        private void OnKeepAliveTick(DxComEventHandler sender, DxComEventHandler.TimerEntry timer)
        {
            lock (stateLock)
            {
                if (sender != scheduler)
                    return;
                sender.AddTimer(keepAliveTimer, BandwidthScale);
                if (isDisposed || isPaused || localMember == null)
                    return;
                // Paths this node does not ping (the lead holder's) time out on the pings that stop coming.
                bool expired = false;
                foreach (ChannelSession session in bindings ?? new ChannelSession[0])
                    foreach (Link link in session.Links.Values)
                        if (link.IsResponsive() && link.Target is Candidate candidate && candidate.Owner != localMember)
                            expired |= link.ArmTimeout(ProbeTimeout);
                if (expired)
                    MarkStateChanged();
                if (groupState == ClientState.Active)
                    foreach (Member member in membersByName.Values)
                        if (member != localMember && member.InGroup && !member.IsReachable())
                        {
                            LogInfo("Lost contact with member {0}", member.Name);
                            StartFormationCycle();
                            RequestReevaluation();
                            break;
                        }
                SendPendingProbes(tick++ & int.MaxValue);
            }
        }

        private void OnFormExpired(DxComEventHandler sender, DxComEventHandler.TimerEntry timer)
        {
            lock (stateLock)
            {
                if (isDisposed || groupState == ClientState.Active || currentLeader == null)
                    return;
                LogInfo("Membership of seq {0} did not become active in time", currentForm?.Generation);
                if (currentLeader == localMember)
                    foreach (Member member in membersByName.Values)
                        if (member.InGroup && !member.Acknowledged && member.ActiveCandidate?.Links != null)
                            foreach (Link link in member.ActiveCandidate.Links)
                                link.MarkFailed();
                StartFormationCycle();
                RequestReevaluation();
            }
        }

        private void OnReformTimer(DxComEventHandler sender, DxComEventHandler.TimerEntry timer) => TriggerReform();

        private void OnAckTimer(DxComEventHandler sender, DxComEventHandler.TimerEntry timer)
        {
            lock (stateLock)
                if (!isDisposed && groupState == ClientState.Active && currentLeader == localMember)
                {
                    publishedState = null;
                    PublishCoordinator();
                }
        }

        #endregion

        #region Formation

        /// <summary>
        /// The membership this node would propose: itself and every member it reaches, by name.
        /// </summary>
        private MembershipPacket BuildLocalForm()
        {
            var packet = new MembershipPacket { GroupName = "form1", Generation = retryAttempts };
            foreach (Member member in membersByName.Values.OrderBy(m => m.Name, StringComparer.Ordinal))
                if (member == localMember || (member.IsReachable() && member.SecurityLevel >= 3))
                    packet.Records.Add(new AddressCandidate(member, null));
            return packet;
        }

        /// <summary>
        /// Above zero when the second proposal outranks the first: more members, else the same leader's newer
        /// proposal, else the leader first by name.
        /// </summary>
        private static int CompareForms(Member leaderA, MembershipPacket formA, Member leaderB, MembershipPacket formB)
        {
            if (leaderB == null || formB == null)
                return -1;
            if (leaderA == null || formA == null)
                return 1;
            if (formA.Records.Count != formB.Records.Count)
                return formB.Records.Count > formA.Records.Count ? 1 : -1;
            if (leaderA == leaderB)
                return formA.Generation == formB.Generation ? 0 : 1;
            return string.CompareOrdinal(leaderB.Name, leaderA.Name) < 0 ? 1 : -1;
        }

        private MembershipPacket CreateMembershipPacket(string action, int generation)
        {
            var packet = new MembershipPacket { GroupName = action, Generation = generation, Sequence = ComputeSeniority() };
            IEnumerable<Member> members;
            if (action == "xfer")
                members = membersByName.Values.Where(m => m == localMember || m.IsReachable());
            else if (action == "form2")
                members = new[] { localMember };
            else
                members = membersByName.Values.Where(m => m.InGroup);
            foreach (Member member in members.OrderBy(m => m.Name, StringComparer.Ordinal))
                packet.Records.Add(new AddressCandidate(member, null));
            return packet;
        }

        private MembershipPacket ParsePacket(DxComMessage message)
        {
            var packet = new MembershipPacket { GroupName = message.Action };
            packet.Generation = int.Parse(message.Params[0]);
            long.TryParse(message.Params[1], out packet.Sequence);
            for (int index = defaultStartIndex; index < message.Params.Count; index++)
                packet.Records.Add(new AddressCandidate(message.Params[index], 3));
            return packet;
        }

        private static Member GetSender(Link link) => (link?.Target as Candidate)?.Owner ?? link?.Peer?.Member;

        /// <summary>
        /// Takes the leader's membership: the listed members are in the group, each over the address this node
        /// reaches it by. False when the local member is not listed.
        /// </summary>
        private bool ApplyMembership(Member leader, List<AddressCandidate> records)
        {
            if (!records.Any(r => r.Label == localMember.Name))
                return false;
            foreach (AddressCandidate record in records)
            {
                if (!membersByName.TryGetValue(record.Label, out Member member))
                {
                    ProcessIntroduction(record, leader);
                    if (!membersByName.TryGetValue(record.Label, out member))
                        continue;
                }
                member.InGroup = true;
                member.IsJoined = false;
                member.Acknowledged = member == localMember;
                if (member == localMember)
                {
                    member.ActiveCandidate = (record.PrimaryMember == null ? null : member.FindAddress(record.PrimaryMember.EndPoint)) ?? member.GetPreferredAddress();
                    continue;
                }
                if (record.Members != null && !member.ContainsAddresses(record.Members))
                    ReconcileAddresses(member, record.Members, false);
                Candidate active = record.PrimaryMember == null ? null : member.FindAddress(record.PrimaryMember.EndPoint);
                if (active == null || !active.IsConnected())
                    active = member.Candidates?.FirstOrDefault(c => c.IsConnected()) ?? active ?? member.GetPreferredAddress();
                member.ActiveCandidate = active;
                if (active?.Links != null && (active.PrimaryLink == null || !active.PrimaryLink.IsConnected()))
                    active.PrimaryLink = active.Links.FirstOrDefault(l => l.IsConnected()) ?? active.PrimaryLink;
                DtlsPeer session = active?.PrimaryLink?.Peer;
                if (member.Session != session)
                {
                    member.Session = session;
                    clusterContext?.UpdateMember(member);
                }
            }
            PrepareProbing();
            return true;
        }

        /// <summary>
        /// The leader tells the members the active group and its coordinator (form3), once for each change.
        /// </summary>
        private void PublishCoordinator()
        {
            MembershipPacket packet = CreateMembershipPacket("form3", currentForm.Generation);
            string state = packet.ToString() + "/" + string.Join(",", packet.Records.Where(r => r.IsCoordinator).Select(r => r.Label));
            if (state == publishedState)
                return;
            publishedState = state;
            LogInfo("Membership seq {0} active, coordinator {1}", packet.Generation, FindElectedMember()?.Name);
            foreach (Member member in membersByName.Values)
                if (member != localMember && member.InGroup)
                    SendPresence(packet, member);
            foreach (Member member in membersByName.Values)
                member.IsJoined = member.InGroup;
            isSearching = true;
            OnStateChanged();
        }

        /// <summary>
        /// The members in the group, for the cluster.
        /// </summary>
        private List<PeerInfo> BuildPeerSnapshot()
        {
            var peers = new List<PeerInfo>();
            foreach (Member member in membersByName.Values.OrderBy(m => m.Name, StringComparer.Ordinal))
                if (member.InGroup)
                    peers.Add(new PeerInfo { Name = member.Name, IsCoordinator = member.IsCoordinator, EndPoint = member.ActiveCandidate?.EndPoint });
            return peers;
        }

        private void OnStateChanged()
        {
            if (isDisposed || localMember == null)
                return;
            // A membership that waits for no member's answer (the local member alone) is active at once.
            if (groupState != ClientState.Active && currentLeader == localMember && currentForm != null && CountPendingMembers() == 0)
                groupState = ClientState.Active;
            string state = groupState + ":" + string.Join(",", membersByName.Values.Where(m => m.InGroup).OrderBy(m => m.Name, StringComparer.Ordinal).Select(m => m.Name + (m.IsCoordinator ? "*" : "")));
            if (state == lastState)
                return;
            lastState = state;
            isSearching = true;
            if (groupState == ClientState.Active)
                ScheduleEvaluation();
        }

        // form1: [0] seq, [1] "", [2..] the proposed members. The proposal waits for the next evaluation.
        private void HandleForm1(DxComMessage message, Link link)
        {
            Member sender = GetSender(link);
            if (sender == null)
                return;
            MembershipPacket packet = ParsePacket(message);
            sender.Form = packet;
            if (!packet.Records.Any(r => r.Label == localMember.Name))
            {
                LogInfo("Ignoring form1 from {0} without the local member", sender.Name);
                return;
            }
            if (currentLeader == sender && currentForm != null && currentForm.Generation == packet.Generation)
            {
                if (groupState == ClientState.Active)
                    publishedState = null;
                else
                    SendPresence(CreateMembershipPacket("form2", packet.Generation), sender);
                return;
            }
            pendingForm = sender;
            pendingFormPacket = packet;
            RequestReevaluation();
        }

        // form2: [0] seq accepted, [1] the member's seniority, [2] the member itself.
        private void HandleForm2(DxComMessage message, Link link)
        {
            Member sender = GetSender(link);
            if (sender == null || currentLeader != localMember || currentForm == null)
                return;
            MembershipPacket packet = ParsePacket(message);
            if (packet.Generation != currentForm.Generation || !sender.InGroup)
                return;
            sender.Acknowledged = true;
            sender.Seniority = packet.Sequence;
            sender.Form = packet;
            if (groupState != ClientState.Active && CountPendingMembers() == 0)
            {
                LogInfo("All members accepted seq {0}", packet.Generation);
                groupState = ClientState.Active;
                scheduler.RemoveTimer(dataHandler);
                scheduler.RemoveTimer(expiryTimer);
                RequestReevaluation();
            }
        }

        // form3: [0] seq, [1] "", [2..] the active members, the coordinator flagged.
        private void HandleForm3(DxComMessage message, Link link)
        {
            Member sender = GetSender(link);
            if (sender == null || (currentLeader != null && currentLeader != sender))
                return;
            MembershipPacket packet = ParsePacket(message);
            if (groupState == ClientState.Active && currentForm != null && currentForm.Generation != packet.Generation)
                StartFormationCycle();
            ClearActiveFlags();
            if (!ApplyMembership(sender, packet.Records))
                return;
            currentLeader = sender;
            currentForm = packet;
            foreach (Member member in membersByName.Values)
                member.IsCoordinator = false;
            foreach (AddressCandidate record in packet.Records)
                if (membersByName.TryGetValue(record.Label, out Member member))
                {
                    member.IsCoordinator = record.IsCoordinator;
                    member.IsJoined = true;
                }
            if (groupState != ClientState.Active)
                LogInfo("Membership seq {0} from {1} active: {2}", packet.Generation, sender.Name, packet);
            groupState = ClientState.Active;
            scheduler.RemoveTimer(expiryTimer);
            isSearching = true;
            OnStateChanged();
            ScheduleEvaluation();
        }

        // xfer: [0] 0, [1] "", [2..] the members the sender knows: this node learns their addresses.
        private void HandleTransfer(DxComMessage message, Link link)
        {
            Member sender = GetSender(link);
            if (sender == null)
                return;
            SendIntroductions(ParsePacket(message), sender, false, true);
            RequestReevaluation();
        }

        // ping: [0] "q" (or none) asks for an answer, "r" answers; [1] the sender's active seq or ""; [2..]
        // "name;address" of the members it lost contact with.
        private void HandlePing(DxComMessage message, Link link)
        {
            Member sender = GetSender(link);
            if (sender == null)
                return;
            link.Touch();
            string kind = message.Params.Count > 0 ? message.Params[0] : "q";
            var referrals = new List<Referral>();
            foreach (string lost in message.Params.Skip(2))
            {
                string[] parts = lost.Split(';');
                if (parts.Length == 2 && TryParseEndPoint(parts[1], out IPEndPoint endPoint))
                    referrals.Add(new Referral { MemberName = parts[0], EndPoint = endPoint });
            }
            sender.Referrals = referrals.Count > 0 ? referrals : null;
            if (kind == "q")
            {
                SendToChannel(sender, BuildPing("r"), link, false);
                link.PingState ??= new PingInfo();
                link.PingState.SkipNext = true;
            }
            if (message.Params.Count > 1 && groupState == ClientState.Active && currentLeader == localMember && sender.InGroup && message.Params[1] != currentForm.Generation.ToString())
            {
                publishedState = null;
                scheduler.AddTimer(ackHandler, 0);
            }
        }

        private DxComMessage BuildPing(string kind)
        {
            var ping = new DxComMessage("ping", DxComMessageType.Status);
            ping.Params.Add(kind);
            ping.Params.Add(groupState == ClientState.Active && currentForm != null ? currentForm.Generation.ToString() : "");
            foreach (Member member in membersByName.Values)
                if (member != localMember && member.InGroup && member.ActiveCandidate != null && !member.IsReachable())
                    ping.Params.Add(member.Name + ";" + member.ActiveCandidate.EndPoint);
            return ping;
        }

        // leave: the sender stops taking part; the group forms again without it.
        private void HandleLeave(DxComMessage message, Link link)
        {
            Member sender = GetSender(link);
            if (sender == null)
                return;
            LogInfo("Member {0} is leaving", sender.Name);
            bool wasInGroup = sender.InGroup;
            if (sender.Candidates != null)
                foreach (Candidate candidate in sender.Candidates)
                    if (candidate.Links != null)
                        foreach (Link path in candidate.Links)
                        {
                            path.MarkFailed();
                            path.Reconnect();
                        }
            sender.Session = null;
            clusterContext?.UpdateMember(sender);
            if (wasInGroup)
                StartFormationCycle();
            RequestReevaluation();
        }

        #endregion
    }
}
