using System.Diagnostics;
using Bunit;
using DxWebAdmin;
using DxWebAdmin.Advanced;
using DxWebAdmin.Pages;
using Microsoft.AspNetCore.Components;
using Xunit;

namespace Tests.WebAdmin;

// The web admin's real components against the stand-in node (stubs/DxNode), started here with its web admin on a
// free 127.0.0.1 port: the app's DxAdminConnection talks DxCom over the node's /ws WebSocket. App's statics are
// process-wide, so these tests share a collection with the shell test.
[Collection("WebAdmin")]
public class NodeTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("dxwebadmin").FullName;
    readonly Process _node;
    readonly string _web;
    readonly BunitContext _ctx = new();

    public NodeTests()
    {
        File.WriteAllText(Path.Combine(_dir, "DxVhost.xml"),
            "<rss><vhosts><vhost name=\"VH1\"><nodes><node name=\"NODE1\" /></nodes><service name=\"cron\" /></vhost></vhosts>" +
            "<clients><client user=\"alice\" pass=\"x\" /><group name=\"ops\"><members>alice</members></group></clients></rss>");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "DxNode.dll"), "--port", "0", "--web-port", "0", "--data", _dir, "--name", "node1", "--passkey", "s3cret" })
            psi.ArgumentList.Add(a);
        _node = Process.Start(psi)!;
        _node.StandardOutput.ReadLine();
        _web = _node.StandardOutput.ReadLine()!.Split(' ')[4].TrimEnd(',').Replace("http://", "ws://") + "/ws";
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
    }

    public void Dispose()
    {
        DxWebAdmin.App.ServerConn.Close();
        _ctx.Dispose();
        _node.Kill();
        _node.WaitForExit();
        Directory.Delete(_dir, true);
    }

    string Vhost => File.ReadAllText(Path.Combine(_dir, "DxVhost.xml"));

    void SignIn(string passkey = "s3cret")
    {
        var connect = _ctx.Render<Connect>();
        connect.Find("#dx-node").Change(_web);
        connect.Find("#dx-pass").Change(passkey);
        connect.Find("button").Click();
        connect.WaitForAssertion(() => Assert.True(_ctx.Services.GetService(typeof(NavigationManager)) is NavigationManager nav &&
            (nav.Uri.EndsWith("/landingpage") || connect.FindAll(".alert-danger").Count > 0)), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void SignInReadsTheClusterIntoTheLandingPageAndRefusesAWrongPasskey()
    {
        SignIn("wrong");
        Assert.Equal(ObtaLio.DxAdminConnection.ConnectionState.Disconnected, DxWebAdmin.App.ServerConn.ConnState);

        SignIn();
        Assert.Contains("TUN", DxWebAdmin.App.ServerConn.Features);
        var page = _ctx.Render<LandingPage>();
        Assert.Contains("VH1", page.Markup);
        Assert.Contains("CRON", page.Markup);
    }

    [Fact]
    public void SettingsApplySendsTheChangedValueToTheNode()
    {
        SignIn();
        var page = _ctx.Render<Settings>();
        page.WaitForAssertion(() => Assert.Equal("900", page.FindAll("input.form-control")[0].GetAttribute("value")), TimeSpan.FromSeconds(10));
        Thread.Sleep(500);
        page.FindAll("input.form-control")[0].Change("1200");
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Apply").Click();
        page.WaitForAssertion(() => Assert.Contains("name=\"admin.session.maxage\" value=\"1200\"", Vhost), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void DebugCommandRunsOnTheNodeAndShowsItsAnswer()
    {
        SignIn();
        var page = _ctx.Render<DebugCommand>();
        page.Find("#TxtDebug").Change("add-contact ops ops@example.org");
        page.Find("#BtnDebug").Click();
        page.WaitForAssertion(() => Assert.Contains("Contact 'ops' is added.", page.Markup), TimeSpan.FromSeconds(10));
        Assert.Contains("<contact name=\"ops\" email=\"ops@example.org\"", Vhost);
    }
}
