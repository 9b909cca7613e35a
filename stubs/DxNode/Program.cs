// Stand-in for the DxEnterprise management node: the service of a cluster node that dxcli (DxCom over TLS/TCP, port
// 7979) and the web admin talk to. That service commands the other machines of a cluster and is not part of this
// source. This plain stand-in, built on ObtaLio's DxCom classes, listens on 127.0.0.1, answers the sign-in (version
// probe, login, get-producttype, get-session, delete-session) and applies each command to the cluster's state, kept in
// XML files in its data folder (NodeState.cs) in the formats of ObtaLio's parsers; Commands.cs maps command names to
// their handlers. Licence activation is always refused.
// Settings (argument, else environment): --port/DXNODE_PORT (7979; 0 picks a free port), --data/DXNODE_DATA (folder
// of the state, ./dxnode-data), --name/DXNODE_NAME (this node's name, the host name), --passkey/DXNODE_PASSKEY (the
// cluster passkey written on the first start), --vhost/DXNODE_VHOST (host:port of dxvhost, Forward.cs),
// --cluster/DXNODE_CLUSTER (host:port of dxcluster's listener, Forward.cs; the data folder is then dxcluster's, and the
// node listens at dxcluster's address); the web admin's settings are in WebAdmin.cs.
using System.Net;
using System.Net.Sockets;
using ObtaLio;

namespace DxNode;

static class Program
{
    static string Setting(string[] args, string name, string env, string fallback)
    {
        int i = Array.IndexOf(args, "--" + name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(env) ?? fallback;
    }

    static void Main(string[] args)
    {
        var state = new NodeState(Setting(args, "data", "DXNODE_DATA", "dxnode-data"),
            Setting(args, "name", "DXNODE_NAME", Environment.MachineName), Setting(args, "passkey", "DXNODE_PASSKEY", null));
        var vhost = Setting(args, "vhost", "DXNODE_VHOST", null);
        Forward.Vhost = vhost == null ? null : IPEndPoint.Parse(vhost);
        var cluster = Setting(args, "cluster", "DXNODE_CLUSTER", null);
        Forward.Cluster = cluster == null ? null : IPEndPoint.Parse(cluster);
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(Forward.Cluster?.Address ?? IPAddress.Loopback, int.Parse(Setting(args, "port", "DXNODE_PORT", "7979"))));
        listener.Listen(16);
        Forward.Node = (IPEndPoint)listener.LocalEndPoint;
        Console.WriteLine($"DxNode {state.Name} listening on {listener.LocalEndPoint}, state in {state.Folder}");
        WebAdmin.Start(state, Setting(args, "web-port", "DXNODE_WEB_PORT", null), Setting(args, "webroot", "DXNODE_WEBROOT", null));
        for (;;)
        {
            var sock = listener.Accept();
            try { new Session(state, sock); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); sock.Dispose(); }
        }
    }
}

/// <summary>One client connection: TLS server endpoint, and who signed in on it.</summary>
class Session
{
    public readonly NodeState State;
    public string User, Cookie;

    public Session(NodeState state) => State = state;

    public Session(NodeState state, Socket sock) : this(state)
    {
        var ep = new DxComSocketEndpoint(sock, new DxComCipherConfig(state.Certificate));
        ep.CommandReceived += OnCommand;
        ep.PrepareStartTlsServer();
        ep.StartTlsServer();
        ep.StartAsync();
    }

    void OnCommand(DxComCommandContext cmd)
    {
        try
        {
            cmd.Complete(0, Commands.Run(this, cmd.msg.Action, cmd.msg.Params));
        }
        catch (CommandResultException e)
        {
            var r = e.GetResult();
            cmd.Complete(r.Status, r.Params.ToArray());
        }
        catch (Exception e)
        {
            cmd.Complete(1, e.Message);
        }
    }
}
