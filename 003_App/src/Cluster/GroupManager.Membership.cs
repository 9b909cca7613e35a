using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;

namespace Cluster
{
    public sealed partial class GroupManager : IDisposable
    {
        #region Private: Probing

        private bool SendPendingProbes(int tick)
        {
            bool changed = false;
            PrepareProbing();

            if (bindings == null)
                return false;

            int slotCount = activeCount*3;
            int slot = (slotCount != 0 && tick >= 0) ? tick%slotCount : -1;
            int spread = KeepAliveInterval*1000/BandwidthScale;
            if (spread <= 0)
                spread = 1;
            int phase = (tick < 0) ? -1 : tick%spread;

            foreach (ChannelSession session in bindings)
            {
                if (session.Disabled)
                {
                    continue;
                }

                int linkIndex = -1;
                foreach (Link link in session.Links.Values)
                {
                    Member owner = (link.Target as Candidate)?.Owner;
                    if (owner == localMember)
                    {
                        link.ProbeDue = false;
                        continue;
                    }

                    if (session.Server == null)
                    {
                        if (!link.HasFailed())
                        {
                            link.MarkFailed();
                            changed = true;
                        }
                        link.ProbeDue = false;
                        continue;
                    }

                    linkIndex++;

                    bool sendProbe = false;
                    bool sendPing = false;

                    //
                    // Apply known information first.
                    //

                    if (owner != null && !link.IsOutboundOnly() && !link.IsResponsive() && link.HasInbound())
                        link.MarkValid(link.Target as Candidate, 1);

                    //
                    // Generate a probe if requested.
                    //

                    if (link.NeedsProbe && (link.Target == null || owner != null)) {
                        sendProbe = true;
                    }

                    //
                    // Probe unconnected links.
                    //

                    else if (!link.IsResponsive() && !link.IsConnected()) {
                        if (tick < 0) {
                            sendProbe = true;
                        }
                        else {
                            bool viaNat = false;
                            foreach (Attachable target in link.GetTargets())
                                if (target is NatRoute) {
                                    viaNat = true;
                                    break;
                                }

                            if ((viaNat && linkIndex%spread == phase) || (!viaNat && slot >= 0 && linkIndex%slotCount == slot))
                                sendProbe = true;
                        }
                    }

                    //
                    // Check if we should send a ping over a connected link.
                    //
                    else if (tick >= 0 && link.IsConnected() && owner != null && owner.InGroup) {
                        bool isActive = (owner.ActiveCandidate == link.Target) && (owner.ActiveCandidate.PrimaryLink == link);
                        bool isIndirect = (link.Relay != null) || (!link.RemoteEndPoint.Equals(((Candidate) (link.Target)).EndPoint));

                        if (isActive && (owner.HoldsLead || localMember.HoldsLead))
                            sendPing = false;
                        else if (isIndirect) {
                            if (phase >= 0 && linkIndex%spread == phase)
                                sendPing = true;
                        }
                        else {
                            if (slot >= 0 && slot/3 == owner.Index && slot%3 == linkIndex%3)
                                sendPing = true;
                        }
                    }


                    if (sendProbe) {
                        changed |= TryHandleLink(link);
                    }
                    else if (sendPing) {
                        link.BeginProbe();
                        changed |= link.ArmTimeout(ProbeTimeout);

                        if (link.PingState != null && link.PingState.SkipNext)
                            link.PingState.SkipNext = false;
                        else {
                            DxComMessage ping = new DxComMessage(DxComMessageType.Status);
                            ping.Action = "ping";
                            SendToChannel(owner, ping, link, true);
                        }

                        link.CompleteProbe();
                    }
                    link.ProbeDue = false;
                }
            }

            if (slot < 0 || (!changed && activeCount < membersByName.Count && slot == localMember.Index)) {
                formationEpoch++;

                foreach (ChannelSession beaconSession in bindings)
                    SendBeacon(beaconSession);
            }

            if (changed)
                MarkStateChanged();

            return changed;
        }

        private void ProcessPendingWork()
        {
            if (SendPendingProbes(-1))
                isReady = true;

            if (evaluationScheduled) {
                // Start the regular timer again.
                evaluationScheduled = false;
                scheduler.RemoveTimer(evaluationTask);
            }
            EvaluateState();
        }

        #endregion

        #region Private: Connection management

        private void SendProbe(DtlsPeer peer)
        {
            if (localMember != null && localMember.Candidates != null)
            {
                DxComMessage probe = new DxComMessage(DxComMessageType.Status);
                probe.Action = "probe";
                probe.CorrelationId = clientId;
                probe.Params.Add(localMember.Name);
                probe.Params.Add(peer.Member != null ? peer.Member.Name : "");
                probe.Params.Add(peer.Link != null ? peer.Link.State.ToString() : "0");
                if (peer.Member == null)
                    probe.Params.Add("-1");
                else
                    probe.Params.Add(peer.Member.InGroup ? "1" : "0");
                probe.Params.Add(peer.LocalCookie.ToString());
                probe.Params.Add(peer.GetRemoteEndPoint().ToString());

                AddressCandidate self = new AddressCandidate(localMember, null);
                probe.Params.Add(self.ToPayload(3));

                if (self.Members != null && localMember.Candidates.Length > 1)
                    probe.Params.Add(peer.Session.Index.ToString());

                try
                {
                    peer.Send(probe, true, ProbeTimeout);
                }
                catch
                {
                }
            }
        }

        private static Candidate FindMemberAddress(Member member, IPEndPoint endPoint)
        {
            if (member.Candidates == null) {
                // Nothing is known yet about this member's addresses.
                return null;
            }

            endPoint = NormalizeEndPoint(endPoint);

            foreach (Candidate address in member.Candidates)
                if (address.EndPoint.Equals(endPoint))
                    return address;

            return null;
        }

        private void ProcessProbe(DxComMessage message, DtlsPeer peer, bool isClient)
        {
            if (peer.KeyInfo == null || message.Params.Count < 7)
                return;

            // Ensure the probe comes from a known member holding the presented key,
            // and not from ourselves.
            //
            Member sender;
            if (!membersByName.TryGetValue(message.Params[0], out sender) || !peer.KeyInfo.Members.Contains(sender) || sender == localMember) {
                if (!peer.Warned) {
                    LogInfo("Ignoring probe from {0} using pubkey {1}", new object[] {message.Params[0], Convert.ToBase64String(peer.KeyInfo.PublicKey)});
                    peer.Warned = true;
                }

                return;
            }

            // Make sure this probe is for this cluster.
            //
            if (!message.CorrelationId.Equals(clientId)) {
                if (!peer.Warned) {
                    LogWarning(6205, "Received {0} from {1} with mismatched cluster ID", new object[] {message.Action, sender.Name});
                    peer.Warned = true;
                }

                // If we know the other member to be in the group, we have a problem.
                if (sender.InGroup && peer.Link != null && peer.Link.IsConnected()) {
                    StartFormationCycle();
                }
                return;
            }

            int linkState = 0;
            IPEndPoint observed = null;

            if (!int.TryParse(message.Params[2], out linkState))
                return;
            if (string.IsNullOrEmpty(message.Params[3]) || !int.TryParse(message.Params[3], out int groupFlag))
                groupFlag = -1;
            if (!int.TryParse(message.Params[4], out int cookie))
                return;
            TryParseEndPoint(message.Params[5], out observed);

            AddressCandidate advertised = new AddressCandidate();
            advertised.Parse(message.Params[6], 3);

            AddressEntry[] entries = advertised.Members;
            if (entries == null || entries.Length == 0)
                return;

            int sourceIndex = 0;
            if (entries.Length > 1) {
                if (message.Params.Count < 8)
                    return;
                if (!int.TryParse(message.Params[7], out sourceIndex) || sourceIndex < 0 || sourceIndex >= entries.Length) {
                    LogInfo("Member {0} reported invalid source address index {1} for {2}", new object[] {sender.Name, message.Params[7], message.Params[6]});
                    return;
                }
            }

            AddressEntry source = entries[sourceIndex];

            // Check whether the endpoints reported in the probe match the ones the
            // probe actually travelled between.
            //
            if (pruneStale) {
                if (!NormalizeEndPoint(observed).Equals(NormalizeEndPoint(peer.Session.LocalEndPoint)) || !NormalizeEndPoint(source.EndPoint).Equals(peer.GetRemoteEndPoint()))
                    return;
            }

            // Update association cookie
            if (peer.RemoteCookie != 0 && peer.RemoteCookie != cookie) {
                LogInfo("On {0} received association cookie {1}, previously received {2}, invaliding {3} part", new object[] {peer, cookie, peer.RemoteCookie, isClient ? "client" : "server"});
                peer.Invalidate(!isClient);
            }
            peer.RemoteCookie = cookie;

            // A probe from an in-group member that reports us as not in group while we
            // are active means the group must be re-formed.
            //
            if (groupState == ClientState.Active && sender.InGroup && peer.Link != null && peer.Link.IsConnected() && groupFlag == 0) {
                LogInfo("Received unexpected probe from active member, resetting", Array.Empty<object>());

                BeginFormation();

                if (peer.Session == null || peer.Link == null || peer.KeyInfo == null || !membersByName.TryGetValue(sender.Name, out Member current) || current != sender)
                    return;
            }

            // Learn about any addresses the sender knows about that we don't know about.
            //
            if (!sender.ContainsAddresses(entries)) {
                ReconcileAddresses(sender, entries, false);
            }

            // Find the address from which the sender sent us this probe and
            // point the link at it.
            //
            Candidate sourceAddress = sender.FindAddress(source.EndPoint);
            Trace.Assert(sourceAddress != null);
            Link link = peer.Link;
            if (link == null || (link.Target != sourceAddress && !link.GetTargets().Contains(sourceAddress))) {
                Trace.Assert(!pruneStale);
                link = sourceAddress.CreateLink(peer.Session, peer.GetRemoteEndPoint());

                ReconcileAddresses(sender, new[] {peer.GetRemoteEndPoint()}, false);
            }

            Trace.Assert(peer.Link == link);
            if (observed != null)
                link.SetObservedEndPoint(observed);

            peer.Warned = false;

            peer.Member = sender;

            if (sender.ActiveCandidate != null && sender.ActiveCandidate.PrimaryLink == peer.Link) {
                sender.Session = peer;
                sender.SequenceBase = peer.GetSequence() - 2;
                clusterContext.UpdateMember(sender);
            }

            OnStateChanged();

            // A single probe creates two communication paths.
            //
            UpdateLinkState(sender, sourceAddress, link, linkState < 2 ? 1 : 2);

            // Update address list knowing that we are actively talking to this member.
            if (!sender.MatchesAddresses(entries)) {
                LogInfo("Reconciling addresses for {0} from probe, before: {1} after: {2}", new object[] {sender.Name, sender, message.Params[6]});
                bool wasActive = sender.InGroup && sender.ActiveCandidate != null;
                ReconcileAddresses(sender, entries, true);
                if (wasActive && sender.ActiveCandidate == null) {
                    LogInfo("Received probe from in-group member with no active address, resetting", Array.Empty<object>());
                    StartFormationCycle();
                }
            }

            OnStateChanged();
        }

        private void UpdateLinkState(Member member, Candidate address, Link link, int direction)
        {
            bool wasConnected = link.IsConnected();
            bool wasInbound = link.State == 1;
            bool addressConnected = wasConnected || address.IsConnected();
            bool memberReachable = addressConnected || member.IsReachable();
            bool hadFailed = link.HasFailed();

            // Mark path as valid.
            link.MarkValid(address, direction > 0 ? 2 : 1);

            bool becameReachable = !memberReachable && member.IsReachable();
            bool nowConnected = !wasConnected && link.IsConnected();
            bool nowOutbound = !wasInbound && link.IsOutboundOnly();

            // Probing can pause once communication is two-way.
            link.NeedsProbe = !(direction == 2);

            // Reset failed paths to this member once one of its addresses answers again.
            // 
            if (!addressConnected && hadFailed) {
                if (member.Candidates != null) {
                    foreach (Candidate candidate in member.Candidates)
                        if (candidate.Links != null)
                            foreach (Link other in candidate.Links)
                                if ((other.Target == null || other.Target == candidate) && !other.IsResponsive() && other.HasFailed())
                                    other.ResetFailure();
                }

                if (member.NatRoutes != null) {
                    foreach (NatRoute route in member.NatRoutes)
                        if (route.Links != null)
                            foreach (Link other in route.Links)
                                if ((other.Target == null || other.Target == route) && !other.IsResponsive() && other.HasFailed())
                                    other.ResetFailure();
                }
            }

            if (nowConnected)
                RequestReevaluation();
            else if (nowOutbound) {
                link.ResetFailure();
                ScheduleFormation(0);
            }
            else if (link.NeedsProbe)
                ScheduleEvaluation();
        }

        private void ReconcileAddresses(Member member, IEnumerable<AddressEntry> entries, bool replace)
        {
            // When replace is false, new addresses are merged into the existing set.
            // When replace is true, the set is replaced and addresses not mentioned
            // are removed.

            var kept = new List<Candidate>();
            var added = new List<Candidate>();
            bool changed = false;
            bool activeRemoved = false;

            if (entries != null) {
                foreach (AddressEntry entry in entries) {
                    Candidate match = null;
                    if (member.Candidates != null) {
                        foreach (Candidate existing in member.Candidates)
                            if (entry.EndPoint.Equals(existing.EndPoint)) {
                                match = existing;
                                break;
                            }
                    }

                    if (match == null) {
                        match = (member == localMember) ? new LocalMemberAddress(member, entry.EndPoint) : new Candidate(member, entry.EndPoint);
                        added.Add(match);
                        changed = true;
                    }

                    kept.Add(match);
                }
            }

            var removed = new List<Candidate>();
            if (member.Candidates != null) {
                foreach (Candidate existing in member.Candidates) {
                    if (kept.Contains(existing))
                        continue;

                    if (!replace)
                        kept.Add(existing);
                    else {
                        removed.Add(existing);
                        changed = true;
                        if (existing == member.ActiveCandidate) {
                            member.ActiveCandidate = null;
                            activeRemoved = true;
                        }
                    }
                }
            }

            if (!changed && !replace)
                return;

            foreach (Candidate candidate in removed)
                DetachCandidate(candidate);

            if (kept.Count > 0) {
                member.Candidates = kept.ToArray();
                foreach (Candidate candidate in added)
                    AttachCandidate(candidate);
            }
            else
                member.Candidates = null;

            if (changed && member != localMember) {
                // If the active address was removed, trigger formation.
                if (activeRemoved && currentLeader != null) {
                    Trace.Assert(replace);
                    StartFormationCycle();
                    ScheduleFormation(0);
                }

                MarkStateChanged();
            }
        }

        private void ReconcileKeys(Member member, byte[][] keys, bool replace)
        {
            bool changed = false;
            List<byte[]> merged;
            if (member.Keys == null || replace)
                merged = new List<byte[]>();
            else
                merged = new List<byte[]>(member.Keys);

            if (keys != null) {
                foreach (byte[] key in keys) {
                    bool known = false;
                    foreach (byte[] existing in merged)
                        if (ByteComparer.Equals(existing, key)) {
                            known = true;
                            break;
                        }

                    if (!known) {
                        merged.Add(key);
                        changed = true;
                    }
                }
            }

            if (changed) {
                Trace.Assert((merged.Count > 0));
                UpdateKeys(member, merged.ToArray(), false);
            }
        }

        private NatRoute GetOrCreatePeer(IPEndPoint endPoint)
        {
            if (!peersByEndpoint.TryGetValue(endPoint, out NatRoute route)) {
                route = new NatRoute(endPoint);
                peersByEndpoint.Add(route.EndPoint, route);

                // Probe new NAT address if needed.
                route.Update(bindings);
                ScheduleFormation(0);
            }

            return route;
        }

        private void RemovePeer(NatRoute route)
        {
            peersByEndpoint.Remove(route.EndPoint);
            route.Close();
        }

        private void ReconcileAddresses(Member member, IEnumerable<IPEndPoint> endPoints, bool replace)
        {
            var kept = new List<NatRoute>();
            var dropped = new List<NatRoute>();

            if (member.NatRoutes != null) {
                foreach (NatRoute route in member.NatRoutes) {
                    // Keep routes that lead to this member over a connected link.
                    bool keep = !replace;
                    if (!keep && route.Links != null) {
                        foreach (Link link in route.Links) {
                            if (!link.IsConnected() || !(link.Target is Candidate))
                                continue;
                            Candidate candidate = (Candidate) link.Target;
                            if (candidate.Owner == member)
                                keep = true;
                            break;
                        }
                    }

                    if (keep)
                        kept.Add(route);
                    else
                        dropped.Add(route);
                }
            }

            if (endPoints != null) {
                foreach (IPEndPoint endPoint in endPoints) {
                    NatRoute route = GetOrCreatePeer(endPoint);

                    bool isNew = false;
                    if (!route.Candidates.Contains(member)) {
                        isNew = true;
                        route.Candidates.Add(member);
                    }

                    if (!kept.Contains(route)) {
                        kept.Add(route);
                        member.NatRoutesChanged = true;
                    }

                    if (dropped.Contains(route))
                        dropped.Remove(route);

                    // Refresh all paths that are still active.
                    if (route.Links != null) {
                        foreach (Link link in route.Links) {
                            if (!link.IsResponsive())
                                continue;
                            link.Touch();
                            if (isNew && link.FailureCount > 0) {
                                link.ResetFailure();
                                ScheduleFormation(0);
                            }
                        }
                    }
                }
            }

            member.NatRoutes = kept.ToArray();

            foreach (NatRoute route in dropped) {
                route.Candidates.Remove(member);
                if (route.Candidates.Count == 0)
                    RemovePeer(route);
            }
        }

        private void SendIntroductions(MembershipPacket packet, Member recipient, bool onlyRecipient, bool includeUnknown = false)
        {
            foreach (AddressCandidate record in packet.Records) {
                if (record.Label == GetLocalName()) {
                    if (!recipient.MatchesAddresses(record.Members) || !Member.MatchesEndPoints(recipient.NatRoutes, record.NatAddresses))
                        MarkEntryDirty(recipient);
                    continue;
                }

                if (onlyRecipient && recipient.Name != record.Label)
                    continue;

                if (!includeUnknown && !membersByName.TryGetValue(record.Label, out Member _))
                    continue;

                ProcessIntroduction(record, recipient);
            }
        }

        private void SendReferral(Member recipient, Member subject)
        {
            Trace.Assert(recipient != localMember);
            var referral = new DxComMessage(DxComMessageType.Status);
            referral.Action = "refer";
            var record = new AddressCandidate(subject, null);

            referral.Params.Add(record.ToFormattedString(3));
            BroadcastMessage(recipient, referral, null);
        }

        private void HandleReferral(DxComMessage message, Link link)
        {
            var record = new AddressCandidate(message.Params[0], 3);
            if (link.Target is Candidate source)
                ProcessIntroduction(record, source.Owner);
        }

        private void ProcessIntroduction(AddressCandidate record, Member source)
        {
            if (record.Label == GetLocalName()) {
                // Ignore indirect reference to self.
                LogWarning(6207, "Received introduction from {0} for self", new object[] {source.Name});
                return;
            }

            if (!membersByName.TryGetValue(record.Label, out Member member)) {
                LogInfo("Considering member {0} mentioned by {1}", new object[] {record.ToString(), source.Name});
                member = new Member(record.Label, this);

                if (record.PublicKeys != null && record.PublicKeys.Length != 0)
                    member.SecurityLevel = 3;

                AddMember(member);
            }

            // If this introduction comes from the member it describes, its address
            // list is taken as the complete list.
            bool fromSubject = (source.Name == record.Label);
            ReconcileAddresses(member, record.NatAddresses, false);
            ReconcileAddresses(member, record.Members, fromSubject);
            ReconcileKeys(member, record.PublicKeys, fromSubject);

            ReportLostContacts(member);
        }

        private void HandleReformRequest(DxComMessage message, Link link)
        {
            if (link.Target == null || !(link.Target is Candidate))
                return;
            Candidate source = (Candidate) link.Target;

            if (groupState == ClientState.Active) {
                if (!source.Owner.InGroup) {
                    LogInfo("Ignoring reform request from member not currently in group", Array.Empty<object>());
                    return;
                }
            }

            StartFormationCycle();
            RequestReevaluation();
        }

        #endregion

        #region Public: Reform API

        public void TriggerReform()
        {
            lock (stateLock) {
                if (isDisposed || isPaused)
                    return;

                Member leader;
                if (currentLeader != null)
                    leader = currentLeader;
                else
                    leader = FindConnectedMember();

                // If we are the form leader, trigger an immediate reform.
                if (leader == localMember) {
                    StartFormationCycle();
                    RequestReevaluation();
                    return;
                }

                Link route = null;

                // Use the link already in use for the group, if any.
                if (leader.ActiveCandidate != null)
                    route = leader.ActiveCandidate.PrimaryLink;

                // Otherwise, pick a connected link of the leader's preferred address.
                if (route == null) {
                    Candidate address = leader.GetPreferredAddress();

                    if (address.IsConnected()) {
                        foreach (Link link in address.Links)
                            if (link.IsConnected()) {
                                route = link;
                                break;
                            }
                    }
                }

                // Send the reform request.
                if (route != null) {
                    var reform = new DxComMessage(DxComMessageType.Status);
                    reform.Action = "reform";
                    SendToChannel(leader, reform, route, false);
                }
            }
        }
        #endregion

        #region Private: Group state

        private void MarkStateChanged()
        {
            if (groupState == ClientState.Active)
                ScheduleEvaluation();
            isSearching = true;
        }

        private void RequestReevaluation()
        {
            ScheduleEvaluation();
            isReady = true;
        }

        private void ScheduleEvaluation()
        {
            // Start the evaluation timer, if there isn't one already.
            if (!evaluationScheduled && scheduler.IsRunning) {
                evaluationScheduled = true;
                scheduler.AddTimer(evaluationTask, 0);
            }
        }

        private void OnEvaluationTimer(DxComEventHandler source, DxComEventHandler.TimerEntry task)
        {
            lock (stateLock)
            {
                evaluationScheduled = false;
                if (!isDisposed && !isPaused)
                    EvaluateState();
            }
        }

        private void EvaluateState()
        {
            // Reevaluate group state based on what we know about the group.

            bool evaluate = isReady;
            bool probing = false;
            bool hasFailures = false;
            bool hasUnconnected = false;
            int unaddressed = 0;
            MembershipPacket transferPacket = null;
            bool needsReferrals = false;
            int[] sessionStates = null;
            var pending = new List<string>();
            foreach (Member member in membersByName.Values)
            {
                if (member == localMember)
                {
                    continue;
                }

                if (member.Candidates == null || member.Candidates.Length == 0) {
                    unaddressed++;
                    continue;
                }

                if (bindings != null)
                    sessionStates = new int[bindings.Length];

                needsReferrals |= member.NeedsReferral;

                foreach (Candidate address in member.Candidates)
                {
                    if (!address.HasLinks()) {
                        continue;
                    }

                    foreach (Link link in address.Links)
                    {
                        // Ignore paths bound to another target.
                        if (link.Target != null && link.Target != address) {
                            continue;
                        }

                        if (link.NeedsProbe)
                            evaluate |= TryHandleLink(link);

                        int index = link.Session.Index;
                        if (link.IsConnected())
                            // If one of the addresses for this member connects, they connect.
                            sessionStates[index] = 2;

                        // This member is not connected on this path.
                        else if (!link.IsResponsive())
                        {
                            hasUnconnected = true;

                            if (!link.HasFailed() && !link.IsExpired())
                            {
                                if (sessionStates[index] == 0)
                                {
                                    sessionStates[index] = 1;
                                    probing = true;
                                    pending.Add($"Direct/{member.Name}/{address.EndPoint}(via {link.Session.LocalEndPoint},{link.FailureCount})");
                                }
                                hasFailures = true;
                            }
                        }
                    }
                }

                if (!pruneStale && member.NatRoutes != null) {
                    foreach (NatRoute route in member.NatRoutes) {
                        if (!route.HasLinks()) {
                            continue;
                        }

                        foreach (Link link in route.Links) {
                            if (link.Target != null && link.Target != route) {
                                continue;
                            }

                            if (!link.IsResponsive() && !link.HasFailed() && !link.IsExpired()) {
                                int index = link.Session.Index;
                                if (sessionStates[index] == 0) {
                                    sessionStates[index] = 1;
                                    probing = true;
                                }
                                hasFailures = true;
                                pending.Add($"Nat/{member.Name}/{route.EndPoint}(via {link.Session.LocalEndPoint},{link.FailureCount})");
                            }
                        }
                    }
                }
            }

            // Check NAT agents.
            if (natAgents != null)
                foreach (NatAgent agent in natAgents) {
                    bool seen = false;
                    if (agent.Links != null) {
                        foreach (Link link in agent.Links) {
                            if (link.Target != null && link.Target != agent)
                                continue;

                            if (link.IsConnected())
                                seen = true;

                            // If this path is not connected at all.
                            else if (!link.IsResponsive()) {
                                hasUnconnected = true;

                                if (!link.HasFailed()) {
                                    if (!seen) {
                                        seen = true;
                                        probing = true;
                                    }
                                    hasFailures = true;
                                    pending.Add($"NatAgent/{agent.EndPoint}(via {link.Session.LocalEndPoint})");
                                }
                            }
                        }
                    }
                }

            // A full evaluation is done only when probing turned up no issues and
            // no other activities are pending.
            if (evaluate && !probing && (!hasActiveChannels || unaddressed <= 0 || formationEpoch > ProbeTimeout) && excludedNames.Count == 0)
            {
                isReady = false;

                Member leader = null;
                MembershipPacket packet = null;

                if (pendingForm != null)
                {
                    // A new form1 packet has arrived since the last one handled; keep
                    // the current one unless the new one outranks it.
                    //
                    if (currentLeader != null && (currentLeader.IsReachable() || currentLeader == localMember) && currentLeader.GetPreferredAddress() != null && CompareForms(currentLeader, currentForm, pendingForm, pendingFormPacket) <= 0) {
                        LogInfo("New form1 packet does not outrank existing form1 packet", Array.Empty<object>());

                        pendingForm.NeedsReferral = true;
                        needsReferrals = true;
                    }
                    else
                    {
                        leader = pendingForm;
                        packet = pendingFormPacket;
                    }

                    pendingForm = null;
                    pendingFormPacket = null;
                }

                // Form ourselves if our local membership list outranks the others.
                MembershipPacket localPacket = BuildLocalForm();
                if (CompareForms(currentLeader, currentForm, localMember, localPacket) > 0 && CompareForms(leader, packet, localMember, localPacket) > 0) {
                    bool differs = true;
                    if (currentLeader == localMember) {
                        differs = (currentForm.Records.Count != localPacket.Records.Count);
                        if (!differs) {
                            for (int i = 0; i < currentForm.Records.Count; i++) {
                                if (currentForm.Records[i].Label != localPacket.Records[i].Label || currentForm.Records[i].Members.Length != localPacket.Records[i].Members.Length ||
                                    (currentForm.Records[i].NatAddresses == null ? 0 : currentForm.Records[i].NatAddresses.Length) < (localPacket.Records[i].NatAddresses == null ? 0 : localPacket.Records[i].NatAddresses.Length)) {
                                    differs = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (differs) {
                        if (leader != null) {
                            LogInfo("New form1 packet outranked by locally available form1",
                                Array.Empty<object>());
                            leader.NeedsReferral = true;
                            needsReferrals = true;
                        }
                        leader = localMember;
                        packet = localPacket;
                    }
                }

                if (leader != null) {
                    // Check the membership list for reachable members that are missing.
                    Dictionary<string, AddressCandidate> listed = new Dictionary<string, AddressCandidate>();
                    foreach (AddressCandidate record in packet.Records)
                        listed.Add(record.Label, record);

                    if (leader != localMember) {
                        var referralsSent = false;
                        foreach (Member member in membersByName.Values)
                            if (member.IsReachable() && !listed.ContainsKey(member.Name)) {
                                LogInfo("Member {0} is missing from membership list received from {1}",
                                    new object[] {member.Name, leader.Name});

                                member.NeedsReferral = true;
                                needsReferrals = true;

                                if (!localNames.Contains(member.Name)) {
                                    localNames.Add(member.Name);
                                    referralsSent = true;
                                }
                            }

                        // Hold this form until the referrals have been sent.
                        if (referralsSent) {
                            LogInfo("Delaying form acceptance pending referrals",
                                Array.Empty<object>());
                            leader = null;
                        }
                    }

                    if (leader != null) {
                        if (groupState == ClientState.Active) {
                            LogInfo("Dropping to Form state due to new membership: {0}",
                                new object[] {packet});

                            StartFormationCycle();
                        }

                        localNames.Clear();
                        currentLeader = leader;
                        currentForm = packet;
                        scheduler.AddTimer(expiryTimer, FormTimeout);

                        ClearRoutes();
                        ClearActiveFlags();
                        if (!ApplyMembership(currentLeader, packet.Records))
                        {
                            currentLeader = null;
                            currentForm = null;
                            return;
                        }

                        OnStateChanged();
                        if (leader == localMember) {
                            LogInfo("Attempting to become form leader, seq {0}", new object[] {packet.Generation});
                            IncrementSequence();
                            ClearProbeFlags();
                            if (packet.Records.Count > 1) {
                                SendForm1Packets();
                            }
                        }
                        else {
                            LogInfo("Accepting form1 membership from {0}, seq {1}", new object[] {leader.Name, packet.Generation});

                            scheduler.RemoveTimer(dataHandler);

                            MembershipPacket reply = CreateMembershipPacket("form2", currentForm.Generation);
                            SendPresence(reply, currentLeader);
                        }
                    }
                }

                // Once the group is active, led by us and no member is pending,
                // select a coordinator.
                //
                if (groupState == ClientState.Active && currentLeader == localMember && CountPendingMembers() == 0) {
                    var needsUpgrade = false;
                    List<Member> members = GetMembers();
                    var lossPairs = new HashSet<Tuple<string, string>>();
                    foreach (Member member in members) {
                        if (member.SecurityLevel < 2)
                            needsUpgrade = true;

                        if (member == localMember)
                            member.Seniority = ComputeSeniority();
                        else if (member.Referrals != null) {
                            foreach (Referral lost in member.Referrals) {
                                Member other;
                                if (!membersByName.TryGetValue(lost.MemberName, out other) || !other.InGroup || other == localMember)
                                    continue;

                                Trace.Assert(other.ActiveCandidate != null);
                                if (other.ActiveCandidate.EndPoint.Equals(lost.EndPoint))
                                    lossPairs.Add(new Tuple<string, string>(member.Name, other.Name));
                            }
                        }
                    }

                    // Members on either end of a reported connectivity loss are not eligible.
                    //
                    var ineligible = new HashSet<string>();
                    while (lossPairs.Count > 0) {
                        var pair = lossPairs.First();
                        lossPairs.Remove(pair);

                        var reverse = new Tuple<string, string>(pair.Item2, pair.Item1);
                        if (!lossPairs.Remove(reverse))
                            LogInfo("Member {0} reports connectivity loss to {1}, but {1} does not report connectivity loss to {0}", new object[] {pair.Item1, pair.Item2});

                        if (ineligible.Add(pair.Item1))
                            LogInfo("Member {0} is ineligible to be coordinator due to incomplete connectivity", new object[] {pair.Item1});
                        if (ineligible.Add(pair.Item2))
                            LogInfo("Member {0} is ineligible to be coordinator due to incomplete connectivity", new object[] {pair.Item2});
                    }

                    // Select the seniormost eligible member.
                    Member coordinator = null;
                    foreach (Member member in members) {
                        if (ineligible.Contains(member.Name) && member != localMember)
                            continue;

                        if (coordinator == null || member.Seniority > coordinator.Seniority)
                            coordinator = member;
                    }

                    foreach (Member member in members)
                        member.IsCoordinator = member.HoldsLead = false;
                    coordinator.IsCoordinator = true;

                    if (needsUpgrade)
                        localMember.HoldsLead = true;
                    else
                        coordinator.HoldsLead = true;
                    PublishCoordinator();
                    if (isDisposed || isPaused)
                        return;
                }

                OnStateChanged();
            }
            else if (isReady)
            {
                LogInfo("State re-evaluation skipped, some members are still being probed: {0}", new object[] {string.Join(", ", pending)});
            }

            // Fire off membership update notification if set.
            if (isSearching && groupState == ClientState.Active && PeerChangedEvent != null)
            {
                isSearching = false;
                PeerChangedEvent(BuildPeerSnapshot());
            }

            // Send referrals to members that need them.
            if (needsReferrals)
            {
                var referToLeader = false;
                foreach (Member member in membersByName.Values)
                    if (member != localMember && member.Candidates != null)
                        if (member.IsReachable() && member.NeedsReferral) {
                            if (currentLeader != null && currentLeader != localMember && currentLeader != member) {
                                if (transferPacket == null)
                                    transferPacket = CreateMembershipPacket("xfer", 0);
                                if (member.SecurityLevel < 2)
                                    SendReferral(member, currentLeader);
                                else
                                    SendPresence(transferPacket, member);

                                if (currentLeader.SecurityLevel < 2)
                                    SendReferral(currentLeader, member);
                                else
                                    referToLeader = true;
                            }

                            member.NeedsReferral = false;
                        }

                if (referToLeader)
                    SendPresence(transferPacket, currentLeader);
            }

            // Speed up detection of unreachable addresses if possible.
            if (hasFailures || ((hasActiveChannels && unaddressed > 0 && groupState == ClientState.Active) || hasUnconnected && groupState == ClientState.Inactive))
                ScheduleFormation(MinProbeInterval);
        }

        private void IncrementSequence()
        {
            if (retryAttempts <= 0)
                retryAttempts = random.Next();
            else
                retryAttempts++;
        }
        #endregion

        #region Private: Formation

        private void OnFormTimer(DxComEventHandler source, DxComEventHandler.TimerEntry task)
        {
            lock (stateLock)
            {
                if (!isDisposed && !isPaused)
                    SendForm1Packets();
            }
        }

        private void SendForm1Packets()
        {
            Trace.Assert(groupState == ClientState.Inactive);
            if (currentLeader != localMember)
                return;

            var recipients = new List<Member>();
            foreach (AddressCandidate record in currentForm.Records) {
                Member member;
                if (!membersByName.TryGetValue(record.Label, out member))
                    continue;

                if (member.InGroup && !member.Acknowledged)
                    recipients.Add(member);
            }

            if (recipients.Count > 0) {
                LogInfo("Sending form1 to group: {0} (seq {1})", new object[] {string.Join<Member>(",", recipients), currentForm.Generation});

                foreach (Member recipient in recipients)
                    SendPresence(currentForm, recipient);

                scheduler.AddTimer(dataHandler, FormDelay);
            }
        }

        private void SelectLeaderRing(out List<Member> ring, out ChannelSession selected)
        {
            var counts = new Dictionary<ChannelSession, int>();

            // Count connected links per session.
            foreach (Member member in membersByName.Values) {
                var seen = new HashSet<ChannelSession>();

                if (member != localMember && member.Candidates != null)
                    foreach (Candidate address in member.Candidates) {
                        if (!address.HasLinks()) {
                            continue;
                        }

                        foreach (Link link in address.Links) {
                            if (!link.IsConnected())
                                continue;

                            ChannelSession session = link.Session;
                            if (session.Parent != null)
                                session = session.Parent;

                            if (!seen.Contains(session))
                                seen.Add(session);

                            if (!counts.ContainsKey(session))
                                counts.Add(session, 1);
                            else
                                counts[session] += 1;
                        }
                    }
            }

            // Pick an unused session when nothing is connected, else the most used one.
            ChannelSession best = null;
            if (bindings != null)
                foreach (ChannelSession session in bindings) {
                    if (session.Disabled || session.Parent != null)
                        continue;

                    if (!counts.ContainsKey(session)) {
                        if (counts.Count == 0) {
                            best = session;
                            break;
                        }
                    }
                    else {
                        if (best == null || counts[session] > counts[best])
                            best = session;
                    }
                }

            if (best == null) {
                ring = null;
                selected = null;
                return;
            }

            // Build a list of members reachable through the chosen session.
            var members = new List<Member>();
            foreach (IEnumerable<Member> group in membersByAddress.Values)
                foreach (Member member in group) {
                    if (member.Candidates == null || members.Contains(member))
                        continue;

                    bool reachable = false;
                    foreach (Candidate address in member.Candidates) {
                        if (address.Links == null)
                            continue;

                        foreach (Link link in address.Links)
                            if (link.IsConnected() && link.Target == address && (link.Session == best || link.Session.Parent == best)) {
                                reachable = true;
                                break;
                            }

                        if (reachable)
                            break;
                    }

                    if (reachable)
                        members.Add(member);
                }

            if (members.Count == 0) {
                ring = null;
                selected = null;
                return;
            }

            ring = members;
            selected = best;
        }
        #endregion
    }
}
