// Part of the DxEnterprise management node stand-in (see Program.cs): dxcli's dxplus group (product DxPlus), over the
// <sqlags> of DxVhost.xml (DxVhostInfo.SqlAgRecord): a boosted availability group with one replica per cluster member,
// each tunnelled from its own port upwards. SQL Server is not reached: a replica's saved endpoint is the member's
// default mirroring endpoint (port 5022), which revert gives back.
using System.Net;
using System.Net.Sockets;
using ObtaLio;
using static DxNode.NodeState;

namespace DxNode;

static partial class Commands
{
    static readonly bool _dxplus = Add(new()
    {
        ["get-sqlags"] = (s, p) => Write(w => s.State.VhostInfo.WriteSqlAgsToXml(w, null)),
        ["get-sqlag-detail"] = (s, p) => { var (info, ag) = SqlAg(s, p); return Write(w => info.WriteRecordToXml(w, ag, null)); },
        ["boost-sqlag"] = BoostSqlAg,
        ["revert-sqlag"] = (s, p) =>
        {
            var (_, ag) = SqlAg(s, p);
            Remove(s.State.VhostContainer("sqlags"), "sqlag", ag.Name);
            return $"Availability group {ag.Name} is reverted to its saved endpoints: {string.Join(", ", ag.Replicas.Select(r => r.Endpoint_url))}.";
        },
    });

    // NODE INSTANCE AG LOGIN PASSWORD: NODE is the primary replica, so a cluster member.
    static (DxVhostInfo info, DxVhostInfo.SqlAgRecord ag) SqlAg(Session s, List<string> p)
    {
        s.State.Node(Arg(p, 0));
        var info = s.State.VhostInfo;
        return info.TryGetSqlAg(Arg(p, 2), out var ag) ? (info, ag) : throw Fail($"Availability group '{Arg(p, 2)}' is not boosted.");
    }

    // NODE INSTANCE AG LOGIN PASSWORD FIRST-PORT; 0: the node picks it, a port free on this machine.
    static string BoostSqlAg(Session s, List<string> p)
    {
        var primary = s.State.Node(Arg(p, 0)).GetAttribute("name");
        if (Arg(p, 3) == "" || Arg(p, 4) == "")
            throw Fail("Boosting needs the SQL Server login and password of the primary replica.");
        int port;
        if (Arg(p, 5) == "0")
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
        }
        else if (!Common.TryParsePort(Arg(p, 5), out port))
            throw Fail($"'{Arg(p, 5)}' is not a port.");
        var container = s.State.VhostContainer("sqlags");
        if (FindChild(container, "sqlag", Arg(p, 2)) != null)
            throw Fail($"Availability group '{Arg(p, 2)}' is boosted already.");
        var members = s.State.ClusterInfo.members.Select(m => m.name).OrderBy(n => n != primary).ToList();
        if (port + members.Count - 1 > 65535)
            throw Fail($"Ports from {port} do not leave one for each of {members.Count} replicas.");
        var ag = (System.Xml.XmlElement)container.AppendChild(Element(s.State.Vhost, "sqlag", ("name", Arg(p, 2).ToUpperInvariant()), ("description", $"{primary}\\{Arg(p, 1)}")));
        for (int i = 0; i < members.Count; i++)
            ag.AppendChild(Element(s.State.Vhost, "replica", ("replica_server_name", members[i]), ("endpoint_url", $"TCP://{members[i]}:5022"), ("tunnelport", (port + i).ToString())));
        return $"Availability group {ag.GetAttribute("name")} is boosted through {members.Count} tunnel(s) from port {port}.";
    }
}
