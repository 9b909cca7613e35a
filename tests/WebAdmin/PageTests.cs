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
            "<disk id=\"vdb\" managed=\"1\" label=\"data\" size=\"10737418240\" group=\"VHOST:VH1\" />" +
            "<disk id=\"vdc\" managed=\"1\" label=\"other\" size=\"1073741824\" group=\"VHOST:VH2\" />" +
            "<disk id=\"vdd\" managed=\"1\" label=\"free\" size=\"1073741824\"><parts><part volid=\"v1\" /></parts></disk>" +
            "<volume id=\"v1\" size=\"1048576\" status=\"Online\" mountpoint=\"/mnt/a|/mnt/b\" /></node></nodes>");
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
        try
        {
            var web = _node.StandardOutput.ReadLine()!.Split(' ')[4].TrimEnd(',').Replace("http://", "ws://") + "/ws";
            _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            var connect = _ctx.Render<DxWebAdmin.Pages.Connect>();
            connect.Find("#dx-node").Change(web);
            connect.Find("#dx-pass").Change("s3cret");
            connect.Find("button").Click();
            connect.WaitForAssertion(() => Assert.EndsWith("/landingpage", _ctx.Services.GetRequiredService<NavigationManager>().Uri), TimeSpan.FromSeconds(10));
        }
        catch
        {
            Dispose(); // xunit does not dispose a test whose constructor failed: the node is ended here
            throw;
        }
    }

    public void Dispose()
    {
        try
        {
            DxWebAdmin.App.ServerConn.Close();
            _ctx.DisposeComponentsAsync().Wait(); // as NodeTests: the pages' handlers on App's statics go with the test
            _ctx.Dispose();
        }
        finally
        {
            _node.Kill();
            _node.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }

    void Saved(string file, string text, bool present = true)
    {
        SpinWait.SpinUntil(() => File.ReadAllText(Path.Combine(_dir, file)).Contains(text) == present, TimeSpan.FromSeconds(10));
        Assert.Equal(present, File.ReadAllText(Path.Combine(_dir, file)).Contains(text));
    }

    static void Click(IRenderedComponent<IComponent> c, string text, string selector = "button") =>
        c.WaitForAssertion(() => c.InvokeAsync(() => c.FindAll(selector).Last(e => e.TextContent.Trim() == text).Click()).Wait(), TimeSpan.FromSeconds(10));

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

    // Manage diskgroup (behind the STO gate: opened as the vhost's action opens it): the header's box takes the free
    // disks and not another vhost's, OK sends the checked ones, and a box cleared drops its disk.
    [Fact]
    public void DiskgroupTakesTheCheckedDisksAndNotAnotherVhostsDisk()
    {
        foreach (var box in new[] { 0, 1 }) // the header's box, then vdb's (vdc's is grey: VH2's)
        {
            IRenderedComponent<IComponent> dialog = _ctx.Render<DxWebAdmin.Shared.DlgAddDiskgroup>(p => p.Add(d => d.VhostName, "VH1"));
            Shows(dialog, "vdd");
            dialog.FindAll("img[src*=checkbox]")[box].ParentElement.Click();
            Click(dialog, "OK");
            Saved("inventory.xml", "label=\"free\" size=\"1073741824\" group=\"VHOST:VH1\"");
            Saved("inventory.xml", "label=\"data\" size=\"10737418240\" group=\"VHOST:VH1\"", box == 0);
            Saved("inventory.xml", "label=\"other\" size=\"1073741824\" group=\"VHOST:VH2\"");
        }
    }

    // Drive Paths lists the volume's mount paths; one clicked away is no longer sent.
    [Fact]
    public void DrivePathsSendOnlyThePathsKept()
    {
        IRenderedComponent<IComponent> page = _ctx.Render<DxWebAdmin.Pages.StorTree>();
        Shows(page, "/mnt/a, /mnt/b");
        IRenderedComponent<IComponent> dialog = _ctx.Render<DxWebAdmin.Shared.DlgSetDriveVolume>(p => p.Add(d => d.VolumeID, "v1"));
        Click(dialog, "/mnt/a", "div");
        Click(dialog, "OK");
        Saved("inventory.xml", "mountpoint=\"/mnt/b\"");
    }

    // The size typed into the extend dialog is the size the volume grows by.
    [Fact]
    public void ExtendVolumeGrowsByTheTypedSize()
    {
        IRenderedComponent<IComponent> page = _ctx.Render<DxWebAdmin.Pages.StorTree>();
        Shows(page, "/mnt/a, /mnt/b");
        IRenderedComponent<IComponent> dialog = _ctx.Render<DxWebAdmin.Shared.DlgExtendVolume>(p => p.Add(d => d.DiskName, "vdd").Add(d => d.VolumeID, "v1"));
        dialog.Find("input[type=number]").Change("100");
        Click(dialog, "OK");
        Saved("inventory.xml", "size=\"105906176\"");
    }

    // A new performance policy whose Load Balance, checked with priority 2, is cleared again is saved with priority 0.
    [Fact]
    public void PerformancePolicyWithLoadBalanceClearedSavesPriorityZero()
    {
        IRenderedComponent<IComponent> dialog = _ctx.Render<DxWebAdmin.Shared.DlgPolicyPerformance>();
        dialog.Find("#System").Change("System");
        Shows(dialog, ">Processor-Consumption<");
        dialog.InvokeAsync(() => dialog.FindAll("select")[0].Change("NODE1")).Wait();
        dialog.InvokeAsync(() => dialog.FindAll("select")[1].Change("Processor-Consumption")).Wait();
        dialog.InvokeAsync(() => dialog.FindAll("input[role=textbox]")[2].Change("80")).Wait();
        Click(dialog, "Load Balance");
        dialog.InvokeAsync(() => dialog.FindAll("select")[2].Change("2")).Wait();
        Click(dialog, "Load Balance");
        Click(dialog, "OK");
        Saved("DxVhost.xml", "<action type=\"qos\" value=\"0\"");
    }

    // Relocate System DBs: its Include boxes render, and Msdb's, cleared, leaves msdb out of the databases moved.
    [Fact]
    public void RelocateSystemDatabasesLeavesOutAClearedDatabase()
    {
        var dialog = _ctx.Render<DxWebAdmin.Shared.DlgRelocateDB>(p => p.Add(d => d.VHostName, "VH1"));
        dialog.FindAll("input[type=checkbox]")[1].Change(false);
        dialog.WaitForAssertion(() => Assert.False(dialog.Instance.Msdb), TimeSpan.FromSeconds(10));
        Assert.True(dialog.Instance.Modeldb);
    }
}
