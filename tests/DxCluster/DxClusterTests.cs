using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using AlertSync;
using ObtaLio;
using Tests.DxNode;
using Xunit;

namespace Tests.DxCluster;

public class DxClusterTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("dxcluster").FullName;
    readonly List<Process> _started = new();

    public void Dispose()
    {
        foreach (var p in _started)
            if (!p.HasExited) { p.Kill(); p.WaitForExit(); }
        Directory.Delete(_dir, true);
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    readonly Dictionary<Process, List<string>> _output = new();

    // dxcluster run-service -f in dir (node name: DXE_NODE_NAME, else the host name); its output is collected.
    Process StartNode(string dir, string name = null)
    {
        var psi = DxNodeRun.Dotnet("dxcluster.dll", "run-service", "-f");
        psi.Environment["DXE_CONFIG_DIR"] = dir;
        if (name != null)
            psi.Environment["DXE_NODE_NAME"] = name;
        psi.Environment.Remove("DBUS_SYSTEM_BUS_ADDRESS");
        var lines = new List<string>();
        var p = Process.Start(psi)!;
        _started.Add(p);
        _output[p] = lines;
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    static bool Eventually(Func<bool> condition, int seconds = 10)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(100))
            if (condition())
                return true;
        return condition();
    }

    bool Logged(Process p, string text) => Eventually(() => { lock (_output[p]) return _output[p].Any(l => l.Contains(text)); });

    // One node on 127.0.0.1 from DxCluster.xml in the work directory; returns the process and its DxCom endpoint.
    (Process, IPEndPoint) RunNode()
    {
        int port = FreePort();
        File.WriteAllText(Path.Combine(_dir, "DxCluster.xml"),
            $"<cluster><nodes><node name=\"{Dns.GetHostName()}\" ip=\"127.0.0.1\"/></nodes><udpport>{port}</udpport>" +
            "<secret>s3cret</secret><clusterid>6f9619ff-8b86-d011-b42d-00c04fc964ff</clusterid></cluster>");
        var p = StartNode(_dir);
        Assert.True(Logged(p, $"listening on 127.0.0.1:{port}"));
        return (p, new IPEndPoint(IPAddress.Loopback, port));
    }

    static DxComSocketEndpoint Connect(IPEndPoint ep)
    {
        var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        sock.Connect(ep);
        var client = new DxComSocketEndpoint(sock);
        client.StartAsync();
        return client;
    }

    [Fact]
    public void RunServiceServesUntilSigterm()
    {
        var (p, ep) = RunNode();
        using (var client = Connect(ep))
        {
            var ctx = new DxComCommandContext(new DxComMessage("no-such-command", DxComMessageType.Command));
            client.SubmitCommand(ctx);
            ctx.Wait(5000);
            Assert.Equal(1, ctx.final_response.Status);
        }
        Process.Start("kill", ["-TERM", p.Id.ToString()]).WaitForExit();
        Assert.True(p.WaitForExit(10000));
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, string.Join("\n", _output[p]));
        Assert.Contains(_output[p], l => l.Contains("Stopped"));
    }

    // dxcli's cluster alerts get, through the stand-in node (stubs/DxNode) on the node's work directory with --cluster.
    [Fact]
    public void AdminClientGetsTheAlertsALocalServiceRaised()
    {
        var (_, ep) = RunNode();
        using var admin = Connect(ep); // a client of dxcluster is sent each alert change
        var changes = new System.Collections.Concurrent.BlockingCollection<DxComMessage>();
        admin.StatusMessageReceived += (msg, _) => changes.Add(msg);
        using var service = Connect(ep);
        service.Submit(new AlertMessage("DiskFull", "node1", "raised", 3, "/var is full", DateTime.Now));
        using var node = new DxNodeRun(_dir, Dns.GetHostName(), ["--cluster", ep.ToString()]);
        node.Login();
        string alerts = "";
        for (int i = 0; i < 50 && !alerts.Contains("DiskFull"); i++, Thread.Sleep(100))
            alerts = node.Run("cluster", "alerts", "get", "-o", "xml").output;
        var xd = new XmlDocument();
        xd.LoadXml(alerts);
        var alert = (XmlElement)xd.SelectSingleNode("/alerts/alert");
        Assert.Equal("DiskFull", alert.FirstChild.Value);
        Assert.Equal("node1", alert["host"].InnerText);
        Assert.Equal("/var is full", alert["info"].InnerText);

        Assert.True(changes.TryTake(out var raised, 10000));
        Assert.Equal(("alert", "DiskFull", "3"), (raised.Action, raised.Params[0], raised.Params[3]));
        service.Close(); // the raiser leaves: its alert is cleared
        Assert.True(changes.TryTake(out var cleared, 10000));
        Assert.Equal(("DiskFull", "0"), (cleared.Params[0], cleared.Params[3]));
    }

    [Fact]
    public void SetClusterMembersSavesAndAppliesTheNewMemberList()
    {
        var (_, ep) = RunNode();
        using var admin = Connect(ep);
        string host = Dns.GetHostName();
        var ctx = new DxComCommandContext(new DxComMessage("set-cluster-members", DxComMessageType.Command) { Params = {
            $"<cluster><nodes><node name=\"{host}\" ip=\"127.0.0.1\"/><node name=\"peer2\" ip=\"127.0.0.2,\"/></nodes></cluster>" } }); // an empty address entry is skipped
        admin.SubmitCommand(ctx);
        ctx.Wait(10000);
        Assert.Equal(0, ctx.final_response.Status);
        Assert.Equal("Cluster members set", ctx.final_response.Params[0]);
        var xd = LoadConfig(_dir);
        Assert.Equal(new[] { host.ToUpper(), "PEER2" }, xd.SelectNodes("/cluster/nodes/node").Cast<XmlElement>().Select(n => n.GetAttribute("name")));
        Assert.Equal("127.0.0.2", ((XmlElement)xd.SelectSingleNode("/cluster/nodes/node[@name='PEER2']")).GetAttribute("ip"));
        Assert.Equal("1", xd.SelectSingleNode("/cluster/seq").InnerText);
        Assert.Equal("s3cret", xd.SelectSingleNode("/cluster/secret").InnerText);

        // Without the local node: it leaves, keeping a standalone configuration with a new cluster id.
        ctx = new DxComCommandContext(new DxComMessage("set-cluster-members", DxComMessageType.Command) { Params = {
            "<cluster><nodes><node name=\"peer2\" ip=\"127.0.0.2\"/></nodes></cluster>" } });
        admin.SubmitCommand(ctx);
        ctx.Wait(10000);
        Assert.Equal("Local node removed from cluster", ctx.final_response.Params[0]);
        xd = LoadConfig(_dir);
        Assert.Single(xd.SelectNodes("/cluster/nodes/node"));
        Assert.NotEqual("6f9619ff-8b86-d011-b42d-00c04fc964ff", xd.SelectSingleNode("/cluster/clusterid").InnerText);
    }

    // Two nodes (own work directories, named by DXE_NODE_NAME) register with the stand-in NAT agent under the
    // cluster's natsecret: each learns the other, and the first sees the second leave when it stops.
    [Fact]
    public void NodesRegisteredWithTheNatAgentFindEachOther()
    {
        var agent = Process.Start(DxNodeRun.Dotnet("NatAgent.dll", "127.0.0.1", "0"))!;
        _started.Add(agent);
        string agentEndPoint = agent.StandardOutput.ReadLine()!.Split(' ').Last();
        int port = FreePort();
        Process Start(string name)
        {
            string dir = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
            File.WriteAllText(Path.Combine(dir, "DxCluster.xml"),
                $"<cluster><nodes><node name=\"nodea\" ip=\"127.0.0.1\"/><node name=\"nodeb\" ip=\"127.0.0.2\"/></nodes><udpport>{port}</udpport>" +
                "<secret>s3cret</secret><clusterid>6f9619ff-8b86-d011-b42d-00c04fc964ff</clusterid><natsecret>AAECAwQFBgcICQoLDA0ODw==</natsecret>" +
                $"<globalsettings><setting name=\"nat.enabled\" value=\"true\"/><setting name=\"nat.agent\" value=\"{agentEndPoint}\"/></globalsettings></cluster>");
            return StartNode(dir, name);
        }

        var a = Start("nodea");
        Assert.True(Logged(a, "Registered"));
        var b = Start("nodeb");
        Assert.True(Logged(b, "NAT peer NODEA at 127.0.0.1:"));
        Assert.True(Logged(a, "NAT peer NODEB at 127.0.0.2:"));
        Process.Start("kill", ["-TERM", b.Id.ToString()]).WaitForExit();
        Assert.True(Logged(a, "left"));
    }

    // Each node's DxCluster.xml: node name -> status ("Active" or "") and role.
    static Dictionary<string, (string, string)> NodeStatus(string dir) => LoadConfig(dir).SelectNodes("/cluster/nodes/node").Cast<XmlElement>()
        .ToDictionary(n => n.GetAttribute("name"), n => (n.GetAttribute("status"), n.GetAttribute("role")));

    // DxCluster.xml, which the node rewrites as the group changes.
    static XmlDocument LoadConfig(string dir)
    {
        for (int attempt = 0; ; attempt++)
            try
            {
                var xd = new XmlDocument();
                xd.Load(Path.Combine(dir, "DxCluster.xml"));
                return xd;
            }
            catch (Exception) when (attempt < 20) // being written
            {
                Thread.Sleep(50);
            }
    }

    // The node and dxcluster share DxCluster.xml: a reader waits while the writer holds the lock, and a writer times out
    // while it is read.
    [Fact]
    public void ConfigReaderWaitsForTheWriterLock()
    {
        string path = Path.Combine(_dir, "DxCluster.xml");
        File.WriteAllText(path, "<cluster />");
        var writer = ObtaLio.Common.OpenConfigFile(path, FileMode.Open, true, 0);
        var reader = Task.Run(() => ObtaLio.Common.OpenConfigFile(path, FileMode.Open, false, 10000));
        Thread.Sleep(300);
        Assert.False(reader.IsCompleted);
        writer.Dispose();
        using var stream = reader.Result;
        Assert.Throws<TimeoutException>(() => ObtaLio.Common.OpenConfigFile(path, FileMode.Open, true, 100));
    }

    // NODEn's work directory with DxCluster.xml listing the named nodes (at 127.0.0.n), all at one port, beacons off,
    // short ping timeout.
    Dictionary<string, string> Dirs(int port, params string[][] members)
    {
        var dirs = new Dictionary<string, string>();
        foreach (var names in members)
            foreach (string name in names)
            {
                dirs[name] = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
                File.WriteAllText(Path.Combine(dirs[name], "DxCluster.xml"),
                    "<cluster><nodes>" + string.Concat(names.Select(n => $"<node name=\"{n}\" ip=\"127.0.0.{n[^1]}\"/>")) + $"</nodes><udpport>{port}</udpport>" +
                    "<secret>s3cret</secret><clusterid>6f9619ff-8b86-d011-b42d-00c04fc964ff</clusterid><globalsettings>" +
                    "<setting name=\"beacons.enabled\" value=\"false\"/><setting name=\"timeout.ping\" value=\"2\"/><setting name=\"timeout.form\" value=\"3\"/></globalsettings></cluster>");
            }
        return dirs;
    }

    // Each member's configuration shows the members active, the others not, and the same one coordinator.
    static bool Formed(Dictionary<string, string> dirs, params string[] members) => members.All(m =>
    {
        var status = NodeStatus(dirs[m]);
        return members.All(n => status[n].Item1 == "Active") && status.Keys.Except(members).All(n => status[n].Item1 == "") &&
            status.Values.Count(v => v.Item2 == "coordinator") == 1 &&
            status.First(v => v.Value.Item2 == "coordinator").Key == NodeStatus(dirs[members[0]]).First(v => v.Value.Item2 == "coordinator").Key;
    });

    // Three nodes on 127.0.0.1/.2/.3 (own work directories) form one group over DTLS: each node's configuration shows
    // the three active and the same coordinator. A node that stops is seen by the others and rejoins when it starts
    // again; a member list set through a node that does not coordinate reaches all three.
    [Fact]
    public void ThreeNodesFormOneGroup()
    {
        int port = FreePort();
        var dirs = Dirs(port, ["NODE1", "NODE2", "NODE3"]);
        var nodes = dirs.ToDictionary(d => d.Key, d => StartNode(d.Value, d.Key));
        bool Formed(params string[] members) => DxClusterTests.Formed(dirs, members);
        Assert.True(Eventually(() => Formed("NODE1", "NODE2", "NODE3"), 30));

        Process.Start("kill", ["-KILL", nodes["NODE3"].Id.ToString()]).WaitForExit();
        Assert.True(Eventually(() => Formed("NODE1", "NODE2"), 30));
        nodes["NODE3"] = StartNode(dirs["NODE3"], "NODE3");
        Assert.True(Eventually(() => Formed("NODE1", "NODE2", "NODE3"), 30));

        // dxcli's node add, network set-network and remove through the stand-in node on a follower's work directory
        string follower = NodeStatus(dirs["NODE1"]).First(v => v.Value.Item2 != "coordinator").Key;
        using var node = new DxNodeRun(dirs[follower], follower, ["--cluster", $"127.0.0.{follower[^1]}:{port}"]);
        node.Login();
        bool Members(string dir, params string[] members) => NodeStatus(dir).Keys.OrderBy(n => n).SequenceEqual(members);
        foreach (var (command, done) in new (string[], Func<string, bool>)[] {
            (["add", "-t", "node4", "-p", "s3cret", "-y"], d => Members(d, "NODE1", "NODE2", "NODE3", "NODE4")),
            (["network", "set-network", "-n", "node4", "--ip-address", "127.0.0.4"], d => LoadConfig(d).SelectSingleNode("//node[@name='NODE4']/@ip")?.Value == "127.0.0.4"),
            (["remove", "node4", "-y"], d => Members(d, "NODE1", "NODE2", "NODE3")) })
        {
            node.Ok("NODE4", ["node", .. command]);
            Assert.True(Eventually(() => dirs.Values.All(done)),
                follower + "\n" + string.Join("\n", nodes.Select(n => n.Key + ": " + string.Join(",", NodeStatus(dirs[n.Key]).Keys) + "\n" + string.Join("\n", _output[n.Value].TakeLast(40)))));
        }
        node.Refused("NODE9 is not a member of this cluster", "node", "remove", "node9", "-y");

        // A running member that is removed is told: it leaves, with a standalone configuration of itself under a new cluster id.
        string other = follower, coordinator = NodeStatus(dirs[follower]).First(v => v.Value.Item2 == "coordinator").Key,
            removed = dirs.Keys.First(n => n != coordinator && n != follower);
        node.Ok("Removed " + removed, "node", "remove", removed.ToLower(), "-y");
        Assert.True(Eventually(() => new[] { coordinator, other }.All(n => Members(dirs[n], new[] { coordinator, other }.Order().ToArray())) &&
            Members(dirs[removed], removed) &&
            LoadConfig(dirs[removed]).SelectSingleNode("/cluster/clusterid").InnerText != "6f9619ff-8b86-d011-b42d-00c04fc964ff"), string.Join("\n", _output[nodes[removed]].TakeLast(40)));
    }

    // dxcli's node join and resync through the stand-in nodes on NODE3 and on the coordinator of NODE1 and NODE2 (each
    // at its node's address, at one port): NODE3, alone with the cluster's secret, joins their group with the passkey
    // (a wrong one is refused); NODE2's addresses change while NODE3 is down, and resync takes them back onto NODE3.
    [Fact]
    public void NodeJoinsTheGroupAndResyncsTheCoordinatorsMemberList()
    {
        int port = FreePort();
        string admin = FreePort().ToString();
        var dirs = Dirs(port, ["NODE1", "NODE2"], ["NODE3"]);
        var nodes = dirs.ToDictionary(d => d.Key, d => StartNode(d.Value, d.Key));
        Assert.True(Eventually(() => Formed(dirs, "NODE1", "NODE2"), 30));
        string coordinator = NodeStatus(dirs["NODE1"]).First(v => v.Value.Item2 == "coordinator").Key;
        using var first = new DxNodeRun(dirs[coordinator], coordinator, ["--port", admin, "--cluster", $"127.0.0.{coordinator[^1]}:{port}"]);
        using var third = new DxNodeRun(dirs["NODE3"], "NODE3", ["--port", admin, "--cluster", $"127.0.0.3:{port}"]);
        first.Login();
        third.Login();

        third.Refused("Sign-in refused", "node", "join", "-t", $"127.0.0.{coordinator[^1]}", "-p", "wrong");
        third.Ok($"NODE3 joined the cluster of 127.0.0.{coordinator[^1]}: NODE1, NODE2, NODE3", "node", "join", "-t", $"127.0.0.{coordinator[^1]}", "-p", "s3cret");
        Assert.True(Eventually(() => Formed(dirs, "NODE1", "NODE2", "NODE3"), 30));

        string Addresses(string dir) => LoadConfig(dir).SelectSingleNode("//node[@name='NODE2']/@ip")?.Value;
        Process.Start("kill", ["-KILL", nodes["NODE3"].Id.ToString()]).WaitForExit();
        Assert.True(Eventually(() => Formed(dirs, "NODE1", "NODE2"), 30));
        first.Ok("Addresses of NODE2 are set", "node", "network", "set-network", "-n", "node2", "--ip-address", "127.0.0.2,{lo}");
        Assert.True(Eventually(() => Addresses(dirs["NODE1"]) + Addresses(dirs["NODE2"]) == "127.0.0.2,{lo}127.0.0.2,{lo}"));
        StartNode(dirs["NODE3"], "NODE3");
        Assert.True(Eventually(() => Formed(dirs, "NODE1", "NODE2", "NODE3"), 30));
        Assert.Equal("127.0.0.2", Addresses(dirs["NODE3"]));
        third.Ok($"NODE3 is resynchronized with the member list of {coordinator}", "node", "resync");
        Assert.Equal("127.0.0.2,{lo}", Addresses(dirs["NODE3"]));
    }

    [Fact]
    public void FormatXmlIndentsStdin()
    {
        string output = DxNodeRun.Run(DxNodeRun.Dotnet("dxcluster.dll", "format-xml"), "<a><b x=\"1\"/></a>").output;
        Assert.Contains("<a>\n  <b x=\"1\" />\n</a>", output);
    }

    [Fact]
    public void UnknownArgumentPrintsTheUsage()
    {
        string output = DxNodeRun.Run(DxNodeRun.Dotnet("dxcluster.dll", "--help")).output;
        Assert.StartsWith("Usage: dxcluster", output);
        Assert.Contains("run-service", output);
    }

    // run-service -u USER, started by root with its group 0 (as from a root shell): the service keeps none of root's groups.
    [Fact]
    public void RunServiceAsAUserDropsRootsGroups()
    {
        File.WriteAllText(Path.Combine(_dir, "DxCluster.xml"),
            $"<cluster><nodes><node name=\"{Dns.GetHostName()}\" ip=\"127.0.0.1\"/></nodes><udpport>{FreePort()}</udpport>" +
            "<secret>s3cret</secret><clusterid>6f9619ff-8b86-d011-b42d-00c04fc964ff</clusterid></cluster>");
        Process.Start("chmod", ["-R", "a+rwX", _dir]).WaitForExit();
        var psi = DxNodeRun.Dotnet("dxcluster.dll", "run-service", "-f", "-u", "nobody");
        psi.ArgumentList.Insert(0, psi.FileName);
        psi.ArgumentList.Insert(0, "--groups=0");
        psi.FileName = "setpriv";
        psi.Environment["DXE_CONFIG_DIR"] = _dir;
        psi.Environment.Remove("DBUS_SYSTEM_BUS_ADDRESS");
        var p = Process.Start(psi)!;
        _started.Add(p);
        string line;
        do line = p.StandardOutput.ReadLine(); while (line != null && !line.Contains("listening on"));
        Assert.NotNull(line);
        string groups = File.ReadLines($"/proc/{p.Id}/status").First(l => l.StartsWith("Groups:"));
        Assert.DoesNotContain("0", groups.Split().Skip(1));
    }
}
