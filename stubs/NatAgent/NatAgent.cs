// Stand-in for the NAT matchmaking agent (natagent.example, UDP 7982), an outside server that is not part of this
// source. A DTLS listener on ObtaLio's DxComDtlsEndpoint with a self-signed certificate; each peer's status
// messages go to its Peer association: "na-report" is answered with "na-status" carrying the address and port the
// report came from, "disconnect" ends the peer's session. Registration (003 PeerGroupMember): "na-register" puts the
// peer in the group of its primary key id with its encrypted name (answered with "na-status" and, when asked, the
// group's other peers in "na-peers"); the group's other peers get "na-notify" of each join, change and leave
// ("na-unregister", "disconnect" or a lost session).
// Start: NatAgent [address [port]]   (default 127.0.0.1 7982; port 0 takes a free one; the bound endpoint is printed)
using System.Net;
using System.Security.Cryptography;
using ObtaLio;

namespace NatAgent;

class Peer : DxComDtlsAssociation
{
    public Peer(DxComDtlsEndpoint ep, IPEndPoint remote, int channel) : base(ep, remote, channel) { }

    protected override void StatusHandler(DxComMessage msg, bool from_server_assoc)
    {
        switch (msg.Action)
        {
            case "na-report":
                // [0] the report's generation, [1] the sender's endpoint as seen here, [2] agent name (up to 16 chars), [3] flags
                var status = new DxComMessage("na-status", DxComMessageType.Status) { CorrelationId = Agent.Id };
                status.Params.AddRange([msg.Params.Count > 0 ? msg.Params[0] : "0", RemoteAddress.ToString(), Agent.Name, "0"]);
                Submit(status, false);
                break;
            case "na-register":
                Register(msg);
                break;
            case "na-unregister":
                // [0] the generation, [1] the group address: answered with no generations (not registered)
                Agent.Leave(this);
                Submit(Status(msg.Params[0], ""), false);
                break;
            case "disconnect":
                Invalidate();
                break;
        }
    }

    protected override void Removed() => Agent.Leave(this);

    DxComMessage Status(string generation, string generations)
    {
        var status = new DxComMessage("na-status", DxComMessageType.Status);
        status.Params.AddRange([generation, RemoteAddress.ToString(), Agent.Name, "", generations]);
        return status;
    }

    // [0] the generation, [1] the group address, [2] the registration tag, [3..] "keyid|bits" per key (bit 2 the
    // primary key, 8 asks for the peer list); the attachments, when sent, are the names encrypted by each key.
    void Register(DxComMessage msg)
    {
        var keys = msg.Params.Skip(3).Select(e => e.Split('|')).ToList();
        int primary = keys.FindIndex(k => (int.Parse(k[1]) & 2) != 0);
        if (primary < 0)
            return;
        Guid group = Guid.Parse(keys[primary][0]);
        byte[] name = msg.Attachments != null && msg.Attachments.Count > primary ? msg.Attachments[primary] : null;
        uint generation = Agent.Join(this, group, name);
        Submit(Status(msg.Params[0], string.Join(",", keys.Select(_ => generation))), false);
        if ((int.Parse(keys[primary][1]) & 8) != 0)
        {
            var peers = new DxComMessage("na-peers", DxComMessageType.Status) { Attachments = new List<byte[]>() };
            peers.Params.AddRange([msg.Params[0], "1", generation.ToString(), "0", "0"]);
            foreach (var (peer, blob) in Agent.Peers(group, this))
            {
                peers.Params.Add(peer.RemoteAddress.ToString());
                peers.Attachments.Add(blob);
            }
            peers.Params[3] = peers.Attachments.Count.ToString();
            Submit(peers, false);
        }
    }
}

/// <summary>
/// A group of registered peers: those that registered the same primary key id, with their encrypted names.
/// </summary>
class Group
{
    public uint Generation;
    public readonly Dictionary<Peer, byte[]> Members = new();
}

static class Agent
{
    public const string Name = "natagent-stub";
    public static readonly Guid Id = Guid.NewGuid();
    static readonly Dictionary<Guid, Group> groups = new();

    // Puts the peer in the group (or changes its name there) and tells the others; returns the group's generation.
    public static uint Join(Peer peer, Guid id, byte[] name)
    {
        lock (groups)
        {
            if (!groups.TryGetValue(id, out Group group))
                groups.Add(id, group = new Group { Generation = 1 });
            bool known = group.Members.TryGetValue(peer, out byte[] old);
            if (name == null || (known && old.AsSpan().SequenceEqual(name)))
                return group.Generation;
            group.Members[peer] = name;
            Notify(id, group, peer, known ? 2 : 1, name);
            return group.Generation;
        }
    }

    public static void Leave(Peer peer)
    {
        lock (groups)
            foreach (var (id, group) in groups)
                if (group.Members.Remove(peer))
                    Notify(id, group, peer, 0, []);
    }

    public static List<(Peer, byte[])> Peers(Guid id, Peer asking)
    {
        lock (groups)
            return groups[id].Members.Where(m => m.Key != asking).Select(m => (m.Key, m.Value)).ToList();
    }

    // "na-notify": [0] group key id, [1] the previous generation, [2] the new one, then name and event (0 left,
    // 1 joined, 2 changed); the attachment is the peer's encrypted name.
    static void Notify(Guid id, Group group, Peer peer, int kind, byte[] name)
    {
        uint previous = group.Generation++;
        foreach (Peer other in group.Members.Keys.Where(p => p != peer))
        {
            var notify = new DxComMessage("na-notify", DxComMessageType.Status) { Attachments = [name] };
            notify.Params.AddRange([id.ToString(), previous.ToString(), group.Generation.ToString(), peer.RemoteAddress.ToString(), kind.ToString()]);
            other.Submit(notify, false);
        }
    }

    static void Main(string[] args)
    {
        var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
        int port = args.Length > 1 ? int.Parse(args[1]) : 7982;
        var cert = DxComSecurityContext.CreateSelfSignedCertificate("NatAgent", Name, RSA.Create(2048));
        var ep = DxComDtlsEndpoint.CreateListener(address, port, cipher: new DxComCipherConfig(cert), require_client_auth: false);
        ep.CreateAssociation = (e, remote, channel) => new Peer(e, remote, channel);
        Console.WriteLine("NatAgent listening on {0}", ep.LocalEndPoint);
        ep.SyncReceiveLoop();
    }
}
