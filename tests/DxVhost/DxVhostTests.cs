using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using ObtaLio;
using Tests.DxNode;
using Xunit;

namespace Tests.DxVhost;

// dxcli's vhost commands against the stand-in node (stubs/DxNode), which forwards them to dxvhost; both share the data
// folder (the node's --data, dxvhost's DXE_CONFIG_DIR), both listen on free 127.0.0.1 ports and are ended by process id.
// docker is the stand-in stubs/bin/docker, first on PATH, with its state in the test's folder.
public class DxVhostTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("dxvhost").FullName;
    readonly Process _dxvhost;
    readonly DxNodeRun _node;
    readonly IPEndPoint _vhost;

    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/bin"));
    string Data => Path.Combine(_dir, "data");

    public DxVhostTests()
    {
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "DxVhost.xml"),
            "<rss><globalsettings><setting name=\"timeout.docker\" value=\"0\" /><setting name=\"delay.stopnode\" value=\"0\" /></globalsettings></rss>");
        _dxvhost = Process.Start(Env(DxNodeRun.Dotnet("dxvhost.dll", "run-service", "-f")))!;
        _vhost = IPEndPoint.Parse(_dxvhost.StandardOutput.ReadLine()!.Split(' ').Last());
        new Thread(() => _dxvhost.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        _node = new DxNodeRun(Data, "node1", ["--vhost", _vhost.ToString()], psi => Env(psi));
        _node.Login();
    }

    public void Dispose()
    {
        _node.Dispose();
        _dxvhost.Kill();
        _dxvhost.WaitForExit();
        Directory.Delete(_dir, true);
    }

    // dxvhost, the node and dxcli: docker is the stand-in, dxvhost's configuration the node's data folder.
    ProcessStartInfo Env(ProcessStartInfo psi)
    {
        psi.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["DOCKER_STUB_STATE"] = Path.Combine(_dir, "docker");
        psi.Environment["DXE_CONFIG_DIR"] = Data;
        psi.Environment["DXE_NODE_NAME"] = "node1";
        psi.Environment["DXVHOST_PORT"] = "0";
        psi.Environment["DXE_LOG_DIR"] = _dir;
        psi.Environment.Remove("DBUS_SYSTEM_BUS_ADDRESS"); // another test's private bus; these run without systemd
        return psi;
    }

    static string Exec(string file, params string[] args) => DxNodeRun.Run(new ProcessStartInfo(file, args)).output;

    string Docker(params string[] args) =>
        DxNodeRun.Run(new ProcessStartInfo(Path.Combine(Stubs, "docker"), args) { Environment = { ["DOCKER_STUB_STATE"] = Path.Combine(_dir, "docker") } }).output;

    XmlElement Vhost(string name)
    {
        var (rc, output) = _node.Run("vhost", "get", "-o", "Xml");
        Assert.True(rc == 0, output);
        var doc = new XmlDocument();
        doc.LoadXml(output);
        return (XmlElement)doc.SelectSingleNode($"//vhost[@name='{name}']");
    }

    static string Members(XmlElement vhost) =>
        string.Join(",", vhost.SelectNodes("nodes/node").OfType<XmlElement>().Select(n => n.GetAttribute("name") + ":" + n.GetAttribute("status")));

    // A command straight to dxvhost over DxCom (add-ip and remove-ip have no dxcli command).
    DxComMessage Send(string command, params string[] args)
    {
        using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        sock.Connect(_vhost);
        var ep = new DxComSocketEndpoint(sock);
        ep.StartAsync();
        var msg = new DxComMessage(command, DxComMessageType.Command);
        msg.Params.AddRange(args);
        var ctx = new DxComCommandContext(msg);
        ep.SubmitCommand(ctx);
        ctx.Wait(60000);
        ep.Close();
        return ctx.GetResult();
    }

    [Fact]
    public void VhostCommandsEditTheVhostThroughDxvhost()
    {
        _node.Ok("AddVhost completed with status 0", "vhost", "add", "-V", "vh1", "-m", "node1,node2", "--ip", "192.0.2.200");
        _node.Refused("[VH1] already exists", "vhost", "add", "-V", "VH1", "-m", "node1");
        _node.Ok("UpdateVhost completed", "vhost", "update", "-V", "vh1", "-N", "node2", "--priority", "3", "--ip", "*192.0.2.201", "--autofailback", "--probe-port", "5022");
        var vh = Vhost("VH1");
        Assert.Equal("NODE2:,NODE1:", Members(vh));
        Assert.Equal(("3", "True", "*192.0.2.201", "5022"),
            (vh.GetAttribute("priority"), vh.GetAttribute("autofailback"), vh.SelectSingleNode("vip")!.InnerText, vh.SelectSingleNode("ilbport")!.InnerText));
        _node.Ok("AddNode completed with status 0", "vhost", "member", "add", "-n", "vh1", "-m", "node3");
        _node.Ok("RemoveNode completed with status 0", "vhost", "member", "remove", "-n", "vh1", "-m", "node2");
        Assert.Equal("NODE1:,NODE3:", Members(Vhost("VH1")));
        _node.Ok("NODE1 is disabled", "node", "disable", "node1", "-y");
        Assert.Equal("NODE1:Disabled,NODE3:", Members(Vhost("VH1")));
        _node.Refused("Node NODE1 is disabled for vhost VH1", "vhost", "start", "-V", "vh1", "-m", "node1", "-y");
        _node.Ok("NODE1 is enabled", "node", "enable", "node1");
        Assert.Equal("NODE1:,NODE3:", Members(Vhost("VH1")));
        var unknown = Send("start-node", "nope", "node1");
        Assert.Equal((1, "Vhost does not exist"), (unknown.Status, unknown.Params[0]));
        Assert.Equal("Invalid parameters: 2 expected", Send("update-vhost", "VH1").Params[0]); // the nodes are missing
        _node.Refused("Vhost VH1 must be active before it can be frozen", "vhost", "freeze", "VH1");
        _node.Ok("RemoveVhost completed with status 0", "vhost", "remove", "VH1", "-y");
        Assert.Null(Vhost("VH1"));
    }

    [Fact]
    public void StartedVhostHasItsAddressOnLoopbackAndItsContainerRunning()
    {
        // The vhost's network: a documentation subnet on lo whose other addresses go nowhere (a blackhole route).
        Exec("ip", "addr", "add", "198.51.100.1/24", "dev", "lo", "noprefixroute");
        Exec("ip", "route", "add", "blackhole", "198.51.100.0/24");
        try
        {
            Docker("pull", "nginx");
            Docker("pull", "httpd");
            _node.Ok("AddVhost completed", "vhost", "add", "-V", "vh1", "-m", "node1", "--ip", "198.51.100.10");
            _node.Ok("Add docker completed with status 0", "vhost", "docker", "create", "-n", "web", "-V", "vh1", "--image", "nginx", "--", "-p", "8080:80");
            _node.Ok("StartNode completed with status 0", "vhost", "start", "-V", "vh1", "-m", "node1", "-y");
            Assert.Contains("198.51.100.10/24", Exec("ip", "-o", "addr", "show", "dev", "lo"));
            Assert.Contains("WEB nginx running", Docker("ps"));
            Assert.Equal("NODE1:Active", Members(Vhost("VH1")));

            _node.Ok("SetDockerImage completed with status 0", "vhost", "docker", "set-image", "-V", "vh1", "-n", "web", "--image", "httpd");
            Assert.Contains("WEB httpd running", Docker("ps"));
            Assert.Equal("httpd", Vhost("VH1").SelectSingleNode("docker/@image")!.Value);

            _node.Ok("FreezeVhost completed with status 0", "vhost", "freeze", "vh1");
            Assert.Equal("NODE1:Frozen", Members(Vhost("VH1")));
            _node.Refused("Vhost VH1 is frozen", "vhost", "remove", "VH1", "-y");
            _node.Ok("UnfreezeVhost completed with status 0", "vhost", "unfreeze", "vh1");

            _node.Ok("StopNode completed with status 0", "vhost", "remove", "VH1", "-y"); // stopped here, then removed
            Assert.DoesNotContain("198.51.100.10", Exec("ip", "-o", "addr", "show", "dev", "lo"));
            Assert.Equal("", Docker("ps", "-a"));
            Assert.Null(Vhost("VH1"));

            Assert.Equal(0, Send("add-ip", "198.51.100.11").Status);
            Assert.Contains("198.51.100.11/24", Exec("ip", "-o", "addr", "show", "dev", "lo"));
            Assert.Equal(0, Send("remove-ip", "198.51.100.11").Status);
            Assert.DoesNotContain("198.51.100.11", Exec("ip", "-o", "addr", "show", "dev", "lo"));
        }
        finally
        {
            Exec("ip", "addr", "del", "198.51.100.10/24", "dev", "lo");
            Exec("ip", "addr", "del", "198.51.100.11/24", "dev", "lo");
            Exec("ip", "route", "del", "blackhole", "198.51.100.0/24");
            Exec("ip", "addr", "del", "198.51.100.1/24", "dev", "lo");
        }
    }

    [Fact]
    public void DockerOfAStartedVhostIsStoppedStartedAndDeleted()
    {
        Docker("pull", "nginx");
        _node.Ok("AddVhost completed", "vhost", "add", "-V", "vh1", "-m", "node1");
        _node.Ok("Add docker completed with status 0", "vhost", "docker", "create", "-n", "web", "-V", "vh1", "--image", "nginx", "--", "-p", "8080:80");
        _node.Ok("StartNode completed with status 0", "vhost", "start", "-V", "vh1", "-m", "node1", "-y");
        _node.Ok("StopDocker completed with status 0", "vhost", "docker", "stop", "-n", "web", "-V", "vh1");
        Assert.Equal("", Docker("ps", "-a"));
        _node.Ok("StartDocker completed with status 0", "vhost", "docker", "start", "-n", "web", "-V", "vh1");
        Assert.Contains("WEB nginx running", Docker("ps"));
        Assert.Equal("docker nope does not exist in vhost VH1", Send("stop-docker", "VH1", "nope").Params[0]);
        _node.Ok("RemoveDocker completed with status 0", "vhost", "docker", "delete", "-n", "web", "-V", "vh1");
        Assert.Equal("", Docker("ps", "-a"));
        Assert.Null(Vhost("VH1").SelectSingleNode("docker"));
    }

    [Fact]
    public void EveryDockerOptionIsKeptAndRun()
    {
        // each value is sent encrypted; about every other cipher text holds a '+'
        string[] options = ["-p", "8080:80", .. Enumerable.Range(1, 10).SelectMany(i => new[] { "-e", $"V{i}={i}" })];
        Docker("pull", "nginx");
        _node.Ok("AddVhost completed", "vhost", "add", "-V", "vh1", "-m", "node1");
        _node.Ok("Add docker completed with status 0", ["vhost", "docker", "create", "-n", "web", "-V", "vh1", "--image", "nginx", "--", .. options]);
        var kept = Vhost("VH1").SelectNodes("docker/param").OfType<XmlElement>()
            .SelectMany(p => new[] { p.GetAttribute("name"), ObtaLio.Common.Decrypt(p.GetAttribute("value")) });
        Assert.Equal(options, kept);
        _node.Ok("StartNode completed with status 0", "vhost", "start", "-V", "vh1", "-m", "node1", "-y");
        Assert.Contains("WEB nginx running 8080:80", Docker("ps"));
    }

    [Fact]
    public void VhostStartChecksItsMemberBeforeItIsSent()
    {
        _node.Ok("AddVhost completed", "vhost", "add", "-V", "vh1", "-m", "node1");
        _node.Refused("'nodex' is not a member of this Vhost", "vhost", "start", "-V", "vh1", "-m", "nodex", "-y");
        for (var i = 0; i < 3; i++)
        {
            var (rc, output) = _node.Run("vhost", "start", "-V", "nope", "-m", "node1", "-y");
            Assert.True(rc == 1 && output.Contains("Vhost does not exist"), output);
        }
    }

    [Fact]
    public void FileShareIsConfiguredAndItsCreationIsNotSupported()
    {
        _node.Ok("AddVhost completed", "vhost", "add", "-V", "vh1", "-m", "node1");
        _node.Ok("Add fileshare completed with status 0", "vhost", "fs", "add", "-n", "docs", "-V", "vh1", "--path", _dir);
        _node.Refused("not supported", "vhost", "fs", "update", "-n", "DOCS", "-V", "vh1", "--max-users", "5", "--description", "Reports");
        var share = (XmlElement)Vhost("VH1").SelectSingleNode("fileshare")!;
        Assert.Equal(("DOCS", _dir, "Reports", "5"),
            (share.GetAttribute("name"), share.GetAttribute("path"), share.GetAttribute("comment"), share.GetAttribute("maximumallowed")));
    }

    [Fact]
    public void ServiceRegistryIsSetAndRemoved()
    {
        _node.Ok("AddVhost completed", "vhost", "add", "-V", "vh1", "-m", "node1");
        _node.Ok("Add service completed with status 0", "vhost", "service", "add", "-n", "cron", "-V", "vh1");
        _node.Ok("AddServiceRegistry completed with status 0", "vhost", "service", "add-registry", "-n", "cron", "-V", "vh1", "--key-path", "HKLM\\Cron", "--backup-path", "/srv/cron.reg");
        var service = (XmlElement)Vhost("VH1").SelectSingleNode("service")!;
        Assert.Equal(("HKLM\\Cron", "/srv/cron.reg"), (service.GetAttribute("regkey"), service.GetAttribute("regpath")));
        _node.Ok("RemoveServiceRegistry completed with status 0", "vhost", "service", "remove-registry", "-n", "cron", "-V", "vh1");
        Assert.Equal("", ((XmlElement)Vhost("VH1").SelectSingleNode("service")!).GetAttribute("regkey"));
    }
}
