using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Cluster
{
    // The group manager's records: members, their addresses, the paths (links) to them over the local bindings,
    // the DTLS associations on those paths and the membership records the form packets carry.
    public sealed partial class GroupManager
    {
        internal delegate void BatchReadyHandler(List<Descriptor> closed, bool allClosed);

        internal enum ClientState
        {
            Inactive,
            Active
        }

        /// <summary>
        /// A member of the group as this node knows it.
        /// </summary>
        internal class Member
        {
            public string Name;
            public int SecurityLevel;       // 1, 2: legacy UDP packets; 3: DTLS with a known key
            public Candidate[] Candidates;  // the addresses known for the member
            public AddressEntry[] Addresses; // the configured addresses
            public Candidate ActiveCandidate;
            public NatRoute[] NatRoutes;
            public bool NatRoutesChanged;
            public byte[][] Keys;
            public byte[][] ConfiguredKeys;
            public bool IsConfigured;
            public bool InGroup;
            public bool IsJoined;
            public bool Acknowledged;       // answered the current form1 (the local member always has)
            public bool HoldsLead;
            public bool IsCoordinator;
            public bool NeedsReferral;
            public DtlsPeer Session;
            public MembershipPacket Form;
            public Queue<DxComMessage> PendingMessages = new Queue<DxComMessage>();
            public bool PeerFlag;
            public int Index = -1;
            public long Seniority;
            public List<Referral> Referrals;
            public int SequenceBase;
            private readonly GroupManager owner;

            public Member(string name, GroupManager owner)
            {
                Name = name;
                this.owner = owner;
            }

            public bool IsConnected() => Candidates != null && Candidates.Any(c => c.IsConnected());

            public bool IsReachable() => IsConnected() || (NatRoutes != null && NatRoutes.Any(r => r.IsConnected()));

            public bool IsRemovable() => !InGroup;

            public Candidate GetPreferredAddress()
            {
                if (ActiveCandidate != null)
                    return ActiveCandidate;
                if (Candidates == null)
                    return null;
                return Candidates.FirstOrDefault(c => c.IsConnected()) ?? Candidates.FirstOrDefault();
            }

            public Candidate FindAddress(IPEndPoint endPoint) => FindMemberAddress(this, endPoint);

            public bool MatchesAddresses(IEnumerable<AddressEntry> entries)
            {
                var endPoints = new HashSet<IPEndPoint>((entries ?? Enumerable.Empty<AddressEntry>()).Select(e => NormalizeEndPoint(e.EndPoint)));
                return endPoints.SetEquals((Candidates ?? new Candidate[0]).Select(c => c.EndPoint));
            }

            public bool ContainsAddresses(IEnumerable<AddressEntry> entries) => entries.All(e => FindAddress(e.EndPoint) != null);

            public static bool MatchesEndPoints(NatRoute[] routes, IPEndPoint[] endPoints)
            {
                var known = new HashSet<IPEndPoint>((routes ?? new NatRoute[0]).Select(r => r.EndPoint));
                return known.SetEquals(endPoints ?? new IPEndPoint[0]);
            }

            public override string ToString() => Name;
        }

        /// <summary>
        /// Something links lead to: a member's address, a NAT route or a NAT agent.
        /// </summary>
        internal abstract class Attachable
        {
            public IPEndPoint EndPoint;
            public Link[] Links;
            public bool IsFinished;

            public bool HasLinks() => Links != null && Links.Length > 0;

            public bool IsConnected() => Links != null && Links.Any(l => l.IsConnected() && (l.Target == null || l.Target == this));

            public bool IsResponsive() => Links != null && Links.Any(l => l.IsResponsive());

            public bool IsPending() => Links != null && Links.Any(l => l.IsPending());

            protected virtual bool Uses(ChannelSession session) => !session.IsMulticast && session.LocalEndPoint.AddressFamily == EndPoint.AddressFamily;

            /// <summary>
            /// Attaches the links to this endpoint over the bindings that can reach it, and drops the others.
            /// </summary>
            public bool Bind(ChannelSession[] bindings)
            {
                var links = new List<Link>();
                if (bindings != null)
                    foreach (ChannelSession session in bindings)
                        if (Uses(session))
                            links.Add(session.GetLink(EndPoint, this));
                bool changed = false;
                if (Links != null)
                    foreach (Link stale in Links.Where(l => !links.Contains(l)))
                    {
                        stale.RemoveTarget(this);
                        changed = true;
                    }
                changed |= Links == null || links.Count != Links.Length;
                Links = links.Count > 0 ? links.ToArray() : null;
                return changed;
            }

            public void Detach()
            {
                if (Links != null)
                    foreach (Link link in Links)
                        link.RemoveTarget(this);
                Links = null;
            }
        }

        internal class Candidate : Attachable
        {
            public Member Owner;
            public Link PrimaryLink;

            public Candidate(Member owner, IPEndPoint endPoint)
            {
                Owner = owner;
                EndPoint = NormalizeEndPoint(endPoint);
            }

            public Link CreateLink(ChannelSession session, IPEndPoint remote)
            {
                Link link = session.GetLink(NormalizeEndPoint(remote), this);
                if (Links == null || !Links.Contains(link))
                    Links = (Links ?? new Link[0]).Append(link).ToArray();
                return link;
            }

            public override string ToString() => Owner.Name + "/" + EndPoint;
        }

        /// <summary>
        /// An address of the local member: its one link is the binding on that address.
        /// </summary>
        internal class LocalMemberAddress : Candidate
        {
            public LocalMemberAddress(Member owner, IPEndPoint endPoint) : base(owner, endPoint)
            {
            }

            protected override bool Uses(ChannelSession session) => !session.IsMulticast && session.Parent == null && NormalizeEndPoint(session.LocalEndPoint).Equals(EndPoint);
        }

        /// <summary>
        /// An address under which members were seen behind a NAT.
        /// </summary>
        internal class NatRoute : Attachable
        {
            public List<Member> Candidates = new List<Member>();

            public NatRoute(IPEndPoint endPoint)
            {
                EndPoint = endPoint;
            }

            public void Update(ChannelSession[] bindings) => Bind(bindings);

            public void Close() => Detach();
        }

        /// <summary>
        /// A NAT matchmaking agent that the bindings reach.
        /// </summary>
        internal class NatAgent : Attachable
        {
            public NatAgent(IPEndPoint endPoint)
            {
                EndPoint = endPoint;
            }
        }

        /// <summary>
        /// The discovery or heartbeat links to the NAT agents.
        /// </summary>
        internal class LinkPair
        {
            public List<Link> Links = new List<Link>();

            public bool HasPending() => Links.Any(l => l.IsPending());
        }

        /// <summary>
        /// A local address the group manager listens on, with its DTLS endpoint and the links over it.
        /// </summary>
        internal class ChannelSession
        {
            public readonly GroupManager Owner;
            public IPEndPoint LocalEndPoint;
            public IPAddress BindAddress;   // the netmask of the peers it talks with
            public IPAddress GroupAddress;  // IPv6 multicast group
            public IPAddress[] JoinedGroups;
            public bool IsMulticast;
            public bool IsPlaceholder;
            public bool IsEnabled = true;
            public DxComDtlsEndpoint Server;
            public Dictionary<IPEndPoint, Link> Links = new Dictionary<IPEndPoint, Link>();
            public ChannelSession Parent;
            public ChannelSession[] Aliases;
            public int Index = -1;
            public Exception LastError;

            public ChannelSession(GroupManager owner)
            {
                Owner = owner;
            }

            public bool Disabled => !IsEnabled;

            public bool IsActive() => Server != null && !IsMulticast && IsEnabled;

            public bool Covers(ChannelSession other) => other == this || other.Parent == this ||
                (other.IsMulticast && other.LocalEndPoint.Port == LocalEndPoint.Port && other.LocalEndPoint.AddressFamily == LocalEndPoint.AddressFamily);

            public bool IsLocalSubnet(IPAddress address)
            {
                if (address.AddressFamily != LocalEndPoint.AddressFamily)
                    return false;
                if (BindAddress == null)
                    return true;
                byte[] local = LocalEndPoint.Address.GetAddressBytes(), remote = address.GetAddressBytes(), mask = BindAddress.GetAddressBytes();
                for (int i = 0; i < local.Length && i < mask.Length; i++)
                    if (((local[i] ^ remote[i]) & mask[i]) != 0)
                        return false;
                return true;
            }

            public IPAddress BroadcastAddress
            {
                get
                {
                    byte[] local = LocalEndPoint.Address.GetAddressBytes();
                    byte[] mask = (BindAddress ?? IPAddress.Any).GetAddressBytes();
                    for (int i = 0; i < local.Length && i < mask.Length; i++)
                        local[i] |= (byte)~mask[i];
                    return new IPAddress(local);
                }
            }

            /// <summary>
            /// The link to the remote endpoint over this binding, made when there is none yet.
            /// </summary>
            public Link GetLink(IPEndPoint remote, Attachable target)
            {
                if (!Links.TryGetValue(remote, out Link link))
                {
                    link = new Link(this, remote);
                    Links.Add(remote, link);
                }
                link.AddTarget(target);
                if (target is LocalMemberAddress)
                    link.Target = target;
                return link;
            }

            public override string ToString() => LocalEndPoint?.ToString();
        }

        internal class PingInfo
        {
            public bool SkipNext;
        }

        /// <summary>
        /// A path from a local binding to a remote endpoint. State: 0 nothing heard, 1 heard from the remote side,
        /// 2 both sides heard each other (connected).
        /// </summary>
        internal class Link
        {
            public readonly ChannelSession Session;
            public readonly IPEndPoint RemoteEndPoint;
            public Attachable Target;
            private readonly List<Attachable> targets = new List<Attachable>();
            public HashSet<Attachable> AllowedTargets;
            public DtlsPeer Peer;
            public int State;
            public bool NeedsProbe = true;
            public bool ProbeDue;
            public bool HandshakeDone;
            public bool Suspended;
            public int FailureCount;
            public object Relay;
            public PingInfo PingState;
            public IPEndPoint ObservedEndPoint;
            private bool failed, idle, closed;
            private DateTime lastHeard, probeStart = DateTime.UtcNow;

            public Link(ChannelSession session, IPEndPoint remote)
            {
                Session = session;
                RemoteEndPoint = remote;
            }

            private int Timeout => Session.Owner.ProbeTimeout;

            public void AddTarget(Attachable target)
            {
                if (!targets.Contains(target))
                    targets.Add(target);
                closed = false;
            }

            /// <summary>
            /// Detaches the target; a link that leads nowhere any more is closed and leaves its binding.
            /// </summary>
            public void RemoveTarget(Attachable target)
            {
                targets.Remove(target);
                if (Target == target)
                    Target = null;
                if (target is Candidate candidate && candidate.PrimaryLink == this)
                    candidate.PrimaryLink = null;
                if (targets.Count == 0)
                {
                    closed = true;
                    Session.Links.Remove(RemoteEndPoint);
                    Reconnect();
                }
            }

            public List<Attachable> GetTargets() => targets.ToList();

            public bool IsConnected() => State == 2;

            public bool IsResponsive() => State >= 1;

            public bool HasInbound() => Peer != null && Peer.PacketsReceived > 0;

            public bool IsOutboundOnly() => Relay != null;

            public bool HasFailed() => failed;

            public bool IsExpired() => State == 0 && (DateTime.UtcNow - probeStart).TotalMilliseconds > Timeout;

            public bool IsIdle() => idle;

            public bool IsClosed() => closed;

            public bool IsPending() => State == 0 && !failed && !idle;

            /// <summary>
            /// Checks the path against the timeout: a responsive path not heard from for that long drops, a path
            /// probed that long without an answer fails. True when the state changed.
            /// </summary>
            public bool ArmTimeout(int timeout)
            {
                DateTime now = DateTime.UtcNow;
                if (State > 0 && (now - lastHeard).TotalMilliseconds > timeout)
                {
                    State = 0;
                    FailureCount++;
                    probeStart = now;
                    NeedsProbe = true;
                    Reconnect();
                    return true;
                }
                if (State == 0 && !failed && (now - probeStart).TotalMilliseconds > timeout)
                {
                    failed = true;
                    FailureCount++;
                    return true;
                }
                return false;
            }

            public void MarkValid(Attachable target, int state)
            {
                if (target != null)
                {
                    AddTarget(target);
                    Target = target;
                    if (target is Candidate candidate && (candidate.PrimaryLink == null || !candidate.PrimaryLink.IsConnected()))
                        candidate.PrimaryLink = this;
                }
                State = Math.Max(State, state);
                lastHeard = DateTime.UtcNow;
                failed = idle = false;
                FailureCount = 0;
            }

            public void Touch() => lastHeard = DateTime.UtcNow;

            public void MarkFailed()
            {
                failed = true;
                State = 0;
            }

            public void ResetFailure()
            {
                failed = false;
                FailureCount = 0;
                probeStart = DateTime.UtcNow;
            }

            /// <summary>
            /// Starts probing the path again.
            /// </summary>
            public void Reset()
            {
                if (State < 2)
                    State = 0;
                failed = idle = false;
                NeedsProbe = true;
                probeStart = DateTime.UtcNow;
            }

            /// <summary>
            /// Ends the DTLS association (its removal detaches it); the next probe makes a new one.
            /// </summary>
            public void Reconnect()
            {
                Peer?.Abort();
            }

            public void Invalidate()
            {
                State = 0;
                Reconnect();
            }

            public void Notify(int value)
            {
                NeedsProbe = true;
                FailureCount = value;
            }

            public void SetIdle() => idle = true;

            public void BeginProbe() => ProbeDue = true;

            public void CompleteProbe()
            {
                ProbeDue = false;
                NeedsProbe = false;
            }

            public void SetObservedEndPoint(IPEndPoint endPoint) => ObservedEndPoint = endPoint;

            public void AttachPeer(DtlsPeer peer)
            {
                if (Peer != null && Peer != peer)
                    Peer.Link = null;
                Peer = peer;
                peer.Link = this;
            }

            /// <summary>
            /// Makes the DTLS association of the path if there is none; true when none could be made.
            /// </summary>
            public bool ConnectFailed()
            {
                if (Peer == null && Session.Server != null)
                {
                    var peer = Session.Server.GetAssociation(RemoteEndPoint, true, 0) as DtlsPeer;
                    if (peer != null)
                        AttachPeer(peer);
                }
                return Peer == null;
            }

            public void Send(DxComMessage message, bool connect)
            {
                if (Peer != null || (connect && !ConnectFailed()))
                    Peer.Send(message, connect, 0);
            }

            public void SendPlain(DxComMessage message)
            {
                Session.Server?.Submit(message, RemoteEndPoint);
            }

            public override string ToString() => Session + "->" + RemoteEndPoint;
        }

        /// <summary>
        /// The DTLS association with a group member over one binding.
        /// </summary>
        internal class DtlsPeer : DxComDtlsAssociation
        {
            private readonly GroupManager manager;
            public ChannelSession Session;
            public KeyRecord KeyInfo;
            public Member Member;
            public Link Link;
            public MessageSender Fragments;
            public readonly int LocalCookie = Random.Shared.Next(1, int.MaxValue);
            public int RemoteCookie;
            public bool Warned;
            public int RetryCount;

            public DtlsPeer(DxComDtlsEndpoint server, IPEndPoint endPoint, int kind, GroupManager manager) : base(server, endPoint, kind)
            {
                this.manager = manager;
            }

            public IPEndPoint GetRemoteEndPoint() => NormalizeEndPoint(RemoteAddress);

            public int GetSequence() => (int)PacketsReceived;

            public void Send(DxComMessage message, bool connect, int timeout) => Submit(message, connect, 0);

            public void Invalidate(bool server) => InvalidatePartial(server);

            public void Abort() => Invalidate();

            public void Close() => Disconnect();

            protected override bool ValidateCertificate(X509Certificate2 cert, X509Chain chain, bool client) => manager.VerifyPeerKey(this, cert, client);

            protected override void StateChanged(bool deactivated_context) => manager.OnDtlsCompleted(this, false);

            protected override void StatusHandler(DxComMessage msg, bool from_server_assoc) => manager.ProcessPacket(msg, this, from_server_assoc);

            protected override void Removed() => manager.DropPeer(this);
        }

        /// <summary>
        /// A DTLS association on the NAT heartbeat channel; its messages go to the heartbeat links.
        /// </summary>
        internal class UnicastPeer : DxComDtlsAssociation
        {
            public readonly LinkPair Pair;

            public UnicastPeer(DxComDtlsEndpoint server, IPEndPoint endPoint, int kind, LinkPair pair) : base(server, endPoint, kind)
            {
                Pair = pair;
            }

            protected override bool ValidateCertificate(X509Certificate2 cert, X509Chain chain, bool client) => true;
        }

        /// <summary>
        /// A DTLS association from a peer not yet known to be a member (channel 2, accepted while allowPending).
        /// </summary>
        internal class PendingAssociation : DxComDtlsAssociation
        {
            private readonly GroupManager manager;

            public PendingAssociation(GroupManager manager, DxComDtlsEndpoint server, IPEndPoint endPoint, int kind) : base(server, endPoint, kind)
            {
                this.manager = manager;
            }

            protected override bool ValidateCertificate(X509Certificate2 cert, X509Chain chain, bool client)
            {
                lock (manager.stateLock)
                    return cert != null && manager.associationsByKey.ContainsKey(DxComSecurityContext.GetPublicKeyHash(cert));
            }
        }

        /// <summary>
        /// A public key and the members and associations that present it.
        /// </summary>
        internal class KeyRecord
        {
            public readonly byte[] PublicKey;
            public readonly HashSet<Member> Members = new HashSet<Member>();
            public readonly HashSet<DtlsPeer> Peers = new HashSet<DtlsPeer>();

            public KeyRecord(byte[] key)
            {
                PublicKey = key;
            }

            public bool IsEmpty() => Members.Count == 0;
        }

        /// <summary>
        /// A configured group member: its name, addresses and keys.
        /// </summary>
        public class ClusterDefinition
        {
            public string Name;
            public List<IPEndPoint> Endpoints;
            public byte[][] Keys;
            public int[] Ports;

            public ClusterDefinition(string name, IEnumerable<IPEndPoint> endpoints, byte[][] keys)
            {
                Name = name;
                Endpoints = endpoints.ToList();
                Keys = keys;
            }
        }

        internal class AddressEntry
        {
            public IPEndPoint EndPoint;
            public int Rank;                // 2: the address packets were seen to come from

            public AddressEntry()
            {
            }

            public AddressEntry(IPEndPoint endPoint)
            {
                EndPoint = endPoint;
            }

            public bool IsStrong() => Rank >= 2;

            public override string ToString() => EndPoint.ToString();
        }

        /// <summary>
        /// A member as form packets and probes describe it. Format 3: "name|ep;ep|primary index|nat ep;…|key;…|flags"
        /// (flags: C coordinator), 2: the first three fields, 1: "name|primary ep".
        /// </summary>
        internal class AddressCandidate
        {
            public string Label;
            public AddressEntry[] Members;
            public AddressEntry PrimaryMember;
            public IPEndPoint[] NatAddresses;
            public byte[][] PublicKeys;
            public bool IsCoordinator;

            public AddressCandidate()
            {
            }

            public AddressCandidate(string text, int format)
            {
                Parse(text, format);
            }

            public AddressCandidate(Member member, Candidate primary)
            {
                Label = member.Name;
                Members = (member.Candidates ?? new Candidate[0]).Select(c => new AddressEntry(c.EndPoint)).ToArray();
                Candidate preferred = primary ?? member.GetPreferredAddress();
                PrimaryMember = preferred == null ? null : Members.FirstOrDefault(e => e.EndPoint.Equals(preferred.EndPoint));
                NatAddresses = member.NatRoutes?.Select(r => r.EndPoint).ToArray();
                PublicKeys = member.Keys;
                IsCoordinator = member.IsCoordinator;
            }

            public void Parse(string text, int format)
            {
                string[] fields = text.Split('|');
                Label = fields[0];
                if (format == 1)
                {
                    Members = new[] { new AddressEntry(ParseEndPoint(fields[1])) };
                    return;
                }
                Members = fields[1].Length == 0 ? new AddressEntry[0] : fields[1].Split(';').Select(e => new AddressEntry(ParseEndPoint(e))).ToArray();
                if (int.TryParse(fields[2], out int primary) && primary >= 0 && primary < Members.Length)
                    PrimaryMember = Members[primary];
                if (format < 3 || fields.Length < 6)
                    return;
                NatAddresses = fields[3].Length == 0 ? null : fields[3].Split(';').Select(ParseEndPoint).ToArray();
                PublicKeys = ParseKeys(fields[4]);
                IsCoordinator = fields[5].Contains('C');
            }

            private static IPEndPoint ParseEndPoint(string text)
            {
                if (!Common.TryParseIPEndPoint(text, out IPEndPoint endPoint, 0))
                    throw new FormatException("Invalid address " + text);
                return NormalizeEndPoint(endPoint);
            }

            public static byte[][] ParseKeys(string text)
            {
                if (string.IsNullOrEmpty(text))
                    return null;
                try
                {
                    return text.Split(';').Select(Convert.FromBase64String).ToArray();
                }
                catch (FormatException)
                {
                    return null;
                }
            }

            public void AppendKeys(StringBuilder builder)
            {
                if (PublicKeys != null)
                    builder.Append(string.Join(";", PublicKeys.Select(Convert.ToBase64String)));
            }

            public string ToFormattedString(int format)
            {
                if (format == 1)
                    return Label + "|" + (PrimaryMember ?? Members.FirstOrDefault())?.EndPoint;
                var builder = new StringBuilder();
                builder.Append(Label).Append('|').Append(string.Join(";", Members.Select(e => e.EndPoint)));
                builder.Append('|').Append(PrimaryMember == null ? -1 : Array.IndexOf(Members, PrimaryMember));
                if (format >= 3)
                {
                    builder.Append('|').Append(NatAddresses == null ? "" : string.Join(";", NatAddresses.Select(e => e.ToString())));
                    builder.Append('|');
                    AppendKeys(builder);
                    builder.Append('|').Append(IsCoordinator ? "C" : "");
                }
                return builder.ToString();
            }

            public string ToPayload(int format) => ToFormattedString(format);

            public override string ToString() => ToFormattedString(2);
        }

        /// <summary>
        /// A membership packet: form1 (proposal), form2 (acceptance), form3 (the group and its coordinator), xfer
        /// (known members).
        /// </summary>
        internal class MembershipPacket
        {
            public string GroupName;
            public int Generation;
            public long Sequence;
            public List<AddressCandidate> Records = new List<AddressCandidate>();
            public DxComMessage Payload;
            public MessageSender Source;

            public override string ToString() => GroupName + " " + Generation + ": " + string.Join(",", Records.Select(r => r.Label));
        }

        /// <summary>
        /// Splits a message too large for one datagram into "frag" messages, and joins them again.
        /// </summary>
        internal class MessageSender
        {
            public List<DxComMessage> Messages = new List<DxComMessage>();
            private Guid id;
            private string[] parts;

            public static MessageSender Create(DxComMessage message, object context, int maxSize)
            {
                var sender = new MessageSender();
                string xml = message.ToXml(true);
                if (xml.Length <= maxSize)
                {
                    sender.Messages.Add(message);
                    return sender;
                }
                var id = Guid.NewGuid().ToString();
                int count = (xml.Length + maxSize - 1) / maxSize;
                for (int i = 0; i < count; i++)
                {
                    var fragment = new DxComMessage("frag", DxComMessageType.Status);
                    fragment.Params.AddRange(new[] { id, i.ToString(), count.ToString(), xml.Substring(i * maxSize, Math.Min(maxSize, xml.Length - i * maxSize)) });
                    sender.Messages.Add(fragment);
                }
                return sender;
            }

            /// <summary>
            /// Takes a fragment; returns the whole message once all its fragments are in.
            /// </summary>
            public DxComMessage Reassemble(DxComMessage fragment)
            {
                if (fragment.Params.Count < 4 || !Guid.TryParse(fragment.Params[0], out Guid fragmentId) ||
                    !int.TryParse(fragment.Params[1], out int index) || !int.TryParse(fragment.Params[2], out int count) || index < 0 || index >= count)
                    return null;
                if (fragmentId != id || parts == null || parts.Length != count)
                {
                    id = fragmentId;
                    parts = new string[count];
                }
                parts[index] = fragment.Params[3];
                if (parts.Any(p => p == null))
                    return null;
                string xml = string.Concat(parts);
                parts = null;
                return DxComMessage.FromXmlString(xml, DxComMessageType.Status);
            }
        }

        internal class Referral
        {
            public string MemberName;
            public IPEndPoint EndPoint;
        }

        internal class Descriptor
        {
            public IPEndPoint EndPoint;
            public string Error;
        }

        /// <summary>
        /// A member of the group as the cluster sees it.
        /// </summary>
        internal class PeerInfo
        {
            public string Name;
            public IPEndPoint EndPoint;
            public bool IsCoordinator;
        }

        internal class EndPointComparer : IComparer<IPEndPoint>
        {
            public static readonly EndPointComparer Instance = new EndPointComparer();

            public int Compare(IPEndPoint a, IPEndPoint b) => string.CompareOrdinal(a.ToString(), b.ToString());
        }

        private sealed class ByteArrayComparer : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] a, byte[] b) => a == b || (a != null && b != null && a.AsSpan().SequenceEqual(b));

            public int GetHashCode(byte[] key) => key.Length == 0 ? 0 : (int)AppFiles.Fnv1a(key, 0, key.Length);
        }
    }
}
