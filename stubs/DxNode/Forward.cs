// Part of the DxEnterprise management node stand-in (see Program.cs): the vhost commands whose handlers the project
// holds in dxvhost (006's VhostWorker, DockerResource, FileShareResource, VirtualHostService) go to dxvhost, a local
// service of the node, over DxCom. --vhost/DXNODE_VHOST (host:port) names it; without it the node answers these itself
// where it can. dxcli's names for them map to dxvhost's (vhost-update-ex fans out to the five settings it carries;
// cluster-remove-vhost first stops the vhost here, as vhost stop does, so that its applications and addresses go).
// dxvhost edits DxVhost.xml in the same data folder (its DXE_CONFIG_DIR): the node saves its state before and
// reloads DxVhost.xml after.
// --cluster/DXNODE_CLUSTER (host:port) names dxcluster's listener (003's ClusterMonitorService), whose data folder
// the node shares: dxcli's node add and remove (and network set-network) change the member list of DxCluster.xml with
// the node's own checks, and the new list goes to the coordinator's dxcluster (the member DxCluster.xml marks so, at
// its address) as set-cluster-members (the <nodes> list, as the web admin sends it; the coordinator passes it on to the
// other nodes); get-alerts goes to this node's dxcluster as it is. The node then reads DxCluster.xml as dxcluster saved
// it. A node added takes the name and address that dxcli's target gives: this stand-in does not reach the new node's
// management service, so its passkey is not checked there. node join and resync do reach another node's management
// service (Commands.cs), over TLS at that node's address and this node's port. The node keeps a connection to
// dxcluster open for the alerts that it sends its clients, which go to the signed-in web admins.
using System.Net;
using System.Net.Sockets;
using System.Xml;
using ObtaLio;

namespace DxNode;

static class Forward
{
    public static IPEndPoint Vhost, Cluster, Node;

    delegate List<(string Command, List<string> Params)> Mapping(List<string> p);

    static Mapping Same(string command) => p => [(command, p)];

    static readonly Dictionary<string, Mapping> _map = new()
    {
        ["cluster-add-vhost"] = Same("add-vhost"),
        ["cluster-remove-vhost"] = p => [("stop-node", p.Take(1).ToList()), ("remove-vhost", p.Take(1).ToList())],
        ["vhost-update-ex"] = p => [("update-vhost", [Arg(p, 0), Arg(p, 2)]), ("update-vhost-vips", [Arg(p, 0), Arg(p, 1)]),
            ("set-failback", [Arg(p, 0), (Arg(p, 3) == "autofailback").ToString()]), ("set-vhost-priority", [Arg(p, 0), Arg(p, 4)]),
            ("set-vhost-ilbports", [Arg(p, 0), Arg(p, 5)])],
        ["vhost-start-node"] = p => [("start-node", p.Take(2).ToList())],
        ["vhost-stop-node"] = p => [("stop-node", p.Take(1).ToList())],
        ["vhost-set-docker-image"] = Same("set-docker-image"),
        ["cluster-enable-node"] = Same("enable-node"),
        ["cluster-disable-node"] = Same("disable-node"),
    };

    // dxvhost's own names, and the node commands whose cluster-side handler runs as well
    static readonly string[] _same = ["add-vhost", "remove-vhost", "update-vhost", "update-vhost-vips", "set-vhost-priority",
        "set-failback", "set-vhost-ilbports", "add-node", "remove-node", "start-node", "stop-node", "add-ip", "remove-ip",
        "enable-node", "disable-node", "freeze-node", "unfreeze-node", "freeze-vhost", "unfreeze-vhost", "set-docker-image",
        "update-share", "add-service-registry", "remove-service-registry", "add-docker", "add-service", "add-share",
        "start-docker", "stop-docker", "remove-docker", "start-service", "stop-service", "remove-service", "remove-share", "vhost-get-services"];
    static readonly HashSet<string> _both = ["freeze-node", "unfreeze-node", "cluster-enable-node", "cluster-disable-node"];

    static readonly HashSet<string> _cluster = ["export-cluster-members", "remove-cluster-members", "set-cluster-member-addresses", "set-cluster-members", "get-alerts"];

    static string Arg(List<string> p, int i) => i < p.Count ? p[i] : "";

    public static bool Handles(string action) => Vhost != null && (_map.ContainsKey(action) || _same.Contains(action)) || Cluster != null && _cluster.Contains(action);

    /// <summary>Runs the command on dxvhost (then the node's own handler where both act), or on dxcluster; the answer of the first failure, else of all.</summary>
    public static string Run(Session s, string action, List<string> p, Func<Session, List<string>, string> handler)
    {
        if (Cluster != null && _cluster.Contains(action))
        {
            if (action == "get-alerts")
                return string.Join(Environment.NewLine, Send(Cluster, [(action, p)], () => { }));
            var done = action == "export-cluster-members" ? AddMember(s, Arg(p, 0)) : handler(s, p);
            var nodes = s.State.Cluster.DocumentElement["nodes"].OuterXml;
            s.State.LoadCluster(); // dxcluster saves the new list
            Send(Coordinator(s.State.ClusterInfo) ?? Cluster, [("set-cluster-members", [nodes])], s.State.LoadCluster);
            return done;
        }
        var calls = (_map.TryGetValue(action, out var map) ? map : Same(action))(p);
        s.State.Save();
        var answers = Send(Vhost, calls, () => s.State.Vhost.Load(Path.Combine(s.State.Folder, "DxVhost.xml")));
        return _both.Contains(action) && handler != null ? handler(s, p) : string.Join(Environment.NewLine, answers);
    }

    // export-cluster-members TARGET "" PASSKEY ...: the node that TARGET (its host name or address) names.
    static string AddMember(Session s, string target)
    {
        var name = target.ToUpperInvariant();
        if (s.State.ClusterInfo.members.Any(m => m.name == name))
            throw new CommandResultException(1, $"{name} is a member of this cluster already.");
        s.State.Cluster.DocumentElement["nodes"].AppendChild(NodeState.Element(s.State.Cluster, "node", ("name", name), ("ip", target)));
        return $"{name} is added to the cluster.";
    }

    /// <summary>The coordinator's dxcluster listener: the first address of the member DxCluster.xml marks so, at the cluster port.</summary>
    public static IPEndPoint Coordinator(DxClusterInfo info)
    {
        var ep = info.members.FirstOrDefault(m => m.coordinator)?.all_addrs.FirstOrDefault(a => a.type == DxClusterInfo.BindingType.Address)?.ep;
        return ep == null ? null : new IPEndPoint(ep.Address, ep.Port != 0 ? ep.Port : info.udpport);
    }

    /// <summary>The cluster document of the management node at <paramref name="node"/>, signed in with the passkey.</summary>
    public static XmlDocument Members(IPEndPoint node, string passkey)
    {
        var doc = new XmlDocument();
        doc.LoadXml(Send(node, [("login", ["admin", passkey]), ("get-cluster-nodes", [])], () => { }, true).Last());
        return doc;
    }

    /// <summary>Sends the commands in turn (over TLS to another node's management service), reloading the file the
    /// program edits after each; the answers, or the first failure.</summary>
    public static List<string> Send(IPEndPoint to, List<(string Command, List<string> Params)> calls, Action reload, bool tls = false)
    {
        var answers = new List<string>();
        using (var sock = new Socket(to.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
        {
            sock.Connect(to);
            var ep = new DxComSocketEndpoint(sock) { ValidateCertificate = (_, _, _) => true }; // a node's key is not pinned here
            ep.StartAsync();
            if (tls)
                ep.StartTlsClient(30000);
            try
            {
                foreach (var (command, param) in calls)
                {
                    var msg = new DxComMessage(command, DxComMessageType.Command);
                    msg.Params.AddRange(param);
                    var ctx = new DxComCommandContext(msg);
                    ep.SubmitCommand(ctx);
                    ctx.Wait(600000);
                    var reply = ctx.GetResult() ?? throw new CommandResultException(1, $"{to} did not answer " + command);
                    reload();
                    if (reply.Status != 0)
                        throw new CommandResultException(reply);
                    answers.AddRange(reply.Params);
                }
            }
            finally
            {
                ep.Close();
            }
        }
        return answers;
    }

    /// <summary>The node's own connection to dxcluster, kept open (again after it drops): the alert changes that dxcluster
    /// sends its clients (Status messages "alert") go to the handler.</summary>
    public static void Listen(Action<DxComMessage> alert) => new Thread(() =>
    {
        for (;; Thread.Sleep(1000))
            try
            {
                using var sock = new Socket(Cluster.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                sock.Connect(Cluster);
                var ep = new DxComSocketEndpoint(sock);
                ep.StatusMessageReceived += (msg, _) => { if (msg.Action == "alert") alert(msg); };
                ep.SyncReceiveLoop();
            }
            catch (Exception) { } // dxcluster not (yet) listening
    }) { IsBackground = true }.Start();
}
