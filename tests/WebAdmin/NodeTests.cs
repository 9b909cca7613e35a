using System.Diagnostics;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using WebApp = DxWebAdmin.App;

namespace Tests.WebAdmin;

// The whole web admin (App: router, layout, action pane, dialogs) against the stand-in node (stubs/DxNode), started
// here with its web admin on a free 127.0.0.1 port: the app's DxAdminConnection talks DxCom over the node's /ws
// WebSocket. App's statics are process-wide, so these tests share a collection with the shell test.
[Collection("WebAdmin")]
public class NodeTests : IDisposable
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    readonly string _dir = Directory.CreateTempSubdirectory("dxwebadmin").FullName;
    readonly List<Process> _started = new();
    readonly string _web;
    readonly BunitContext _ctx = new();
    readonly IRenderedComponent<WebApp> _app;

    public NodeTests()
    {
        File.WriteAllText(Path.Combine(_dir, "DxVhost.xml"),
            "<rss><globalsettings><setting name=\"delay.stopnode\" value=\"0\" /></globalsettings>" +
            "<vhosts><vhost name=\"VH1\"><nodes><node name=\"NODE1\" /></nodes><service name=\"cron\" /></vhost></vhosts>" +
            "<clients><client user=\"alice\" pass=\"x\" /><group name=\"ops\"><members>alice</members></group></clients>" +
            "<addressfilters><filter name=\"F1\"><rule addr=\"10.0.0.0/8\" action=\"accept\" /><default action=\"deny\" /></filter></addressfilters></rss>");
        var vhost = Start("dxvhost.dll", "run-service", "-f").StandardOutput.ReadLine()!.Split(' ').Last();
        var node = Start("DxNode.dll", "--port", "0", "--web-port", "0", "--data", _dir, "--name", "node1", "--passkey", "s3cret", "--vhost", vhost);
        node.StandardOutput.ReadLine();
        _web = node.StandardOutput.ReadLine()!.Split(' ')[4].TrimEnd(',').Replace("http://", "ws://") + "/ws";
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _app = _ctx.Render<WebApp>();
    }

    // dxvhost (its configuration is the node's data folder) and the node, which forwards the vhost commands to it.
    Process Start(string dll, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        psi.Environment["DXE_CONFIG_DIR"] = _dir;
        psi.Environment["DXE_NODE_NAME"] = "node1";
        psi.Environment["DXVHOST_PORT"] = "0";
        psi.Environment["DXE_LOG_DIR"] = _dir;
        psi.Environment.Remove("DBUS_SYSTEM_BUS_ADDRESS");
        var p = Process.Start(psi)!;
        _started.Add(p);
        return p;
    }

    public void Dispose()
    {
        _ctx.Renderer.Dispatcher.InvokeAsync(WebApp.ServerConn.Close).Wait();
        _ctx.Dispose();
        foreach (var p in _started)
        {
            p.Kill();
            p.WaitForExit();
        }
        Directory.Delete(_dir, true);
    }

    string Vhost => File.ReadAllText(Path.Combine(_dir, "DxVhost.xml"));

    NavigationManager Nav => _ctx.Services.GetRequiredService<NavigationManager>();

    void Go(string page) => Nav.NavigateTo(page);

    IElement Text(string selector, string text) =>
        _app.FindAll(selector).FirstOrDefault(e => e.TextContent.Trim() == text) ?? throw new Xunit.Sdk.XunitException($"no {selector} '{text}'");

    void SignIn(string passkey = "s3cret")
    {
        Go("/");
        _app.Find("#dx-node").Change(_web);
        _app.Find("#dx-pass").Change(passkey);
        Text("button", "Connect").Click();
        _app.WaitForAssertion(() => Assert.True(_app.FindAll(".alert-danger").Count > 0 || Nav.Uri.EndsWith("/landingpage")), Wait);
    }

    [Fact]
    public void SignInReadsTheClusterIntoTheLandingPageAndRefusesAWrongPasskey()
    {
        SignIn("wrong");
        Assert.Equal(ObtaLio.DxAdminConnection.ConnectionState.Disconnected, WebApp.ServerConn.ConnState);

        SignIn();
        _app.WaitForAssertion(() => Assert.Contains("CRON", _app.Markup), Wait);
        Assert.Contains("VH1", _app.Markup);
        Assert.Contains("Tunnels", Text("#cb-navbar a", "Tunnels").TextContent); // feature TUN from get-features
    }

    [Fact]
    public void VhostAddedThroughItsDialogAndRemovedThroughTheActionPane()
    {
        SignIn();
        _app.WaitForAssertion(() => Text("td,span,div", "Cluster").Click(), Wait);
        Text("#cb-actionpane a, #cb-actionpane span", "Add Vhost").Click();
        _app.WaitForAssertion(() => _app.Find("#vm-NODE1").Change(true), Wait);
        _app.FindAll(".modal input.form-control").Last().Change("VH2");
        Text("button", "OK").Click();
        _app.WaitForAssertion(() => Assert.Contains("<vhost name=\"VH2\"", Vhost), Wait);
        _app.WaitForAssertion(() => Assert.Contains("VH2", _app.Find("#cb-main-container").TextContent), Wait);

        Text("td,span,div", "VH1").Click();
        _app.WaitForAssertion(() => Text("#cb-actionpane a, #cb-actionpane span", "Remove vhost from the cluster").Click(), Wait);
        _app.WaitForAssertion(() => Text("button", "Yes").Click(), Wait);
        _app.WaitForAssertion(() => Assert.DoesNotContain("\"VH1\"", Vhost), Wait);
    }

    [Fact]
    public void ClientsFiltersAndCredentialsPagesShowTheNodeAndACredentialDialogAddsOne()
    {
        SignIn();
        Go("/clientmanager");
        _app.WaitForAssertion(() => Assert.Contains("alice", _app.Markup), Wait);
        Go("/filterview");
        _app.WaitForAssertion(() => Assert.Contains("10.0.0.0/8(accept)", _app.Markup), Wait);

        Go("/credentials");
        _app.WaitForAssertion(() => Text("#cb-actionpane a, #cb-actionpane span", "Add New Credential").Click(), Wait);
        _app.WaitForAssertion(() => _app.Find("#CredName").Change("web1"), Wait);
        _app.Find(".modal select").Change("1");
        _app.Find("#Login").Change("webuser");
        _app.Find("#Pass").Change("pw1");
        Text("button", "Ok").Click();
        _app.WaitForAssertion(() => Assert.Contains("<credential name=\"web1\" login=\"webuser\" password=\"$dxe1$", Vhost), Wait);
        _app.WaitForAssertion(() => Assert.Contains("web1", _app.Find("#cb-main-container").TextContent), Wait);
    }

    [Fact]
    public void MemberPagesShowTheNodeAndCollectLogsGathersItsBundle()
    {
        SignIn();
        Go("/nodesview");
        _app.WaitForAssertion(() => Assert.Contains("NODE1", _app.Find("#cb-main-container table, #cb-main-container").TextContent), Wait);
        Go("/loadbalancer");
        _app.WaitForAssertion(() => Assert.Contains("CRON", _app.Find("#cb-main-container").TextContent), Wait);

        Go("/collectlogs");
        _app.WaitForAssertion(() => Text("button", "Get Logs").Click(), Wait);
        _app.WaitForAssertion(() => Text("button", "Yes").Click(), Wait);
        _app.WaitForAssertion(() => Assert.Single(Directory.GetDirectories(Path.Combine(_dir, "support"), "NODE1", SearchOption.AllDirectories)), Wait);
    }

    [Fact]
    public void SettingsApplySendsTheChangedValueToTheNode()
    {
        SignIn();
        WebApp.isAdvanced = true;
        Go("/settings");
        _app.WaitForAssertion(() => Assert.Equal("900", _app.FindAll("input.form-control")[1].GetAttribute("value")), Wait);
        Thread.Sleep(500);
        _app.FindAll("input.form-control")[1].Change("1200");
        Text("button", "Apply").Click();
        _app.WaitForAssertion(() => Assert.Contains("name=\"admin.session.maxage\" value=\"1200\"", Vhost), Wait);
    }

    [Fact]
    public void DebugCommandRunsOnTheNodeAndShowsItsAnswer()
    {
        SignIn();
        Go("/debug");
        _app.WaitForAssertion(() => _app.Find("#TxtDebug").Change("add-contact ops ops@example.org"), Wait);
        _app.Find("#BtnDebug").Click();
        _app.WaitForAssertion(() => Assert.Contains("Contact 'ops' is added.", _app.Markup), Wait);
        _app.WaitForAssertion(() => Assert.Contains("<contact name=\"ops\" email=\"ops@example.org\"", Vhost), Wait);
    }
}
