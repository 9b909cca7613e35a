/*
 * Manages the transport side of group membership. It creates DTLS, unicast and pending
 * associations, binds finished DTLS peers to the channel session and link they arrived on, and
 * sends inbound group traffic to per-action handlers. Plain status messages enter through
 * ProcessInbound, and BuildReply rewrites them into an internal layout; BuildOutgoingPacket turns
 * that layout back into a wire packet for protocol version 1 or 2. DTLS traffic enters through
 * ProcessPacket and DispatchDtlsPacket, and is already in internal form. The rest drives
 * formation: poll, probe and formation timers guarded by single-arm flags, bulk resets of member
 * flags, routes and links, and sending probes and beacons. Most entry points take stateLock and
 * return early once the manager is disposed or isPaused is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;

namespace Cluster
{
    public sealed partial class GroupManager : IDisposable
    {
        /// <summary>
        /// Chooses the association type by kind. Kind 0 gives a DtlsPeer bound to this manager,
        /// kind 1 a UnicastPeer over a link pair, and kind 2 a PendingAssociation, but only while
        /// allowPending is set. Any other kind, a refused pending association, or kind 1 with no
        /// usable pair returns null, and no association is created.
        /// </summary>
        private DxComDtlsAssociation CreateConnection( DxComDtlsEndpoint server, IPEndPoint endPoint, int kind )
        {
            switch (kind) {
            case 0:
                return new DtlsPeer(server, endPoint, kind, this);

            case 1:
                // Kind 1 uses the discovery pair only when it exists and hasNat is set. Otherwise
                // it falls back to heartbeat, and with no heartbeat either it returns null.
                LinkPair pair = this.discovery;
                if (pair == null || !this.hasNat) {
                    pair = this.heartbeat;
                    if (pair == null) return null;
                }
                return new UnicastPeer(server, endPoint, kind, pair);

            case 2:
                if (!this.allowPending) return null;
                return new PendingAssociation(this, server, endPoint, kind);

            default:
                return null;
            }
        }

        /// <summary>
        /// Binds a peer that has no session yet to the ChannelSession registered for its endpoint,
        /// and to the session's link for its remote endpoint when one exists. An unknown endpoint
        /// closes the peer and returns false. A removed peer returns false but is left open.
        /// Otherwise the result is true, even when no link matched.
        /// </summary>
        private bool AttachDtlsPeer( DtlsPeer peer )
        {
            // Callers attach only unbound peers; OnDtlsCompleted checks Session for null before
            // calling.
            Trace.Assert( peer.Session == null );
            ChannelSession session;
            if (!this.channelByTransport.TryGetValue((Channel)peer.Endpoint, out session)) {
                this.LogDebug(1001, "Received event for DTLS association {0} on unknown endpoint {1}", new object[]{
                    peer.GetRemoteEndPoint(), peer.Endpoint
                });
                peer.Close();
                return false;
            } else if (peer.IsRemoved) return false;
            else {
                peer.Session = session;
                Link link;
                // With no matching link the peer stays attached to the session only.
                // OnDtlsCompleted then sends a probe straight to the peer instead of marking a
                // finished handshake on a link.
                if (session.Links.TryGetValue(peer.GetRemoteEndPoint(), out link)) link.AttachPeer(peer);
                return true;
            }
        }

        /// <summary>
        /// Moves a peer from one KeyRecord to another and keeps record.Peers in step with
        /// peer.KeyInfo; passing null detaches the peer. If the new record does not list the peer's
        /// member, the member association is dropped. When that member's Session was this exact
        /// peer, it is also cleared and pushed to clusterContext.
        /// </summary>
        private void SetSubnet( DtlsPeer peer, KeyRecord record )
        {
            // The record must be null or non-empty; an empty record is never stored as KeyInfo.
            Trace.Assert(record == null || !record.IsEmpty());
            // Assigning the record the peer already holds is a no-op, so the peer is not added
            // twice to record.Peers. A null record always goes on and detaches.
            if (peer.KeyInfo == record && record != null) return;
            // The peer is removed from the old record before it is added to the new one, so it
            // never sits in two Peers sets at once.
            if (peer.KeyInfo != null) peer.KeyInfo.Peers.Remove(peer);
            peer.KeyInfo = record;
            if (record != null) record.Peers.Add(peer);
            if (peer.Member != null) {
                if (record == null || !record.Members.Contains(peer.Member)) {
                    // The reference comparison clears Session only when it points at this peer; a
                    // member served by another peer keeps that peer.
                    if ((object)peer.Member.Session == peer) {
                        peer.Member.Session = null;
                        this.clusterContext.UpdateMember(peer.Member);
                    }
                    peer.Member = null;
                }
            }
        }

        /// <summary>
        /// Undoes an attachment under stateLock, and acts only on peers that still have a session.
        /// A rejected certificate first marks the link failed. SetSubnet(null) then also unbinds
        /// the member, and the peer and link references are cleared on both sides so neither points
        /// at the other.
        /// </summary>
        private void DropPeer( DtlsPeer peer )
        {
            lock (this.stateLock) {
                if (peer.Session != null) {
                    if (peer.CertificateRejected) {
                        this.LogWarning(6243, "Pubkey rejected by peer {0}", new object[]{peer});
                        if (peer.Link != null) peer.Link.MarkFailed();
                    }
                    this.SetSubnet(peer, null);
                    peer.Session = null;
                    if (peer.Link != null) {
                        peer.Link.Peer = null;
                        peer.Link = null;
                    }
                }
            }
        }

        /// <summary>
        /// Runs after a DTLS handshake completes and attaches the peer lazily if needed. An
        /// inactive peer only gets its retry count reset, and it is closed when its certificate was
        /// rejected. For an active peer on channel 0 with no member, a link records the finished
        /// handshake and is handled at once; without a link a probe goes straight to the peer. The
        /// force flag sends a probe to peers that already have a member or use another channel.
        /// </summary>
        private void OnDtlsCompleted( DtlsPeer peer, bool force )
        {
            lock (this.stateLock) {
                // Stops here when attaching fails, that is for an unknown endpoint or a removed
                // peer.
                if (peer.Session == null && !this.AttachDtlsPeer(peer)) return;
                if (!peer.IsActive) {
                    peer.RetryCount = 0;
                    if (peer.CertificateRejected) peer.Close();
                    return;
                }
                this.LogInfo("DTLS completed with peer {0}, {1}", new object[]{peer.GetRemoteEndPoint().ToString(), peer.ProtocolDetails});
                // Warned is cleared on every successful completion of an active peer.
                peer.Warned = false;
                if (peer.Member == null && peer.Channel == 0) {
                    if (peer.Link != null) {
                        // HandshakeDone lets TryHandleLink treat the link as reachable for NAT
                        // routes and probe targets that it would otherwise skip while connected.
                        // TryHandleLink clears the flag again, so it lasts for one call.
                        // MarkStateChanged runs only when TryHandleLink reports that the probe
                        // timeout expired.
                        peer.Link.HandshakeDone = true;
                        if (this.TryHandleLink(peer.Link)) this.MarkStateChanged();
                    } else this.SendProbe(peer);
                } else if (force) this.SendProbe(peer);
            }
        }

        /// <summary>
        /// Arms at most one poll timer, at half of PollInterval, because pollScheduled blocks a
        /// second one. It does nothing once disposed or while the scheduler is stopped.
        /// </summary>
        private void SchedulePoll()
        {
            lock (this.stateLock) {
                if (!this.isDisposed && !this.pollScheduled && this.scheduler.IsRunning) {
                    this.pollScheduled = true;
                    this.scheduler.AddTimer(this.addressHandler, GroupManager.PollInterval / 2);
                }
            }
        }

        /// <summary>
        /// The flag is cleared before the timer is removed, so a callback that still fires returns
        /// at its first check. This method takes no lock itself.
        /// </summary>
        private void CancelPoll()
        {
            this.pollScheduled = false;
            this.scheduler.RemoveTimer(this.addressHandler);
        }

        /// <summary>
        /// Does nothing if the poll was cancelled. Otherwise it clears the flag and rearms while
        /// either link pair still has pending work, so polling repeats every half interval until
        /// both are idle. The flag must be cleared first because SchedulePoll refuses while it is
        /// set; the nested lock in SchedulePoll is re-entrant on the same thread.
        /// </summary>
        private void OnPollExpired( DxComEventHandler sender, DxComEventHandler.TimerEntry task )
        {
            lock (this.stateLock) {
                if (!this.pollScheduled) return;
                this.pollScheduled = false;
                bool pending = false;
                if (this.discovery != null && this.discovery.HasPending()) pending = true;
                if (this.heartbeat != null && this.heartbeat.HasPending()) pending = true;
                if (pending) this.SchedulePoll();
            }
        }

        /// <summary>
        /// Handles status messages whose Action is "group"; Params[0] carries the real action.
        /// Packets pass a sequence of filters. A packet is dropped when the manager is disposed or
        /// paused, or the channel is unknown. Foreign cluster ids may only probe or refer, and
        /// beacons are handled before the allReady cut-off. Encryption must match the channel. A
        /// source with no link must be on a local subnet and must be probing. After BuildReply the
        /// sender must be a known, non-local member at security level 2 or lower. Every non-probe
        /// action also needs a link whose target belongs to that sender.
        /// </summary>
        private void ProcessInbound( DxComMessage message, Channel channel, IPEndPoint source )
        {
            if (!message.IsStatus || message.Action != "group") return;
            // Ping and beacon are frequent, so they are left out of the info log.
            if (message.Params[0] != "ping" && message.Params[0] != "beacon") this.LogInfo("Received {0} packet from {1}", new object[]{message.Params[0], source.ToString()});
            lock (this.stateLock) {
                ChannelSession session;
                if (this.isDisposed || this.isPaused || !this.channelByTransport.TryGetValue(channel, out session)) return;
                bool foreignGroup;
                // foreignGroup is true only when allowsForeignGroups is set and the id is neither
                // clientId nor Guid.Empty. For example, with allowsForeignGroups off it is always
                // false, and packets with other ids go on to the later checks.
                if (this.allowsForeignGroups && !message.CorrelationId.Equals(this.clientId)) foreignGroup = !message.CorrelationId.Equals(Guid.Empty);
                else foreignGroup = false;
                if (foreignGroup)
                    if (message.Params[0] != "probe" && message.Params[0] != "refer") return;
                try {
                    if (message.Params[0] == "beacon") {
                        this.HandleBeacon(message, NormalizeEndPoint(source), session);
                        return;
                    }
                    // Once allReady is set, every action except beacon is ignored.
                    if (this.allReady) return;
                    // An encrypting channel accepts only encrypted messages, and a plain channel
                    // only plain ones.
                    if (!(channel.IsEncrypting == message.IsEncrypted)) {
                        this.LogInfo("Received unencrypted {0} packet from {1}", new object[]{message.Params[0], source.ToString()});
                        return;
                    }
                    Link link = null;
                    // The source is normalized before the Links lookup and before it reaches any
                    // handler, so both see the same form.
                    source = NormalizeEndPoint(source);
                    if (!session.Links.TryGetValue(source, out link)) {
                        if (!session.IsLocalSubnet(source.Address)) {
                            this.LogInfo("Received {0} from address {1} on incorrect local address {2}", new object[]{message.Params[0], source.ToString(), session.LocalEndPoint.ToString()});
                            return;
                        }
                        if (message.Params.Count < 1 || message.Params[0] != "probe") return;
                    }
                    Member sender;
                    // After this call message.Action holds the wire action and its parameters use
                    // the internal layout that BuildReply documents. The sender comes from the
                    // name in Params[1], or from the link target for form and xfer packets.
                    message = this.BuildReply(message, source, link, out sender);
                    // Drops a packet with no resolved sender, one that claims to be the local
                    // member, or one from a member at a security level above 2, which must use
                    // DTLS.
                    if (!(sender != null && sender != this.localMember) || sender.SecurityLevel > 2) return;
                    if (message.Action != "probe") {
                        // Non-probe actions are trusted only over an existing link whose target is
                        // associated with the resolved sender.
                        if (!(link != null && link.Target != null) || !this.IsAssociatedWith(link.Target, sender)) return;
                    }
                    switch (message.Action) {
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
                        this.HandleForm1(message, link);
                        break;

                    case "form2":
                        this.HandleForm2(message, link);
                        break;

                    case "form3":
                        this.HandleForm3(message, link);
                        break;

                    case "xfer":
                        this.HandleTransfer(message, link);
                        break;

                    case "ping":
                        this.HandlePing(message, link);
                        break;

                    case "leave":
                        this.HandleLeave(message, link);
                        break;
                    }
                    // A handler may have disposed or paused the manager, so both flags are read
                    // again before state listeners are notified.
                    if (!this.isDisposed && !this.isPaused) this.OnStateChanged();
                } catch (Exception ex) {
                    this.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Does the reverse of BuildReply. It wraps an internal message in a "group" status packet
        /// stamped with clientId, with the action as the first parameter, formatted for version 1
        /// or 2. It returns null when allReady is set, for probe, and for any action the version
        /// does not list; version 1 has no reform or leave. Any other version number yields a
        /// packet that carries only the action.
        /// </summary>
        private DxComMessage BuildOutgoingPacket( DxComMessage message, Member target, int version )
        {
            if (this.allReady) return null;
            DxComMessage packet = new DxComMessage(DxComMessageType.Status);
            packet.Action = "group";
            packet.CorrelationId = this.clientId;
            packet.Params.Add(message.Action);
            if (version == 1) {
                int index;
                SortedList<IPEndPoint, AddressCandidate> byEndPoint;
                switch (message.Action) {
                case "form1":
                case "form2":
                case "form3":
                case "xfer":
                    packet.Params.Add(message.Params[0]);
                    packet.Params.Add(message.Params[1]);
                    // Version 1 allows one address candidate per endpoint and writes them in
                    // EndPointComparer order, not input order. At a shared endpoint a non-strong
                    // entry is kept over a strong one, and between two of equal strength the later
                    // replaces the earlier. For example, strong Y then weak X at E: X replaces Y.
                    // Weak X then strong Y: Y is skipped. Either way X is sent.
                    byEndPoint = new SortedList<IPEndPoint, AddressCandidate>((IComparer<IPEndPoint>)EndPointComparer.Instance);
                    index = GroupManager.defaultStartIndex;
                    while (index < message.Params.Count) {
                        AddressCandidate candidate = new AddressCandidate(message.Params[index], 3);
                        AddressCandidate existing;
                        if (byEndPoint.TryGetValue(candidate.PrimaryMember.EndPoint, out existing)) {
                            if (candidate.PrimaryMember.IsStrong() && !existing.PrimaryMember.IsStrong()) {
                                // When the strong candidate being skipped carries the target's
                                // name as its label, the whole packet is abandoned.
                                if (target != null && target.Name == candidate.Label) return null;
                                index++;
                                continue;
                            } else byEndPoint.Remove(candidate.PrimaryMember.EndPoint);
                        }
                        byEndPoint.Add(candidate.PrimaryMember.EndPoint, candidate);
                        index++;
                    }
                    foreach (KeyValuePair<IPEndPoint, AddressCandidate> entry in byEndPoint) packet.Params.Add(entry.Value.ToFormattedString(1));
                    break;

                case "probe":
                    Trace.Assert(false);
                    return null;

                case "ping":
                    // Ping puts the local name ahead of the message parameters; BuildReply strips
                    // it again on receipt.
                    packet.Params.Add(this.localMember.Name);
                    packet.Params.AddRange(message.Params);
                    break;

                case "refer":
                    // Refer carries both the local and the target name, so target must not be null
                    // for this action.
                    packet.Params.Add(this.localMember.Name);
                    packet.Params.Add(target.Name);
                    packet.Params.AddRange(message.Params);
                    break;

                default:
                    return null;
                }
            } else if (version == 2) {
                int index;
                switch (message.Action) {
                case "form1":
                case "form2":
                case "form3":
                case "xfer":
                    packet.Params.Add(message.Params[0]);
                    packet.Params.Add(message.Params[1]);
                    // Version 2 keeps every candidate from index 2 on in input order and only
                    // reformats each one.
                    index = 2;
                    while (index < message.Params.Count) {
                        AddressCandidate candidate = new AddressCandidate(message.Params[index], 3);
                        packet.Params.Add(candidate.ToFormattedString(2));
                        index++;
                    }
                    break;

                case "probe":
                    Trace.Assert(false);
                    return null;

                case "ping":
                case "reform":
                case "leave":
                    packet.Params.Add(this.localMember.Name);
                    packet.Params.AddRange(message.Params);
                    break;

                case "refer":
                    packet.Params.Add(this.localMember.Name);
                    packet.Params.Add(target.Name);
                    packet.Params.AddRange(message.Params);
                    break;

                default:
                    return null;
                }
            }
            return packet;
        }

        /// <summary>
        /// Resolves the sender from Params[1], the sender name in the raw wire layout. It returns
        /// null for an unknown name and for a member at a security level above 2, which is expected
        /// to use DTLS. The source is used only in log text.
        /// </summary>
        private Member FindMemberBySource( DxComMessage message, IPEndPoint source )
        {
            string name = message.Params[1];
            Member member;
            if (!this.membersByName.TryGetValue(name, out member)) {
                this.LogInfo("Ignoring {0} from unknown member", new object[]{message.Params[0]});
                return null;
            } else if (member.SecurityLevel > 2) {
                this.LogInfo("Received legacy {0} packet from {1}/{2} when expecting DTLS", new object[]{
                    message.Params[0], member.Name, source.ToString()
                });
                return null;
            } else return member;
        }

        /// <summary>
        /// For form and xfer packets the sender is the owner of the link's Candidate target rather
        /// than a name in the packet. The result is null when there is no link or target, when the
        /// target is not a Candidate, or when the owner requires DTLS.
        /// </summary>
        private Member FindMemberByLink( DxComMessage message, Link link )
        {
            if (!(link != null && link.Target != null) || !(link.Target is Candidate)) return null;
            else {
                Member member = ((Candidate)link.Target).Owner;
                if (member.SecurityLevel > 2) {
                    this.LogInfo("Received legacy {0} packet from {1}/{2} when expecting DTLS", new object[]{message.Params[0], member.Name, link.RemoteEndPoint});
                    return null;
                } else return member;
            }
        }

        /// <summary>
        /// Turns a raw wire message into the internal form that the handlers read. The new Action
        /// is the wire action, and the leading action parameter is dropped. For a default-branch
        /// action such as ping, wire [ping, name, x] becomes internal [x], because the sender name
        /// is dropped too. Form and xfer keep both header parameters and reserialize every
        /// candidate in format 3. The sender out value is set on every branch.
        /// </summary>
        private DxComMessage BuildReply( DxComMessage message, IPEndPoint source, Link link, out Member sender )
        {
            // The probe layout this builds is [sender, target, state, inGroup, "", "", address
            // payload, source index...]. HandleProbe reads Params[1], [2], [3], [6] and [7] from
            // it.
            DxComMessage reply = new DxComMessage(DxComMessageType.Status);
            reply.Action = message.Params[0];
            switch (reply.Action) {
            case "probe":
                reply.CorrelationId = message.CorrelationId;
                sender = this.FindMemberBySource(message, source);
                reply.Params.Add(message.Params[1]);
                reply.Params.Add(message.Params[2]);
                // A probe with a cluster id keeps its state value. A legacy probe with the empty
                // id maps "1" to "2" and any other value to "0".
                if (!message.CorrelationId.Equals(Guid.Empty)) reply.Params.Add(message.Params[3]);
                else if (!(message.Params[3] == "1")) reply.Params.Add("0");
                else reply.Params.Add("2");
                // Short legacy probes carry no address list, so one is made from the observed
                // source at rank 2. The source index "0" then points at that entry, and
                // HandleProbe's source check passes by design.
                if (message.Params.Count < 6) {
                    AddressCandidate candidate = new AddressCandidate();
                    AddressEntry entry = new AddressEntry();
                    entry.EndPoint = source;
                    entry.Rank = 2;
                    candidate.Members = new AddressEntry[]{entry};
                    reply.Params.Add("0");
                    reply.Params.Add("");
                    reply.Params.Add("");
                    reply.Params.Add(candidate.ToPayload(3));
                    reply.Params.Add("0");
                } else {
                    // SendProbe's layout [probe, local, target, state, payload, inGroup, index] is
                    // reordered here: inGroup moves to 3, the payload to 6, and the index and any
                    // later values to 7 onward.
                    reply.Params.Add(message.Params[5]);
                    reply.Params.Add("");
                    reply.Params.Add("");
                    reply.Params.Add(message.Params[4]);
                    int index = 6;
                    while (index < message.Params.Count) {
                        reply.Params.Add(message.Params[index]);
                        index++;
                    }
                }
                break;

            case "form1":
            case "form2":
            case "form3":
            case "xfer":
                sender = this.FindMemberByLink(message, link);
                reply.CorrelationId = message.CorrelationId;
                reply.Params.Add(message.Params[1]);
                reply.Params.Add(message.Params[2]);
                // Legacy candidates are parsed in format 1 and given their first member as primary
                // when none is set, so every re-serialized entry has a primary member.
                if (message.CorrelationId.Equals(Guid.Empty)) {
                    for (int legacyIndex = 3; legacyIndex < message.Params.Count; legacyIndex++) {
                        AddressCandidate legacy = new AddressCandidate(message.Params[legacyIndex], 1);
                        if (legacy.PrimaryMember == null) legacy.PrimaryMember = legacy.Members[0];
                        reply.Params.Add(legacy.ToFormattedString(3));
                    }
                } else {
                    for (int currentIndex = 3; currentIndex < message.Params.Count; currentIndex++) {
                        AddressCandidate current = new AddressCandidate(message.Params[currentIndex], 2);
                        reply.Params.Add(current.ToFormattedString(3));
                    }
                }
                break;

            default:
                sender = this.FindMemberBySource(message, source);
                for (int otherIndex = 2; otherIndex < message.Params.Count; otherIndex++) reply.Params.Add(message.Params[otherIndex]);
                break;
            }
            return reply;
        }

        /// <summary>
        /// Checks a probe and applies it. The reported source index must be valid, and the claimed
        /// addresses must include the real source. The sender's security level is set from the
        /// cluster id, and a mismatched id is rejected; on a link it marks the link failed once. A
        /// probe that names us, from an in-group sender of the active group, over a connected link
        /// and with restart flag 0, restarts formation. Changed addresses are reconciled, listeners
        /// are notified, and only probes that name us update link state.
        /// </summary>
        private void HandleProbe( DxComMessage message, Link link, IPEndPoint source, ChannelSession session, Member sender )
        {
            if (sender == null || sender == this.localMember) return;
            AddressCandidate claimed = new AddressCandidate();
            claimed.Parse(message.Params[6], 3);
            List<AddressEntry> addresses = new List<AddressEntry>(claimed.Members);
            int sourceIndex = -1;
            // The index is read only when present and must be an integer in [0, address count).
            // For example, "3" with two claimed addresses is logged and the probe ignored; no
            // index leaves sourceIndex at -1.
            if (message.Params.Count > 7 && (!(int.TryParse(message.Params[7], out sourceIndex) && sourceIndex >= 0) || !(sourceIndex < addresses.Count))) this.LogInfo("Member {0} reported invalid source address index {1}", new object[]{
                sender.Name, message.Params[7]
            });
            else {
                bool mismatched;
                Candidate candidate;
                int round, restartFlag;
                bool addressedToUs;
                // Without an index, any claimed address equal to the source is accepted.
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
                            sender.Name, source.ToString(), string.Join<AddressEntry>(",", addresses)
                        });
                        return;
                    }
                } else if (!addresses[sourceIndex].EndPoint.Equals((object)source)) {
                    this.LogInfo("Received probe from {0}/{1}, but reports to have sent from {2}", new object[]{
                        sender.Name, source.ToString(), addresses[sourceIndex].EndPoint.ToString()
                    });
                    return;
                }
                mismatched = false;
                // An empty id marks a legacy sender at security level 1 and counts as mismatched
                // exactly when allowsForeignGroups is set. A non-empty id gives level 2 and
                // mismatches when it differs from clientId.
                if (message.CorrelationId.Equals(Guid.Empty)) {
                    sender.SecurityLevel = 1;
                    mismatched = this.allowsForeignGroups;
                } else {
                    sender.SecurityLevel = 2;
                    mismatched = !message.CorrelationId.Equals(this.clientId);
                }
                candidate = sender.FindAddress(source);
                if (link != null) {
                    if (link.Target != null && !this.IsAssociatedWith(link.Target, sender)) {
                        this.LogInfo("Member {0} probed from address {1}, but {2} is already active on that address", new object[]{
                            sender.Name, source.ToString(), link.Target
                        });
                        return;
                    }
                    if (candidate != null) {
                        // A configured AllowedTargets set limits which remote candidates may use
                        // this local link.
                        if (link.AllowedTargets != null && !link.AllowedTargets.Contains((Attachable)candidate)) {
                            this.LogWarning(6204, "Member {0} probed from address {1} to local address {2}, which are not routable by configuration", new object[]{
                                sender.Name, candidate.EndPoint.ToString(), session.LocalEndPoint.ToString()
                            });
                            return;
                        }
                    }
                    if (mismatched) {
                        // The warning and the failure mark happen only on the first mismatch;
                        // later ones while the link is failed just return.
                        if (!link.HasFailed()) {
                            this.LogWarning(6205, "Received {0} from {1} with mismatched cluster ID", new object[]{message.Action, sender.Name});
                            link.MarkFailed();
                        }
                        return;
                    }
                }
                if (mismatched) return;
                round = 0;
                // The round comes from Params[2] and must parse. The restart flag in Params[3]
                // falls back to 0 when it does not parse.
                if (!int.TryParse(message.Params[2], out round)) return;
                restartFlag = 0;
                int.TryParse(message.Params[3], out restartFlag);
                addressedToUs = message.Params[1] == this.GetLocalName();
                if ((this.groupState == ClientState.Active && sender.InGroup) & addressedToUs && link != null && link.IsConnected() && restartFlag == 0) {
                    this.BeginFormation();
                    // The link is read again from session.Links after BeginFormation instead of
                    // reusing the earlier reference.
                    if (!session.Links.TryGetValue(source, out link)) link = null;
                }
                if (!sender.MatchesAddresses(addresses)) {
                    bool hadRoute = sender.InGroup && sender.ActiveCandidate != null;
                    this.ReconcileAddresses(sender, addresses, true);
                    // If reconciling takes away the route of an in-group sender, a new formation
                    // cycle starts.
                    if (hadRoute && sender.ActiveCandidate == null) this.StartFormationCycle();
                    Link current;
                    // After reconciliation a link must exist for the source and must match any
                    // link already held; otherwise the probe is abandoned.
                    if (!session.Links.TryGetValue(source, out current) || link != null && link != current) {
                        Trace.Assert(false);
                        this.LogDebug(1001, "Legacy probe source route slipped through our fingers: {0} {1} {2}", new object[]{
                            sender.Name, source, message.Params[6]
                        });
                        return;
                    }
                    link = current;
                }
                this.OnStateChanged();
                if (!addressedToUs) return;
                // The candidate is looked up again because the sender's addresses may have been
                // reconciled above.
                candidate = sender.FindAddress(source);
                this.UpdateLinkState(sender, candidate, link, round);
            }
        }

        /// <summary>
        /// Sends the wire probe [probe, localName, targetName, state, local payload v2, target
        /// inGroup, source index] to the link's remote endpoint. The target is the owner of the
        /// first Candidate among the link targets, and no Candidate means no probe. A legacy target
        /// below level 2 is not probed while in group, and its state collapses to "1" when
        /// link.State is above 1, else "0". Submit exceptions are swallowed.
        /// </summary>
        private void SendProbe( Link link )
        {
            Trace.Assert(!this.allReady);
            Member target = null;
            DxComMessage probe;
            AddressCandidate self;
            int sourceIndex;
            foreach (Attachable attached in link.GetTargets()) if (attached is Candidate) {
                    target = ((Candidate)attached).Owner; break;
                }
            if (target == null) return;
            probe = new DxComMessage(DxComMessageType.Status);
            probe.Action = "group";
            probe.CorrelationId = this.clientId; probe.Params.Add("probe");
            probe.Params.Add(this.localMember.Name);
            probe.Params.Add(target.Name);
            if (target.SecurityLevel < 2) {
                if (target.InGroup) return;
                probe.Params.Add(link.State > 1 ? "1" : "0");
            } else probe.Params.Add(link.State.ToString());
            self = new AddressCandidate(this.localMember, null);
            probe.Params.Add(self.ToPayload(2));
            probe.Params.Add(target.InGroup ? "1" : "0");
            // The session index is sent only when the local member has more than one candidate.
            // For example, two candidates on session 1 give "1", and a single candidate gives "0".
            // The receiver uses it to pick which claimed address the probe came from.
            sourceIndex = this.localMember.Candidates != null && this.localMember.Candidates.Length > 1 ? link.Session.Index : 0;
            probe.Params.Add(sourceIndex.ToString());
            try {
                link.Session.Server.Submit(probe, link.RemoteEndPoint);
            } catch { }
        }

        /// <summary>
        /// Acts only when the closed channel is still the session's current server, compared by
        /// reference, so a replaced channel is ignored. It clears the server and joined groups,
        /// reports endpoint status, and detaches everything. If anything was detached, the probe
        /// timer starts at once; otherwise a reevaluation is requested. Both happen only once a
        /// local member exists.
        /// </summary>
        private void OnEndpointClosed( Channel channel )
        {
            lock (this.stateLock) {
                ChannelSession session;
                if (this.channelByTransport.TryGetValue(channel, out session) && (object)session.Server == channel) {
                    this.LogDebug(6244, "UDP endpoint {0} unexpectedly closed", new object[]{session.LocalEndPoint.ToString()});
                    session.Server = null;
                    session.JoinedGroups = null;
                    this.NotifyEndpointStatus();
                    bool detached = this.DetachAll();
                    if (this.localMember != null) {
                        this.UpdateMemberIndex();
                        if (detached) this.StartProbeTimer(0);
                        else this.RequestReevaluation();
                    }
                    this.OnStateChanged();
                }
            }
        }

        /// <summary>
        /// Describes a closed session for listeners: its local endpoint and the last error message,
        /// or null when there was none.
        /// </summary>
        private Descriptor BuildEndpointInfo( ChannelSession session )
        {
            Trace.Assert(session.Server == null);
            Descriptor info = new Descriptor();
            info.EndPoint = session.LocalEndPoint;
            info.Error = session.LastError != null ? session.LastError.Message : null;
            return info;
        }

        /// <summary>
        /// Reports every closed unicast session and whether all of them are closed; multicast and
        /// placeholder sessions are skipped. With bindings null the list is empty and allClosed is
        /// false. With only multicast sessions the list is empty and allClosed is true. The handler
        /// is read into a local once, so the null check and the call use the same delegate.
        /// </summary>
        private void NotifyEndpointStatus()
        {
            BatchReadyHandler handler = this.GroupUpdatedEvent;
            if (handler != null) {
                bool allClosed = false;
                List<Descriptor> closed = new List<Descriptor>();
                if (this.bindings != null) {
                    allClosed = true;
                    foreach (ChannelSession session in this.bindings) {
                        if (session.IsMulticast || session.IsPlaceholder) {
                            continue;
                        }
                        if (session.Server == null) closed.Add(this.BuildEndpointInfo(session));
                        else allClosed = false;
                    }
                }
                handler(closed, allClosed);
            }
        }

        /// <summary>
        /// Queue overruns are only logged; nothing is dropped or retried here.
        /// </summary>
        private void OnOutboundOverrun( DxComDtlsEndpoint server )
        {
            this.LogDebug(6245, "Outbound queue overrun on UDP endpoint {0}", new object[]{server});
        }

        /// <summary>
        /// Handles a packet that arrived over an attached DTLS peer on channel 0. Fragments are
        /// reassembled per peer, and a null result means the message is still incomplete. Group
        /// actions are dispatched only when the peer's key record has members. Anything not handled
        /// there goes to HandleAgentMessage through the peer's link.
        /// </summary>
        private void ProcessPacket( DxComMessage message, DtlsPeer peer, bool isClient )
        {
            Trace.Assert(message.IsStatus);
            Trace.Assert(peer.Channel == 0);
            lock (this.stateLock) {
                if (this.isDisposed || this.isPaused || peer.IsRemoved || peer.Session == null) return;
                if (message.Action == "frag") {
                    if (peer.Fragments == null) peer.Fragments = new MessageSender();
                    message = peer.Fragments.Reassemble(message);
                    if (message == null) return;
                }
                if (peer.KeyInfo != null && peer.KeyInfo.Members.Count > 0 && this.DispatchDtlsPacket(message, peer, isClient)) return;
                if (peer.Link != null && this.HandleAgentMessage(message, peer.Link)) return;
            }
        }

        /// <summary>
        /// The message here is already in internal form, with no "group" wrapper and no BuildReply
        /// pass. A peer without a link may only probe. Unknown actions return false so the caller
        /// can pass them to the agent handler; isClient affects only logging and probe handling.
        /// </summary>
        private bool DispatchDtlsPacket( DxComMessage message, DtlsPeer peer, bool isClient )
        {
            if (message.Action != "ping") {
                this.LogInfo("Received {0} packet from {1} {2}", new object[]{
                    message.Action, peer, isClient ? "cli->srv" : "srv->cli"
                });
            }
            if (peer.Link == null) {
                if (message.Action != "probe") return false;
            }
            switch (message.Action) {
            case "probe":
                this.ProcessProbe(message, peer, isClient);
                break;

            case "refer":
                this.HandleReferral(message, peer.Link);
                break;

            case "xfer":
                this.HandleTransfer(message, peer.Link);
                break;

            case "reform":
                this.HandleReformRequest(message, peer.Link);
                break;

            case "form1":
                this.HandleForm1(message, peer.Link);
                break;

            case "form2":
                this.HandleForm2(message, peer.Link);
                break;

            case "form3":
                this.HandleForm3(message, peer.Link);
                break;

            case "ping":
                this.HandlePing(message, peer.Link);
                break;

            case "leave":
                this.HandleLeave(message, peer.Link);
                break;

            default:
                return false;
            }
            if (!this.isDisposed && !this.isPaused) this.OnStateChanged();
            return true;
        }

        /// <summary>
        /// Reconciles a member against its own address list and registers it. Any ActiveCandidate
        /// that is not in the candidate list left after those two steps is then dropped.
        /// </summary>
        private void FinalizeMember( Member member )
        {
            this.ReconcileAddresses(member, member.Addresses, true);
            this.RegisterEntry(member);
            if (member.ActiveCandidate != null && (member.Candidates == null || !member.Candidates.Contains(member.ActiveCandidate))) member.ActiveCandidate = null;
        }

        /// <summary>
        /// Runs the finalize, detach and key-update steps for every configured member except the
        /// local one, using its configured keys. Readiness is recomputed once at the end.
        /// </summary>
        private void RemoveStaleMembers()
        {
            foreach (Member member in this.membersByName.Values) if (member.IsConfigured && member != this.localMember) {
                    this.FinalizeMember(member);
                    this.DetachEntry(member);
                    this.UpdateKeys(member, member.ConfiguredKeys, false);
                }
            this.UpdateReadiness();
        }

        /// <summary>
        /// Removes every member that is not configured; with keepActive, in-group members are kept.
        /// Members are collected first and removed after the loop, so membersByName is not changed
        /// while it is enumerated.
        /// </summary>
        private void DropUnreachableMembers( bool keepActive = false )
        {
            List<Member> unreachable = new List<Member>();
            foreach (Member member in this.membersByName.Values) {
                if (!member.IsConfigured && (!keepActive || !member.InGroup)) {
                    Trace.Assert(member != this.localMember);
                    unreachable.Add(member);
                }
            }
            foreach (Member member in unreachable) this.RemoveMember(member);
        }

        /// <summary>
        /// For every non-local member this zeroes the state of each candidate link and its peer's
        /// received-packet count, and clears failure marks on NAT route links. It also clears
        /// Acknowledged.
        /// </summary>
        private void ResetMemberCounters()
        {
            foreach (Member member in this.membersByName.Values) {
                if (member == this.localMember) continue;
                if (member.Candidates != null) {
                    foreach (Candidate candidate in member.Candidates) if (candidate.Links != null) {
                            foreach (Link link in candidate.Links) {
                                link.State = 0;
                                if (link.Peer != null) link.Peer.PacketsReceived = 0;
                            }
                        }
                }
                if (member.NatRoutes != null) {
                    foreach (NatRoute route in member.NatRoutes) if (route.Links != null) {
                            foreach (Link link in route.Links) if (link.HasFailed()) link.ResetFailure();
                        }
                }
                member.Acknowledged = false;
            }
        }

        /// <summary>
        /// Clears the in-group and joined flags on every member except the local one.
        /// </summary>
        private void ClearActiveFlags()
        {
            foreach (Member member in this.membersByName.Values) if (member != this.localMember) {
                    member.InGroup = false;
                    member.IsJoined = false;
                }
        }

        /// <summary>
        /// Clears Acknowledged on every non-local member.
        /// </summary>
        private void ClearProbeFlags()
        {
            foreach (Member member in this.membersByName.Values) if (member != this.localMember) member.Acknowledged = false;
        }

        /// <summary>
        /// Clears NeedsReferral on every non-local member.
        /// </summary>
        private void ClearRelayFlags()
        {
            foreach (Member member in this.membersByName.Values) if (member != this.localMember) member.NeedsReferral = false;
        }

        /// <summary>
        /// Lead and coordinator flags are cleared on every member, the local one included.
        /// </summary>
        private void ClearStateFlags()
        {
            foreach (Member member in this.membersByName.Values) {
                member.HoldsLead = false;
                member.IsCoordinator = false;
            }
        }

        /// <summary>
        /// ActiveCandidate is cleared on all members, the local one included. PrimaryLink is
        /// cleared only on non-local candidates.
        /// </summary>
        private void ClearRoutes()
        {
            foreach (Member member in this.membersByName.Values) {
                member.ActiveCandidate = null;
                if (member != this.localMember && member.Candidates != null) {
                    foreach (Candidate candidate in member.Candidates) candidate.PrimaryLink = null;
                }
            }
        }

        /// <summary>
        /// Resets every unconnected link in every session, except links whose target is a local
        /// member address.
        /// </summary>
        private void StopPendingLinks()
        {
            if (this.bindings != null) {
                foreach (ChannelSession session in this.bindings) {
                    foreach (Link link in session.Links.Values) if (!link.IsConnected() && (link.Target == null || !(link.Target is LocalMemberAddress))) link.Reset();
                }
            }
        }

        /// <summary>
        /// Resets only links of in-group members, on candidates that are not connected, where the
        /// link itself is not connected and targets that candidate or nothing.
        /// </summary>
        private void ResetFailedLinks()
        {
            foreach (Member member in this.membersByName.Values)
                if (member.InGroup && member.Candidates != null) {
                    foreach (Candidate candidate in member.Candidates)
                        if (candidate.Links != null && !candidate.IsConnected()) {
                            foreach (Link link in candidate.Links) if (!link.IsConnected() && (link.Target == candidate || link.Target == null)) link.Reset();
                        }
                }
        }

        private void ReleaseAllMembers()
        {
            // Pushes every member to clusterContext, whatever its current state.
            foreach (Member member in this.membersByName.Values) this.clusterContext.UpdateMember(member);
        }

        /// <summary>
        /// Sets IsFinished on every candidate and NAT route of every member; the default is true.
        /// ReportLostContacts skips finished entries, so passing false re-enables it.
        /// </summary>
        private void OutboundQueue( bool finished = true )
        {
            foreach (Member member in this.membersByName.Values) {
                if (member.Candidates != null) {
                    foreach (Candidate candidate in member.Candidates) candidate.IsFinished = finished;
                }
                if (member.NatRoutes != null) {
                    foreach (NatRoute route in member.NatRoutes) route.IsFinished = finished;
                }
            }
        }

        /// <summary>
        /// For each disconnected, unfinished candidate or NAT route, every unresponsive link gets
        /// its failure cleared and is reset. The entry is then marked finished, so it is reset once
        /// until IsFinished is cleared again.
        /// </summary>
        private void ReportLostContacts( Member member )
        {
            if (member.Candidates != null)
                foreach (Candidate candidate in member.Candidates) if (candidate.Links != null && !candidate.IsConnected() && !candidate.IsFinished) {
                        foreach (Link link in candidate.Links) if (!link.IsResponsive()) {
                                this.LogInfo("Resetting lost contact on {0}/{1}", new object[]{
                                    member.Name, candidate.EndPoint
                                });
                                link.ResetFailure();
                                link.Reset();
                                candidate.IsFinished = true;
                            }
                    }
            if (member.NatRoutes != null)
                foreach (NatRoute route in member.NatRoutes) if (route.Links != null && !route.IsConnected() && !route.IsFinished) {
                        foreach (Link link in route.Links) if (!link.IsResponsive()) {
                                this.LogInfo("Resetting lost contact on Nat/{0}/{1}", new object[]{
                                    member.Name, route.EndPoint
                                });
                                link.ResetFailure();
                                link.Reset();
                                route.IsFinished = true;
                            }
                    }
        }

        /// <summary>
        /// Returns the first member with HoldsLead met while enumerating membersByName, or null.
        /// </summary>
        private Member FindFirstPendingMember()
        {
            foreach (Member member in this.membersByName.Values) if (member.HoldsLead) return member;
            return null;
        }

        /// <summary>
        /// Returns the first in-group coordinator met while enumerating membersByName, or null.
        /// </summary>
        private Member FindElectedMember()
        {
            foreach (Member member in this.membersByName.Values) if (member.InGroup && member.IsCoordinator) return member;
            return null;
        }

        /// <summary>
        /// Clears the probe-timer flags and evaluationScheduled and removes six timers. The
        /// formation timer is left alone; ResetFormationRound handles it.
        /// </summary>
        private void ResetFormationTimers()
        {
            this.isPaused = false;
            this.isLoaded = false;
            this.scheduler.RemoveTimer(this.announceHandler);
            this.evaluationScheduled = false;
            this.scheduler.RemoveTimer(this.evaluationTask);
            this.scheduler.RemoveTimer(this.dataHandler);
            this.scheduler.RemoveTimer(this.reformTimer);
            this.scheduler.RemoveTimer(this.expiryTimer);
            this.scheduler.RemoveTimer(this.ackHandler);
        }

        private void ResetFormationRound()
        {
            this.formationScheduled = false;
            this.scheduler.RemoveTimer(this.formationTimer);
        }

        /// <summary>
        /// isPaused marks an armed announce timer and isLoaded marks a delayed one. For example,
        /// StartProbeTimer(500) followed by StartProbeTimer(0) cancels the delayed timer and rearms
        /// it to fire at once. StartProbeTimer(0) followed by StartProbeTimer(500) leaves the
        /// immediate timer as it is.
        /// </summary>
        private void StartProbeTimer( int delay = 0 )
        {
            if (delay == 0) this.CancelProbeTimer();
            if (!this.isPaused && this.scheduler.IsRunning) {
                this.isPaused = true;
                this.isLoaded = delay > 0;
                this.scheduler.AddTimer(this.announceHandler, delay);
            }
        }

        private void CancelProbeTimer()
        {
            if (this.isPaused && this.isLoaded) {
                this.isPaused = false;
                this.isLoaded = false;
                this.scheduler.RemoveTimer(this.announceHandler);
            }
        }

        /// <summary>
        /// Starts formation only while the timer is still marked as armed, and clears both flags
        /// first.
        /// </summary>
        private void OnProbeTimerFired( DxComEventHandler sender, DxComEventHandler.TimerEntry task )
        {
            lock (this.stateLock) {
                if (this.isPaused) {
                    this.isPaused = false;
                    this.isLoaded = false;
                    this.BeginFormation();
                }
            }
        }

        /// <summary>
        /// Rebuilds formation state in a fixed order. Unconfigured members are dropped and
        /// configured ones refreshed before routes, counters and relay flags are cleared. Pending
        /// links are then reset and all entries marked finished before the cycle starts.
        /// ResetFormationRound clears formationScheduled, so ScheduleFormation(0) really arms a
        /// fresh timer.
        /// </summary>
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

        /// <summary>
        /// Puts the group into Inactive and clears per-member flags, routes, the leader, the forms
        /// and the counters. ResetFormationTimers also cancels a pending probe timer by clearing
        /// isPaused. When the group had been active, failed links are reset first and ReadyEvent
        /// fires last, after the state is cleared.
        /// </summary>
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

        /// <summary>
        /// Arms at most one formation timer, and only while the scheduler runs.
        /// </summary>
        private void ScheduleFormation( int delay )
        {
            if (!this.formationScheduled && this.scheduler.IsRunning) {
                this.scheduler.AddTimer(this.formationTimer, delay);
                this.formationScheduled = true;
            }
        }

        /// <summary>
        /// The flag is cleared before the work runs, so ProcessPendingWork can schedule the next
        /// round.
        /// </summary>
        private void OnFormationTimerFired( DxComEventHandler sender, DxComEventHandler.TimerEntry task )
        {
            lock (this.stateLock) {
                this.formationScheduled = false;
                if (!this.isDisposed && !this.isPaused) this.ProcessPendingWork();
            }
        }

        /// <summary>
        /// Runs one probe pass over a link and returns whether its probe timeout expired. Each
        /// target is probed at most once per kind: DTLS candidates and reachable NAT routes through
        /// the peer, legacy candidates through SendProbe(link), and NAT agents through
        /// ProbeNatAgent, which decides whether to close. A closing pass completes the probe. A
        /// pass that handled nothing makes the link idle and completes it unless expired.
        /// HandshakeDone is always cleared at the end.
        /// </summary>
        private bool TryHandleLink( Link link )
        {
            if (link.Session.Server == null || link.Suspended) return false;
            else {
                bool expired = false;
                bool close = false;
                bool handled = false;
                bool probedDtls = false;
                bool probedLegacy = false;
                bool checkedNat = false;
                expired = link.ArmTimeout(ProbeTimeout);
                if (expired) close = true;
                if (!link.IsClosed() && link.Session.Server != null) {
                    foreach (Attachable attached in link.GetTargets()) {
                        // While connected, targets other than the link's own are skipped unless a
                        // handshake has just completed.
                        if (link.IsConnected() && attached != link.Target && !link.HandshakeDone) {
                        } else {
                            bool viaDtls = false;
                            if (attached is Candidate && ((Candidate)attached).Owner.SecurityLevel > 2) {
                                handled = true;
                                viaDtls = true;
                            } else if (!this.pruneStale && attached is NatRoute) {
                                bool reachable = link.HandshakeDone;
                                NatRoute route = (NatRoute)attached;
                                if (!reachable) {
                                    foreach (Member member in route.Candidates) {
                                        if (member.Candidates != null) {
                                            foreach (Candidate candidate in member.Candidates) if (!candidate.IsConnected()) {
                                                    reachable = true;
                                                    break;
                                                }
                                        }
                                        if (reachable) {
                                            break;
                                        }
                                    }
                                }
                                // For an unconnected link on a disabled session, the root session
                                // (its parent when there is one) and its aliases are searched. Any
                                // enabled one with a connected link to the same remote endpoint
                                // makes the route reachable.
                                if (!reachable && !link.IsConnected() && link.Session.Disabled) {
                                    Link other;
                                    ChannelSession root = link.Session;
                                    if (root.Parent != null) root = root.Parent;
                                    List<ChannelSession> sessions = new List<ChannelSession>(){root};
                                    if (root.Aliases != null) sessions.AddRange(root.Aliases);
                                    foreach (ChannelSession session in sessions) if (!session.Disabled && session.Links.TryGetValue(link.RemoteEndPoint, out other) && other.IsConnected()) {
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
                                    if (link.Peer != null || !link.ConnectFailed() && link.Peer != null) this.SendProbe(link.Peer);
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
                                    close = this.ProbeNatAgent(link, false);
                                    checkedNat = true;
                                }
                            }
                        }
                    }
                }
                if (close) link.CompleteProbe();
                else if (!handled && !probedDtls && !probedLegacy && !checkedNat) {
                    link.SetIdle();
                    if (!expired) link.CompleteProbe();
                }
                link.HandshakeDone = false;
                return expired;
            }
        }

        /// <summary>
        /// Broadcasts the local member's keys as [beacon, keys] to the session's broadcast address
        /// on each configured beacon port. It needs beacon ports, an active session and a local
        /// member with at least one key.
        /// </summary>
        private void SendBeacon( ChannelSession session )
        {
            if (this.beaconPorts != null && session.IsActive() && this.localMember != null && this.localMember.Keys != null && this.localMember.Keys.Length != 0) {
                StringBuilder keys = new StringBuilder();
                AddressCandidate self = new AddressCandidate(this.localMember, null);
                self.AppendKeys(keys);
                DxComMessage beacon = new DxComMessage(DxComMessageType.Status);
                beacon.Action = "group";
                beacon.Params.Add("beacon");
                beacon.Params.Add(keys.ToString());
                foreach (int port in this.beaconPorts) session.Server.Submit(beacon, new IPEndPoint(session.BroadcastAddress, port));
            }
        }

        /// <summary>
        /// Uses a beacon from a source that has no connected link. Key parsing must succeed. For
        /// each key with a record that has members, only the record's first member is examined. An
        /// unknown source address is added to that member and formation scheduled. A known
        /// candidate that is neither responsive nor pending is marked stale and formation
        /// scheduled. Repeated matches still arm only one formation timer.
        /// </summary>
        private void HandleBeacon( DxComMessage message, IPEndPoint source, ChannelSession session )
        {
            if (message.Params.Count < 2) return;
            Link link;
            if (session.Links.TryGetValue(source, out link) && link.IsConnected()) return;
            byte[][] keys = AddressCandidate.ParseKeys(message.Params[1]);
            if (keys == null) return;
            KeyRecord record;
            foreach (byte[] key in keys) if (this.associationsByKey.TryGetValue(key, out record) && record.Members.Count > 0) {
                    Candidate match = null;
                    Member member = record.Members.First();
                    if (member.Candidates != null) {
                        foreach (Candidate candidate in member.Candidates) if (source.Equals(candidate.EndPoint)) {
                                match = candidate;
                                break;
                            }
                    }
                    if (match == null) {
                        this.ReconcileAddresses(member, new AddressEntry[]{new AddressEntry(source)}, false);
                        this.ScheduleFormation(GroupManager.MinProbeInterval);
                    } else if (!match.IsResponsive() && !match.IsPending()) {
                        this.MarkCandidateStale(match);
                        this.ScheduleFormation(GroupManager.MinProbeInterval);
                    }
                }
        }
    }
}
