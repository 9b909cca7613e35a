using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using ObtaLio;
using Xunit;

namespace Tests.DxVhost;

// dxcli's vhost commands against the stand-in node (stubs/DxNode), which forwards them to dxvhost; both share the data
// folder (the node's --data, dxvhost's DXE_CONFIG_DIR), both listen on free 127.0.0.1 ports and are ended by process id.
// docker is the stand-in stubs/bin/docker, first on PATH, with its state in the test's folder.
public class DxVhostTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("dxvhost").FullName;
    readonly List<Process> _started = new();
    readonly string _nodePort;
    readonly IPEndPoint _vhost;

    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/bin"));
    string Data => Path.Combine(_dir, "data");

    public DxVhostTests()
    {
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "DxVhost.xml"),
            "<rss><globalsettings><setting name=\"timeout.docker\" value=\"0\" /><setting name=\"delay.stopnode\" value=\"0\" /></globalsettings></rss>");
        var vhost = Start("dxvhost.dll", "run-service", "-f");
        _vhost = IPEndPoint.Parse(vhost.StandardOutput.ReadLine()!.Split(' ').Last());
        new Thread(() => vhost.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        var node = Start("DxNode.dll", "--port", "0", "--data", Data, "--name", "node1", "--passkey", "s3cret", "--vhost", _vhost.ToString());
        _nodePort = node.StandardOutput.ReadLine()!.Split(':', ',')[1];
        Ok("Login successful", "cli", "login", "-t", "127.0.0.1", "--port", _nodePort, "-p", "s3cret", "-y");
    }

    public void Dispose()
    {
        foreach (var p in _started)
        {
            p.Kill();
            p.WaitForExit();
        }
        Directory.Delete(_dir, true);
    }

    Process Start(string dll, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        psi.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["DOCKER_STUB_STATE"] = Path.Combine(_dir, "docker");
        psi.Environment["DXE_CONFIG_DIR"] = Data;
        psi.Environment["DXE_NODE_NAME"] = "node1";
        psi.Environment["DXVHOST_PORT"] = "0";
        psi.Environment["DXE_LOG_DIR"] = _dir;
        psi.Environment.Remove("DBUS_SYSTEM_BUS_ADDRESS"); // another test's private bus; these run without systemd
        var p = Process.Start(psi)!;
        if (dll != "dxcli.dll")
            _started.Add(p);
        return p;
    }

    static string Exec(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    string Docker(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Stubs, "docker")) { RedirectStandardOutput = true };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        psi.Environment["DOCKER_STUB_STATE"] = Path.Combine(_dir, "docker");
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    (int rc, string output) Run(params string[] args)
    {
        using var p = Start("dxcli.dll", new[] { "--cli-config", Path.Combine(_dir, "cli.json") }.Concat(args).ToArray());
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    void Ok(string expected, params string[] args)
    {
        var (rc, output) = Run(args);
        Assert.True(rc == 0, output);
        Assert.Contains(expected, output);
    }

    void Refused(string expected, params string[] args)
    {
        var (rc, output) = Run(args);
        Assert.True(rc != 0, output);
        Assert.Contains(expected, output);
    }

    XmlElement Vhost(string name)
    {
        var (rc, output) = Run("vhost", "get", "-o", "Xml");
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
        Ok("AddVhost completed with status 0", "vhost", "add", "-V", "vh1", "-m", "node1,node2", "--ip", "192.0.2.200");
        Refused("[VH1] already exists", "vhost", "add", "-V", "VH1", "-m", "node1");
        Ok("UpdateVhost completed", "vhost", "update", "-V", "vh1", "-N", "node2", "--priority", "3", "--ip", "*192.0.2.201", "--autofailback", "--probe-port", "5022");
        var vh = Vhost("VH1");
        Assert.Equal("NODE2:,NODE1:", Members(vh));
        Assert.Equal(("3", "True", "*192.0.2.201", "5022"),
            (vh.GetAttribute("priority"), vh.GetAttribute("autofailback"), vh.SelectSingleNode("vip")!.InnerText, vh.SelectSingleNode("ilbport")!.InnerText));
        Ok("AddNode completed with status 0", "vhost", "member", "add", "-n", "vh1", "-m", "node3");
        Ok("RemoveNode completed with status 0", "vhost", "member", "remove", "-n", "vh1", "-m", "node2");
        Assert.Equal("NODE1:,NODE3:", Members(Vhost("VH1")));
        Ok("NODE1 is disabled", "node", "disable", "node1", "-y");
        Assert.Equal("NODE1:Disabled,NODE3:", Members(Vhost("VH1")));
        Refused("Node NODE1 is disabled for vhost VH1", "vhost", "start", "-V", "vh1", "-m", "node1", "-y");
        Ok("NODE1 is enabled", "node", "enable", "node1");
        Assert.Equal("NODE1:,NODE3:", Members(Vhost("VH1")));
        var unknown = Send("start-node", "nope", "node1");
        Assert.Equal((1, "Vhost does not exist"), (unknown.Status, unknown.Params[0]));
        Assert.Equal("Invalid parameters: 2 expected", Send("update-vhost", "VH1").Params[0]); // the nodes are missing
        Refused("Vhost VH1 must be active before it can be frozen", "vhost", "freeze", "VH1");
        Ok("RemoveVhost completed with status 0", "vhost", "remove", "VH1", "-y");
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
            Ok("AddVhost completed", "vhost", "add", "-V", "vh1", "-m", "node1", "--ip", "198.51.100.10");
            Ok("Add docker completed with status 0", "vhost", "docker", "create", "-n", "web", "-V", "vh1", "--image", "nginx", "--", "-p", "8080:80");
            Ok("StartNode completed with status 0", "vhost", "start", "-V", "vh1", "-m", "node1", "-y");
            Assert.Contains("198.51.100.10/24", Exec("ip", "-o", "addr", "show", "dev", "lo"));
            Assert.Contains("WEB nginx running", Docker("ps"));
            Assert.Equal("NODE1:Active", Members(Vhost("VH1")));

            Ok("SetDockerImage completed with status 0", "vhost", "docker", "set-image", "-V", "vh1", "-n", "web", "--image", "httpd");
            Assert.Contains("WEB httpd running", Docker("ps"));
            Assert.Equal("httpd", Vhost("VH1").SelectSingleNode("docker/@image")!.Value);

            Ok("FreezeVhost completed with status 0", "vhost", "freeze", "vh1");
            Assert.Equal("NODE1:Frozen", Members(Vhost("VH1")));
            Refused("Vhost VH1 is frozen", "vhost", "remove", "VH1", "-y");
            Ok("UnfreezeVhost completed with status 0", "vhost", "unfreeze", "vh1");

            Ok("StopNode completed with status 0", "vhost", "remove", "VH1", "-y"); // stopped here, then removed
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
        Ok("AddVhost completed", "vhost", "add", "-V", "vh1", "-m", "node1");
        Ok("Add docker completed with status 0", "vhost", "docker", "create", "-n", "web", "-V", "vh1", "--image", "nginx", "--", "-p", "8080:80");
        Ok("StartNode completed with status 0", "vhost", "start", "-V", "vh1", "-m", "node1", "-y");
        Ok("StopDocker completed with status 0", "vhost", "docker", "stop", "-n", "web", "-V", "vh1");
        Assert.Equal("", Docker("ps", "-a"));
        Ok("StartDocker completed with status 0", "vhost", "docker", "start", "-n", "web", "-V", "vh1");
        Assert.Contains("WEB nginx running", Docker("ps"));
        Assert.Equal("docker nope does not exist in vhost VH1", Send("stop-docker", "VH1", "nope").Params[0]);
        Ok("RemoveDocker completed with status 0", "vhost", "docker", "delete", "-n", "web", "-V", "vh1");
        Assert.Equal("", Docker("ps", "-a"));
        Assert.Null(Vhost("VH1").SelectSingleNode("docker"));
    }

    [Fact]
    public void EveryDockerOptionIsKeptAndRun()
    {
        // each value is sent encrypted; about every other cipher text holds a '+'
        string[] options = ["-p", "8080:80", .. Enumerable.Range(1, 10).SelectMany(i => new[] { "-e", $"V{i}={i}" })];
        Docker("pull", "nginx");
        Ok("AddVhost completed", "vhost", "add", "-V", "vh1", "-m", "node1");
        Ok("Add docker completed with status 0", ["vhost", "docker", "create", "-n", "web", "-V", "vh1", "--image", "nginx", "--", .. options]);
        var kept = Vhost("VH1").SelectNodes("docker/param").OfType<XmlElement>()
            .SelectMany(p => new[] { p.GetAttribute("name"), ObtaLio.Common.Decrypt(p.GetAttribute("value")) });
        Assert.Equal(options, kept);
        Ok("StartNode completed with status 0", "vhost", "start", "-V", "vh1", "-m", "node1", "-y");
        Assert.Contains("WEB nginx running 8080:80", Docker("ps"));
    }

    [Fact]
    public void VhostStartChecksItsMemberBeforeItIsSent()
    {
        Ok("AddVhost completed", "vhost", "add", "-V", "vh1", "-m", "node1");
        Refused("'nodex' is not a member of this Vhost", "vhost", "start", "-V", "vh1", "-m", "nodex", "-y");
        for (var i = 0; i < 3; i++)
        {
            var (rc, output) = Run("vhost", "start", "-V", "nope", "-m", "node1", "-y");
            Assert.True(rc == 1 && output.Contains("Vhost does not exist"), output);
        }
    }

    [Fact]
    public void FileShareIsConfiguredAndItsCreationIsNotSupported()
    {
        Ok("AddVhost completed", "vhost", "add", "-V", "vh1", "-m", "node1");
        Ok("Add fileshare completed with status 0", "vhost", "fs", "add", "-n", "docs", "-V", "vh1", "--path", _dir);
        Refused("not supported", "vhost", "fs", "update", "-n", "DOCS", "-V", "vh1", "--max-users", "5", "--description", "Reports");
        var share = (XmlElement)Vhost("VH1").SelectSingleNode("fileshare")!;
        Assert.Equal(("DOCS", _dir, "Reports", "5"),
            (share.GetAttribute("name"), share.GetAttribute("path"), share.GetAttribute("comment"), share.GetAttribute("maximumallowed")));
    }

    [Fact]
    public void ServiceRegistryIsSetAndRemoved()
    {
        Ok("AddVhost completed", "vhost", "add", "-V", "vh1", "-m", "node1");
        Ok("Add service completed with status 0", "vhost", "service", "add", "-n", "cron", "-V", "vh1");
        Ok("AddServiceRegistry completed with status 0", "vhost", "service", "add-registry", "-n", "cron", "-V", "vh1", "--key-path", "HKLM\\Cron", "--backup-path", "/srv/cron.reg");
        var service = (XmlElement)Vhost("VH1").SelectSingleNode("service")!;
        Assert.Equal(("HKLM\\Cron", "/srv/cron.reg"), (service.GetAttribute("regkey"), service.GetAttribute("regpath")));
        Ok("RemoveServiceRegistry completed with status 0", "vhost", "service", "remove-registry", "-n", "cron", "-V", "vh1");
        Assert.Equal("", ((XmlElement)Vhost("VH1").SelectSingleNode("service")!).GetAttribute("regkey"));
    }
}
