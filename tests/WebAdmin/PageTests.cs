using System.Diagnostics;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests.WebAdmin;

// The linked pages (a list page, a details route) and the dialogs they open, against the stand-in node started as
// NodeTests starts it: the dialog's change reaches the node's files and the page shows it.
[Collection("WebAdmin")]
public class PageTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("dxwebadmin").FullName;
    readonly Process _node;
    readonly BunitContext _ctx = new();

    public PageTests()
    {
        File.WriteAllText(Path.Combine(_dir, "DxVhost.xml"),
            "<rss><vhosts><vhost name=\"VH1\"><nodes><node name=\"NODE1\" /></nodes><docker name=\"web\" image=\"nginx:1.27\" /></vhost></vhosts></rss>");
        File.WriteAllText(Path.Combine(_dir, "inventory.xml"), "<nodes><node name=\"NODE1\">" +
            "<disk id=\"vdb\" managed=\"1\" label=\"data\" size=\"10737418240\" /></node></nodes>");
        // docker (the stand-in stubs/bin/docker, first on PATH) has two nginx images
        foreach (var image in new[] { "nginx:1.27", "nginx:1.28" })
            Process.Start(new ProcessStartInfo(Path.Combine(Tests.DxVhost.DxVhostTests.Stubs, "docker"), ["pull", image]) { Environment = { ["DOCKER_STUB_STATE"] = Path.Combine(_dir, "docker") } })!.WaitForExit();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "DxNode.dll"), "--port", "0", "--web-port", "0", "--data", _dir, "--name", "node1", "--passkey", "s3cret" })
            psi.ArgumentList.Add(a);
        psi.Environment["PATH"] = Tests.DxVhost.DxVhostTests.Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["DOCKER_STUB_STATE"] = Path.Combine(_dir, "docker");
        _node = Process.Start(psi)!;
        _node.StandardOutput.ReadLine();
        var web = _node.StandardOutput.ReadLine()!.Split(' ')[4].TrimEnd(',').Replace("http://", "ws://") + "/ws";
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var connect = _ctx.Render<DxWebAdmin.Pages.Connect>();
        connect.Find("#dx-node").Change(web);
        connect.Find("#dx-pass").Change("s3cret");
        connect.Find("button").Click();
        connect.WaitForAssertion(() => Assert.EndsWith("/landingpage", _ctx.Services.GetRequiredService<NavigationManager>().Uri), TimeSpan.FromSeconds(10));
    }

    public void Dispose()
    {
        DxWebAdmin.App.ServerConn.Close();
        _ctx.Dispose();
        _node.Kill();
        _node.WaitForExit();
        Directory.Delete(_dir, true);
    }

    void Saved(string file, string text)
    {
        SpinWait.SpinUntil(() => File.ReadAllText(Path.Combine(_dir, file)).Contains(text), TimeSpan.FromSeconds(10));
        Assert.Contains(text, File.ReadAllText(Path.Combine(_dir, file)));
    }

    static void Click(IRenderedComponent<IComponent> c, string text, string selector = "button") =>
        c.WaitForAssertion(() => c.FindAll(selector).Last(e => e.TextContent.Trim() == text).Click(), TimeSpan.FromSeconds(10));

    static void Shows(IRenderedComponent<IComponent> c, string text) => c.WaitForAssertion(() => Assert.Contains(text, c.Markup), TimeSpan.FromSeconds(10));

    // The disk selected on the storage page gets a new volume from the create-volume dialog, which the page then lists.
    [Fact]
    public void StorageCreatesAVolumeOnTheSelectedDisk()
    {
        IRenderedComponent<IComponent> page = _ctx.Render<DxWebAdmin.Pages.StorTree>();
        Shows(page, "vdb");
        Assert.DoesNotContain("Inactive", page.Markup);
        Click(page, "data", "div");
        IRenderedComponent<IComponent> dialog = _ctx.Render<DxWebAdmin.Shared.DlgCreateVolume>(p => p.Add(d => d.DiskName, "vdb"));
        Click(dialog, "OK");
        Saved("inventory.xml", "<volume id=");
        Shows(page, "Inactive");
    }

    // A docker's details page shows its image; the image dialog offers docker's images and the picked one replaces it.
    [Fact]
    public void DockerDetailsChangeTheImageToOneTheMembersHave()
    {
        _ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/dockerdetails/WEB");
        IRenderedComponent<IComponent> page = _ctx.Render<DxWebAdmin.Pages.EntityDetails>(p => p.Add(d => d.Name, "WEB"));
        Shows(page, "nginx:1.27");
        IRenderedComponent<IComponent> dialog = _ctx.Render<DxWebAdmin.Shared.DlgDockerImage>(p => p.Add(d => d.VhostName, "VH1").Add(d => d.DockerName, "WEB"));
        Click(dialog, "1.28", "div");
        Click(dialog, "Yes");
        Saved("DxVhost.xml", "image=\"nginx:1.28\"");
        Shows(page, "nginx:1.28");
    }
}
