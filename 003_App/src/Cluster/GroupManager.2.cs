using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using DtlsTransport;

namespace Cluster
{
    public sealed partial class GroupManager : IDisposable
    {
        private PooledResource CreateConnection( DtlsServer server, IPEndPoint endPoint, int kind )
        {
            switch (kind) {
            case 0:
                return new DtlsPeer(server, endPoint, kind, this);

            case 1:
                LinkPair pair = this.discovery;
                if (pair == null || !this.hasNat) {
                    pair = this.heartbeat;
                    if (pair == null) return null;
                }
                return new UnicastPeer(server, endPoint, kind, pair);

            case 2:
                if (!this.all) return null;
                return new PendingAssociation(this, server, endPoint, kind);

            default:
                return null;
            }
        }

        private bool AttachDtlsPeer( DtlsPeer peer )
        {
            Trace.Assert( peer.anx == null );
            ChannelSession session;
            if (!this.channelByTransport.TryGetValue((Channel)((PooledResource)peer).a(), out session)) {
                this.LogDebug(1001, "Received event for DTLS association {0} on unknown endpoint {1}", new object[]{
                    peer.B(), ((PooledResource)peer).a()
                });
                peer.f();
                return false;
            } else if (peer.d()) return false;
            else {
                peer.anx = session;
                Link link;
                if (session.amz.TryGetValue(peer.B(), out link)) link.A(peer);
                return true;
            }
        }

        private void SetSubnet( DtlsPeer peer, KeyRecord record )
        {
            Trace.Assert(record == null || !record.A());
            if (peer.any == record && record != null) return;
            if (peer.any != null) peer.any.apk.Remove(peer);
            peer.any = record;
            if (record != null) record.apk.Add(peer);
            if (peer.anz != null) {
                if (record == null || !record.apj.Contains(peer.anz)) {
                    if ((object)peer.anz.aop == peer) {
                        peer.anz.aop = null;
                        this.clusterContext.B(peer.anz);
                    }
                    peer.anz = null;
                }
            }
        }

        private void DropPeer( DtlsPeer peer )
        {
            lock (this.stateLock) {
                if (peer.anx != null) {
                    if (peer.btc) {
                        this.LogWarning(6243, "Pubkey rejected by peer {0}", new object[]{peer});
                        if (peer.aoa != null) peer.aoa.E();
                    }
                    this.SetSubnet(peer, null);
                    peer.anx = null;
                    if (peer.aoa != null) {
                        peer.aoa.ani = null;
                        peer.aoa = null;
                    }
                }
            }
        }

        private void OnDtlsCompleted( DtlsPeer peer, bool force )
        {
            lock (this.stateLock) {
                if (peer.anx == null && !this.AttachDtlsPeer(peer)) return;
                if (!peer.D()) {
                    peer.aoe = 0;
                    if (peer.btc) peer.f();
                    return;
                }
                this.LogInfo("DTLS completed with peer {0}, {1}", new object[]{peer.B().ToString(), peer.b()});
                peer.aoc = false;
                if (peer.anz == null && peer.C() == 0) {
                    if (peer.aoa != null) {
                        peer.aoa.anq = true;
                        if (this.TryHandleLink(peer.aoa)) this.MarkStateChanged();
                    } else this.SendProbe(peer);
                } else if (force) this.SendProbe(peer);
            }
        }

        private void SchedulePoll()
        {
            lock (this.stateLock) {
                if (!this.isDisposed && !this.pollScheduled && this.scheduler.A()) {
                    this.pollScheduled = true;
                    this.scheduler.A(this.addressHandler, GroupManager.PollInterval / 2);
                }
            }
        }

        private void CancelPoll()
        {
            this.pollScheduled = false;
            this.scheduler.A(this.addressHandler);
        }

        private void OnPollExpired( Scheduler sender, Scheduler.ScheduledTask task )
        {
            lock (this.stateLock) {
                if (!this.pollScheduled) return;
                this.pollScheduled = false;
                bool pending = false;
                if (this.discovery != null && this.discovery.a()) pending = true;
                if (this.heartbeat != null && this.heartbeat.a()) pending = true;
                if (pending) this.SchedulePoll();
            }
        }

        private void ProcessInbound( DxComMessage message, Channel channel, IPEndPoint source )
        {
            if (!message.IsStatus() || message.Action() != "group") return;
            if (message.Parameters()[0] != "ping" && message.Parameters()[0] != "beacon") this.LogInfo("Received {0} packet from {1}", new object[]{message.Parameters()[0], source.ToString()});
            lock (this.stateLock) {
                ChannelSession session;
                if (this.isDisposed || this.isPaused || !this.channelByTransport.TryGetValue(channel, out session)) return;
                bool foreignGroup;
                if (this.allowsForeignGroups && !message.MessageGuid().Equals(this.clientId)) foreignGroup = !message.MessageGuid().Equals(Guid.Empty);
                else foreignGroup = false;
                if (foreignGroup)
                    if (message.Parameters()[0] != "probe" && message.Parameters()[0] != "refer") return;
                try {
                    if (message.Parameters()[0] == "beacon") {
                        this.HandleBeacon(message, NormalizeEndPoint(source), session);
                        return;
                    }
                    if (this.allReady) return;
                    if (!(channel.i() == message.WasEncrypted())) {
                        this.LogInfo("Received unencrypted {0} packet from {1}", new object[]{message.Parameters()[0], source.ToString()});
                        return;
                    }
                    Link link = null;
                    source = NormalizeEndPoint(source);
                    if (!session.amz.TryGetValue(source, out link)) {
                        if (!session.A(source.Address)) {
                            this.LogInfo("Received {0} from address {1} on incorrect local address {2}", new object[]{message.Parameters()[0], source.ToString(), session.amq.ToString()});
                            return;
                        }
                        if (message.Parameters().Count < 1 || message.Parameters()[0] != "probe") return;
                    }
                    Member sender;
                    message = this.BuildReply(message, source, link, out sender);
                    if (!(sender != null && sender != this.localMember) || sender.aow > 2) return;
                    if (message.Action() != "probe") {
                        if (!(link != null && link.anj != null) || !this.IsAssociatedWith(link.anj, sender)) return;
                    }
                    switch (message.Action()) {
                    case "probe":
                        this.HandleProbe(message, link, source, session, sender);
                        break;

                    case "refer":
                        this.HandleReferral(message, link);
                        break;

                    case "reform":
                        this.HandleReformRequest(message, link);
                        break;

                    case "form1":
                        this.D(message, link);
                        break;

                    case "form2":
                        this.E(message, link);
                        break;

                    case "form3":
                        this.amo(message, link);
                        break;

                    case "xfer":
                        this.d(message, link);
                        break;

                    case "ping":
                        this.F(message, link);
                        break;

                    case "leave":
                        this.f(message, link);
                        break;
                    }
                    if (!this.isDisposed && !this.isPaused) this.OnStateChanged();
                } catch (Exception ex) {
                    this.LogException(ex);
                }
            }
        }

        private DxComMessage BuildOutgoingPacket( DxComMessage message, Member target, int version )
        {
            if (this.allReady) return null;
            DxComMessage packet = new DxComMessage(MessageFactory.B);
            packet.A("group");
            packet.A(this.clientId);
            packet.Parameters().Add(message.Action());
            if (version == 1) {
                int index;
                SortedList<IPEndPoint, AddressCandidate> byEndPoint;
                switch (message.Action()) {
                case "form1":
                case "form2":
                case "form3":
                case "xfer":
                    packet.Parameters().Add(message.Parameters()[0]);
                    packet.Parameters().Add(message.Parameters()[1]);
                    byEndPoint = new SortedList<IPEndPoint, AddressCandidate>((IComparer<IPEndPoint>)EndPointComparer.bqw);
                    index = GroupManager.defaultStartIndex;
                    while (index < message.Parameters().Count) {
                        AddressCandidate candidate = new AddressCandidate(message.Parameters()[index], 3);
                        AddressCandidate existing;
                        if (byEndPoint.TryGetValue(candidate.PrimaryMember.EndPoint, out existing)) {
                            if (candidate.PrimaryMember.IsStrong() && !existing.PrimaryMember.IsStrong()) {
                                if (target != null && target.cog == candidate.Label) return null;
                                index++;
                                continue;
                            } else byEndPoint.Remove(candidate.PrimaryMember.EndPoint);
                        }
                        byEndPoint.Add(candidate.PrimaryMember.EndPoint, candidate);
                        index++;
                    }
                    foreach (KeyValuePair<IPEndPoint, AddressCandidate> entry in byEndPoint) packet.Parameters().Add(entry.Value.ToFormattedString(1));
                    break;

                case "probe":
                    Trace.Assert(false);
                    return null;

                case "ping":
                    packet.Parameters().Add(this.localMember.cog);
                    packet.Parameters().AddRange(message.Parameters());
                    break;

                case "refer":
                    packet.Parameters().Add(this.localMember.cog);
                    packet.Parameters().Add(target.cog);
                    packet.Parameters().AddRange(message.Parameters());
                    break;

                default:
                    return null;
                }
            } else if (version == 2) {
                int index;
                switch (message.Action()) {
                case "form1":
                case "form2":
                case "form3":
                case "xfer":
                    packet.Parameters().Add(message.Parameters()[0]);
                    packet.Parameters().Add(message.Parameters()[1]);
                    index = 2;
                    while (index < message.Parameters().Count) {
                        AddressCandidate candidate = new AddressCandidate(message.Parameters()[index], 3);
                        packet.Parameters().Add(candidate.ToFormattedString(2));
                        index++;
                    }
                    break;

                case "probe":
                    Trace.Assert(false);
                    return null;

                case "ping":
                case "reform":
                case "leave":
                    packet.Parameters().Add(this.localMember.cog);
                    packet.Parameters().AddRange(message.Parameters());
                    break;

                case "refer":
                    packet.Parameters().Add(this.localMember.cog);
                    packet.Parameters().Add(target.cog);
                    packet.Parameters().AddRange(message.Parameters());
                    break;

                default:
                    return null;
                }
            }
            return packet;
        }

        private Member FindMemberBySource( DxComMessage message, IPEndPoint source )
        {
            string name = message.Parameters()[1];
            Member member;
            if (!this.membersByName.TryGetValue(name, out member)) {
                this.LogInfo("Ignoring {0} from unknown member", new object[]{message.Parameters()[0]});
                return null;
            } else if (member.aow > 2) {
                this.LogInfo("Received legacy {0} packet from {1}/{2} when expecting DTLS", new object[]{
                    message.Parameters()[0], member.cog, source.ToString()
                });
                return null;
            } else return member;
        }

        private Member FindMemberByLink( DxComMessage message, Link link )
        {
            if (!(link != null && link.anj != null) || !(link.anj is Candidate)) return null;
            else {
                Member member = ((Candidate)link.anj).aog;
                if (member.aow > 2) {
                    this.LogInfo("Received legacy {0} packet from {1}/{2} when expecting DTLS", new object[]{message.Parameters()[0], member.cog, link.anh});
                    return null;
                } else return member;
            }
        }

        private DxComMessage BuildReply( DxComMessage message, IPEndPoint source, Link link, out Member sender )
        {
            DxComMessage reply = new DxComMessage(MessageFactory.B);
            reply.A(message.Parameters()[0]);
            switch (reply.Action()) {
            case "probe":
                reply.A(message.MessageGuid());
                sender = this.FindMemberBySource(message, source);
                reply.Parameters().Add(message.Parameters()[1]);
                reply.Parameters().Add(message.Parameters()[2]);
                if (!message.MessageGuid().Equals(Guid.Empty)) reply.Parameters().Add(message.Parameters()[3]);
                else if (!(message.Parameters()[3] == "1")) reply.Parameters().Add("0");
                else reply.Parameters().Add("2");
                if (message.Parameters().Count < 6) {
                    AddressCandidate candidate = new AddressCandidate();
                    AddressEntry entry = new AddressEntry();
                    entry.EndPoint = source;
                    entry.Rank = 2;
                    candidate.Members = new AddressEntry[]{entry};
                    reply.Parameters().Add("0");
                    reply.Parameters().Add("");
                    reply.Parameters().Add("");
                    reply.Parameters().Add(candidate.ToPayload(3));
                    reply.Parameters().Add("0");
                } else {
                    reply.Parameters().Add(message.Parameters()[5]);
                    reply.Parameters().Add("");
                    reply.Parameters().Add("");
                    reply.Parameters().Add(message.Parameters()[4]);
                    int index = 6;
                    while (index < message.Parameters().Count) {
                        reply.Parameters().Add(message.Parameters()[index]);
                        index++;
                    }
                }
                break;

            case "form1":
            case "form2":
            case "form3":
            case "xfer":
                sender = this.FindMemberByLink(message, link);
                reply.A(message.MessageGuid());
                reply.Parameters().Add(message.Parameters()[1]);
                reply.Parameters().Add(message.Parameters()[2]);
                if (message.MessageGuid().Equals(Guid.Empty)) {
                    for (int legacyIndex = 3; legacyIndex < message.Parameters().Count; legacyIndex++) {
                        AddressCandidate legacy = new AddressCandidate(message.Parameters()[legacyIndex], 1);
                        if (legacy.PrimaryMember == null) legacy.PrimaryMember = legacy.Members[0];
                        reply.Parameters().Add(legacy.ToFormattedString(3));
                    }
                } else {
                    for (int currentIndex = 3; currentIndex < message.Parameters().Count; currentIndex++) {
                        AddressCandidate current = new AddressCandidate(message.Parameters()[currentIndex], 2);
                        reply.Parameters().Add(current.ToFormattedString(3));
                    }
                }
                break;

            default:
                sender = this.FindMemberBySource(message, source);
                for (int otherIndex = 2; otherIndex < message.Parameters().Count; otherIndex++) reply.Parameters().Add(message.Parameters()[otherIndex]);
                break;
            }
            return reply;
        }

        private void HandleProbe( DxComMessage message, Link link, IPEndPoint source, ChannelSession session, Member sender )
        {
            if (sender == null || sender == this.localMember) return;
            AddressCandidate claimed = new AddressCandidate();
            claimed.Parse(message.Parameters()[6], 3);
            List<AddressEntry> addresses = new List<AddressEntry>(claimed.Members);
            int sourceIndex = -1;
            if (message.Parameters().Count > 7 && (!(int.TryParse(message.Parameters()[7], out sourceIndex) && sourceIndex >= 0) || !(sourceIndex < addresses.Count))) this.LogInfo("Member {0} reported invalid source address index {1}", new object[]{
                sender.cog, message.Parameters()[7]
            });
            else {
                bool mismatched;
                Candidate candidate;
                int round, restartFlag;
                bool addressedToUs;
                if (sourceIndex < 0) {
                    bool found = false;
                    foreach (AddressEntry entry in addresses) {
                        if (entry.EndPoint.Equals((object)source)) {
                            found = true;
                            break;
                        }
                    }
                    if (!found) {
                        this.LogWarning(6206, "Member {0} probed from address {1}, claims addresses {2}", new object[]{
                            sender.cog, source.ToString(), string.Join<AddressEntry>(",", addresses)
                        });
                        return;
                    }
                } else if (!addresses[sourceIndex].EndPoint.Equals((object)source)) {
                    this.LogInfo("Received probe from {0}/{1}, but reports to have sent from {2}", new object[]{
                        sender.cog, source.ToString(), addresses[sourceIndex].EndPoint.ToString()
                    });
                    return;
                }
                mismatched = false;
                if (message.MessageGuid().Equals(Guid.Empty)) {
                    sender.aow = 1;
                    mismatched = this.allowsForeignGroups;
                } else {
                    sender.aow = 2;
                    mismatched = !message.MessageGuid().Equals(this.clientId);
                }
                candidate = sender.A(source);
                if (link != null) {
                    if (link.anj != null && !this.IsAssociatedWith(link.anj, sender)) {
                        this.LogInfo("Member {0} probed from address {1}, but {2} is already active on that address", new object[]{
                            sender.cog, source.ToString(), link.anj
                        });
                        return;
                    }
                    if (candidate != null) {
                        if (link.ank != null && !link.ank.Contains((Attachable)candidate)) {
                            this.LogWarning(6204, "Member {0} probed from address {1} to local address {2}, which are not routable by configuration", new object[]{
                                sender.cog, candidate.anu.ToString(), session.amq.ToString()
                            });
                            return;
                        }
                    }
                    if (mismatched) {
                        if (!link.A()) {
                            this.LogWarning(6205, "Received {0} from {1} with mismatched cluster ID", new object[]{message.Action(), sender.cog});
                            link.E();
                        }
                        return;
                    }
                }
                if (mismatched) return;
                round = 0;
                if (!int.TryParse(message.Parameters()[2], out round)) return;
                restartFlag = 0;
                int.TryParse(message.Parameters()[3], out restartFlag);
                addressedToUs = message.Parameters()[1] == this.GetLocalName();
                if ((this.groupState == ClientState.Active && sender.aoz) & addressedToUs && link != null && link.B() && restartFlag == 0) {
                    this.BeginFormation();
                    if (!session.amz.TryGetValue(source, out link)) link = null;
                }
                if (!sender.A((IEnumerable<AddressEntry>)addresses)) {
                    bool hadRoute = sender.aoz && sender.aot != null;
                    this.ReconcileAddresses(sender, addresses, true);
                    if (hadRoute && sender.aot == null) this.StartFormationCycle();
                    Link current;
                    if (!session.amz.TryGetValue(source, out current) || link != null && link != current) {
                        Trace.Assert(false);
                        this.LogDebug(1001, "Legacy probe source route slipped through our fingers: {0} {1} {2}", new object[]{
                            sender.cog, source, message.Parameters()[6]
                        });
                        return;
                    }
                    link = current;
                }
                this.OnStateChanged();
                if (!addressedToUs) return;
                candidate = sender.A(source);
                this.UpdateLinkState(sender, candidate, link, round);
            }
        }

        private void SendProbe( Link link )
        {
            Trace.Assert(!this.allReady);
            Member target = null;
            DxComMessage probe;
            AddressCandidate self;
            int sourceIndex;
            foreach (Attachable attached in link.D()) if (attached is Candidate) {
                    target = ((Candidate)attached).aog; break;
                }
            if (target == null) return;
            probe = new DxComMessage(MessageFactory.B);
            probe.A("group");
            probe.A(this.clientId); probe.Parameters().Add("probe");
            probe.Parameters().Add(this.localMember.cog);
            probe.Parameters().Add(target.cog);
            if (target.aow < 2) {
                if (target.aoz) return;
                probe.Parameters().Add(link.ann > 1 ? "1" : "0");
            } else probe.Parameters().Add(link.ann.ToString());
            self = new AddressCandidate(this.localMember, null);
            probe.Parameters().Add(self.ToPayload(2));
            probe.Parameters().Add(target.aoz ? "1" : "0");
            sourceIndex = this.localMember.aoq != null && this.localMember.aoq.Length > 1 ? link.ang.amu : 0;
            probe.Parameters().Add(sourceIndex.ToString());
            try {
                ((Channel)link.ang.amt).a(probe, link.anh);
            } catch { }
        }

        private void OnEndpointClosed( Channel channel )
        {
            lock (this.stateLock) {
                ChannelSession session;
                if (this.channelByTransport.TryGetValue(channel, out session) && (object)session.amt == channel) {
                    this.LogDebug(6244, "UDP endpoint {0} unexpectedly closed", new object[]{session.amq.ToString()});
                    session.amt = null;
                    session.ane = null;
                    this.NotifyEndpointStatus();
                    bool detached = this.DetachAll();
                    if (this.localMember != null) {
                        this.ai();
                        if (detached) this.StartProbeTimer(0);
                        else this.RequestReevaluation();
                    }
                    this.OnStateChanged();
                }
            }
        }

        private Descriptor BuildEndpointInfo( ChannelSession session )
        {
            Trace.Assert(session.amt == null);
            Descriptor info = new Descriptor();
            info.A = session.amq;
            info.aoo = session.anf != null ? session.anf.Message : null;
            return info;
        }

        private void NotifyEndpointStatus()
        {
            BatchReadyHandler handler = this.GroupUpdatedEvent;
            if (handler != null) {
                bool allClosed = false;
                List<Descriptor> closed = new List<Descriptor>();
                if (this.bindings != null) {
                    allClosed = true;
                    foreach (ChannelSession session in this.bindings) {
                        if (session.amv || session.amy) {
                            continue;
                        }
                        if (session.amt == null) closed.Add(this.BuildEndpointInfo(session));
                        else allClosed = false;
                    }
                }
                handler(closed, allClosed);
            }
        }

        private void OnOutboundOverrun( DtlsServer server )
        {
            this.LogDebug(6245, "Outbound queue overrun on UDP endpoint {0}", new object[]{((Channel)server).K()});
        }

        private void ProcessPacket( DxComMessage message, DtlsPeer peer, bool isClient )
        {
            Trace.Assert(message.IsStatus());
            Trace.Assert(peer.C() == 0);
            lock (this.stateLock) {
                if (this.isDisposed || this.isPaused || peer.d() || peer.anx == null) return;
                if (message.Action() == "frag") {
                    if (peer.aob == null) peer.aob = new MessageSender();
                    message = peer.aob.A(message);
                    if (message == null) return;
                }
                if (peer.any != null && peer.any.apj.Count > 0 && this.DispatchDtlsPacket(message, peer, isClient)) return;
                if (peer.aoa != null && this.G(message, peer.aoa)) return;
            }
        }

        private bool DispatchDtlsPacket( DxComMessage message, DtlsPeer peer, bool isClient )
        {
            if (message.Action() != "ping") {
                this.LogInfo("Received {0} packet from {1} {2}", new object[]{
                    message.Action(), peer, isClient ? "cli->srv" : "srv->cli"
                });
            }
            if (peer.aoa == null) {
                if (message.Action() != "probe") return false;
            }
            switch (message.Action()) {
            case "probe":
                this.ProcessProbe(message, peer, isClient);
                break;

            case "refer":
                this.HandleReferral(message, peer.aoa);
                break;

            case "xfer":
                this.d(message, peer.aoa);
                break;

            case "reform":
                this.HandleReformRequest(message, peer.aoa);
                break;

            case "form1":
                this.D(message, peer.aoa);
                break;

            case "form2":
                this.E(message, peer.aoa);
                break;

            case "form3":
                this.amo(message, peer.aoa);
                break;

            case "ping":
                this.F(message, peer.aoa);
                break;

            case "leave":
                this.f(message, peer.aoa);
                break;

            default:
                return false;
            }
            if (!this.isDisposed && !this.isPaused) this.OnStateChanged();
            return true;
        }

        private void FinalizeMember( Member member )
        {
            this.ReconcileAddresses(member, member.aor, true);
            this.G(member);
            if (member.aot != null && (member.aoq == null || !member.aoq.Contains(member.aot))) member.aot = null;
        }

        private void RemoveStaleMembers()
        {
            foreach (Member member in this.membersByName.Values) if (member.aoy && member != this.localMember) {
                    this.FinalizeMember(member);
                    this.DetachEntry(member);
                    this.UpdateKeys(member, member.aov, false);
                }
            this.UpdateReadiness();
        }

        private void DropUnreachableMembers( bool keepActive = false )
        {
            List<Member> unreachable = new List<Member>();
            foreach (Member member in this.membersByName.Values) {
                if (!member.aoy && (!keepActive || !member.aoz)) {
                    Trace.Assert(member != this.localMember);
                    unreachable.Add(member);
                }
            }
            foreach (Member member in unreachable) this.RemoveMember(member);
        }

        private void ResetMemberCounters()
        {
            foreach (Member member in this.membersByName.Values) {
                if (member == this.localMember) continue;
                if (member.aoq != null) {
                    foreach (Candidate candidate in member.aoq) if (candidate.anw != null) {
                            foreach (Link link in candidate.anw) {
                                link.ann = 0;
                                if (link.ani != null) link.ani.btb = 0;
                            }
                        }
                }
                if (member.aos != null) {
                    foreach (NatRoute route in member.aos) if (route.anw != null) {
                            foreach (Link link in route.anw) if (link.A()) link.d();
                        }
                }
                member.apc = false;
            }
        }

        private void ClearActiveFlags()
        {
            foreach (Member member in this.membersByName.Values) if (member != this.localMember) {
                    member.aoz = false;
                    member.B = false;
                }
        }

        private void ClearProbeFlags()
        {
            foreach (Member member in this.membersByName.Values) if (member != this.localMember) member.apc = false;
        }

        private void ClearRelayFlags()
        {
            foreach (Member member in this.membersByName.Values) if (member != this.localMember) member.apa = false;
        }

        private void ClearStateFlags()
        {
            foreach (Member member in this.membersByName.Values) {
                member.apb = false;
                member.apd = false;
            }
        }

        private void ClearRoutes()
        {
            foreach (Member member in this.membersByName.Values) {
                member.aot = null;
                if (member != this.localMember && member.aoq != null) {
                    foreach (Candidate candidate in member.aoq) candidate.anv = null;
                }
            }
        }

        private void StopPendingLinks()
        {
            if (this.bindings != null) {
                foreach (ChannelSession session in this.bindings) {
                    foreach (Link link in session.amz.Values) if (!link.B() && (link.anj == null || !(link.anj is LocalMemberAddress))) link.e();
                }
            }
        }

        private void ResetFailedLinks()
        {
            foreach (Member member in this.membersByName.Values)
                if (member.aoz && member.aoq != null) {
                    foreach (Candidate candidate in member.aoq)
                        if (candidate.anw != null && !candidate.b()) {
                            foreach (Link link in candidate.anw) if (!link.B() && (link.anj == candidate || link.anj == null)) link.e();
                        }
                }
        }

        private void ReleaseAllMembers()
        {
            foreach (Member member in this.membersByName.Values) this.clusterContext.B(member);
        }

        private void OutboundQueue( bool finished = true )
        {
            foreach (Member member in this.membersByName.Values) {
                if (member.aoq != null) {
                    foreach (Candidate candidate in member.aoq) candidate.aoh = finished;
                }
                if (member.aos != null) {
                    foreach (NatRoute route in member.aos) route.IsFinished = finished;
                }
            }
        }

        private void ReportLostContacts( Member member )
        {
            if (member.aoq != null)
                foreach (Candidate candidate in member.aoq) if (candidate.anw != null && !candidate.b() && !candidate.aoh) {
                        foreach (Link link in candidate.anw) if (!link.a()) {
                                this.LogInfo("Resetting lost contact on {0}/{1}", new object[]{
                                    member.cog, candidate.anu
                                });
                                link.d();
                                link.e();
                                candidate.aoh = true;
                            }
                    }
            if (member.aos != null)
                foreach (NatRoute route in member.aos) if (route.anw != null && !route.b() && !route.IsFinished) {
                        foreach (Link link in route.anw) if (!link.a()) {
                                this.LogInfo("Resetting lost contact on Nat/{0}/{1}", new object[]{
                                    member.cog, route.anu
                                });
                                link.d();
                                link.e();
                                route.IsFinished = true;
                            }
                    }
        }

        private Member FindFirstPendingMember()
        {
            foreach (Member member in this.membersByName.Values) if (member.apb) return member;
            return null;
        }

        private Member FindElectedMember()
        {
            foreach (Member member in this.membersByName.Values) if (member.aoz && member.apd) return member;
            return null;
        }

        private void OnStateChanged()
        {
        }

        private void ResetFormationTimers()
        {
            this.isPaused = false;
            this.isLoaded = false;
            this.scheduler.A(this.announceHandler);
            this.evaluationScheduled = false;
            this.scheduler.A(this.evaluationTask);
            this.scheduler.A(this.dataHandler);
            this.scheduler.A(this.reformTimer);
            this.scheduler.A(this.expiryTimer);
            this.scheduler.A(this.ackHandler);
        }

        private void ResetFormationRound()
        {
            this.formationScheduled = false;
            this.scheduler.A(this.formationTimer);
        }

        private void StartProbeTimer( int delay = 0 )
        {
            if (delay == 0) this.CancelProbeTimer();
            if (!this.isPaused && this.scheduler.A()) {
                this.isPaused = true;
                this.isLoaded = delay > 0;
                this.scheduler.A(this.announceHandler, delay);
            }
        }

        private void CancelProbeTimer()
        {
            if (this.isPaused && this.isLoaded) {
                this.isPaused = false;
                this.isLoaded = false;
                this.scheduler.A(this.announceHandler);
            }
        }

        private void OnProbeTimerFired( Scheduler sender, Scheduler.ScheduledTask task )
        {
            lock (this.stateLock) {
                if (this.isPaused) {
                    this.isPaused = false;
                    this.isLoaded = false;
                    this.BeginFormation();
                }
            }
        }

        private void BeginFormation()
        {
            this.DropUnreachableMembers();
            this.RemoveStaleMembers();
            this.ClearRoutes();
            this.ResetMemberCounters();
            this.ClearRelayFlags();
            this.StopPendingLinks();
            this.OutboundQueue();
            this.StartFormationCycle();
            this.ResetFormationRound();
            this.ScheduleFormation(0);
            this.isReady = true;
        }

        private void StartFormationCycle()
        {
            bool wasActive = false;
            if (this.groupState == ClientState.Active) {
                this.ResetFailedLinks();
                wasActive = true;
            }
            this.groupState = ClientState.Inactive;
            this.LogInfo("Starting membership formation cycle");
            this.ClearActiveFlags();
            this.ClearStateFlags();
            this.ClearRoutes();
            this.localNames.Clear();
            this.currentLeader = null;
            this.currentForm = null;
            this.pendingForm = null;
            this.pendingFormPacket = null;
            this.activeCount = 0;
            this.formationEpoch = 0;
            this.ResetFormationTimers();
            this.OnStateChanged();
            if (wasActive) this.InvokeHandler(this.ReadyEvent);
        }

        private void ScheduleFormation( int delay )
        {
            if (!this.formationScheduled && this.scheduler.A()) {
                this.scheduler.A(this.formationTimer, delay);
                this.formationScheduled = true;
            }
        }

        private void OnFormationTimerFired( Scheduler sender, Scheduler.ScheduledTask task )
        {
            lock (this.stateLock) {
                this.formationScheduled = false;
                if (!this.isDisposed && !this.isPaused) this.ProcessPendingWork();
            }
        }

        private bool TryHandleLink( Link link )
        {
            if (link.ang.amt == null || link.anp) return false;
            else {
                bool expired = false;
                bool close = false;
                bool handled = false;
                bool probedDtls = false;
                bool probedLegacy = false;
                bool checkedNat = false;
                expired = link.a(ProbeTimeout);
                if (expired) close = true;
                if (!link.c() && link.ang.amt != null) {
                    foreach (Attachable attached in link.D()) {
                        if (link.B() && attached != link.anj && !link.anq) {
                        } else {
                            bool viaDtls = false;
                            if (attached is Candidate && ((Candidate)attached).aog.aow > 2) {
                                handled = true;
                                viaDtls = true;
                            } else if (!this.pruneStale && attached is NatRoute) {
                                bool reachable = link.anq;
                                NatRoute route = (NatRoute)attached;
                                if (!reachable) {
                                    foreach (Member member in route.Candidates) {
                                        if (member.aoq != null) {
                                            foreach (Candidate candidate in member.aoq) if (!candidate.b()) {
                                                    reachable = true;
                                                    break;
                                                }
                                        }
                                        if (reachable) {
                                            break;
                                        }
                                    }
                                }
                                if (!reachable && !link.B() && link.ang.amw) {
                                    Link other;
                                    ChannelSession root = link.ang;
                                    if (root.anb != null) root = root.anb;
                                    List<ChannelSession> sessions = new List<ChannelSession>(){root};
                                    if (root.anc != null) sessions.AddRange(root.anc);
                                    foreach (ChannelSession session in sessions) if (!session.amw && session.amz.TryGetValue(link.anh, out other) && other.B()) {
                                            reachable = true;
                                            break;
                                        }
                                }
                                if (!reachable) {
                                    continue;
                                }
                                handled = true;
                                viaDtls = true;
                            }
                            if (viaDtls) {
                                if (!probedDtls) {
                                    if (link.ani != null || !link.H() && link.ani != null) this.SendProbe(link.ani);
                                    close = true;
                                    probedDtls = true;
                                }
                            } else if (attached is Candidate) {
                                handled = true;
                                if (!this.allReady && !probedLegacy) {
                                    this.SendProbe(link);
                                    close = true;
                                    probedLegacy = true;
                                }
                            } else if (attached is NatAgent) {
                                handled = true;
                                if (!checkedNat) {
                                    close = this.A(link, false);
                                    checkedNat = true;
                                }
                            }
                        }
                    }
                }
                if (close) link.f();
                else if (!handled && !probedDtls && !probedLegacy && !checkedNat) {
                    link.G();
                    if (!expired) link.f();
                }
                link.anq = false;
                return expired;
            }
        }

        private void SendBeacon( ChannelSession session )
        {
            if (this.beaconPorts != null && session.A() && this.localMember != null && this.localMember.aou != null && this.localMember.aou.Length != 0) {
                StringBuilder keys = new StringBuilder();
                AddressCandidate self = new AddressCandidate(this.localMember, null);
                self.AppendKeys(keys);
                DxComMessage beacon = new DxComMessage(MessageFactory.B);
                beacon.A("group");
                beacon.Parameters().Add("beacon");
                beacon.Parameters().Add(keys.ToString());
                foreach (int port in this.beaconPorts) session.amt.B(beacon, new IPEndPoint(session.ams, port));
            }
        }

        private void HandleBeacon( DxComMessage message, IPEndPoint source, ChannelSession session )
        {
            if (message.Parameters().Count < 2) return;
            Link link;
            if (session.amz.TryGetValue(source, out link) && link.B()) return;
            byte[][] keys = AddressCandidate.ParseKeys(message.Parameters()[1]);
            if (keys == null) return;
            KeyRecord record;
            foreach (byte[] key in keys) if (this.associationsByKey.TryGetValue(key, out record) && record.apj.Count > 0) {
                    Candidate match = null;
                    Member member = record.apj.First();
                    if (member.aoq != null) {
                        foreach (Candidate candidate in member.aoq) if (source.Equals(candidate.anu)) {
                                match = candidate;
                                break;
                            }
                    }
                    if (match == null) {
                        this.ReconcileAddresses(member, new AddressEntry[]{new AddressEntry(source)}, false);
                        this.ScheduleFormation(GroupManager.MinProbeInterval);
                    } else if (!match.B() && !match.C()) {
                        this.MarkCandidateStale(match);
                        this.ScheduleFormation(GroupManager.MinProbeInterval);
                    }
                }
        }
    }
}
