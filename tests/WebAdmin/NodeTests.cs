using System.Diagnostics;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Tests.DxNode;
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
    readonly string _web, _port;
    readonly BunitContext _ctx = new();
    readonly IRenderedComponent<WebApp> _app;

    public NodeTests()
    {
        File.WriteAllText(Path.Combine(_dir, "DxVhost.xml"),
            "<rss><globalsettings><setting name=\"delay.stopnode\" value=\"0\" /></globalsettings>" +
            "<vhosts><vhost name=\"VH1\"><vip /><nodes><node name=\"NODE1\" /></nodes><service name=\"cron\" /></vhost>" +
            "<vhost name=\"AGVH\"><nodes><node name=\"NODE1\" /></nodes><ags name=\"AG1\"><instance node=\"NODE1\" name=\"MSSQLSERVER\" port=\"5022\" /><database name=\"db1\" /></ags></vhost></vhosts>" +
            "<clients><client user=\"alice\" pass=\"x\" /><group name=\"ops\"><members>alice</members></group></clients>" +
            "<addressfilters><filter name=\"F1\"><rule addr=\"10.0.0.0/8\" action=\"accept\" /><default action=\"deny\" /></filter></addressfilters></rss>");
        // NODE2 has SQL Server installed and is in no vhost; NODE1's instance holds db1 (in AG1) and db2
        File.WriteAllText(Path.Combine(_dir, "DxCluster.xml"), "<rss><nodes><node name=\"NODE1\" ip=\"127.0.0.1\" status=\"Active\" role=\"coordinator\" />" +
            "<node name=\"NODE2\" ip=\"127.0.0.2\" /></nodes><secret>s3cret</secret></rss>");
        File.WriteAllText(Path.Combine(_dir, "inventory.xml"), "<nodes><node name=\"NODE1\"><instance name=\"MSSQLSERVER\" version=\"16.0\"><database name=\"db1\" />" +
            "<database name=\"db2\" /></instance></node><node name=\"NODE2\"><instance name=\"MSSQLSERVER\" version=\"16.0\" /></node></nodes>");
        try
        {
            var vhost = Start("dxvhost.dll", "run-service", "-f").StandardOutput.ReadLine()!.Split(' ').Last();
            var node = Start("DxNode.dll", "--port", "0", "--web-port", "0", "--data", _dir, "--name", "node1", "--passkey", "s3cret", "--vhost", vhost);
            _port = node.StandardOutput.ReadLine()!.Split(' ')[4].TrimEnd(',').Split(':')[1];
            _web = node.StandardOutput.ReadLine()!.Split(' ')[4].TrimEnd(',').Replace("http://", "ws://") + "/ws";
            _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            _app = _ctx.Render<WebApp>();
        }
        catch
        {
            Dispose(); // xunit does not dispose a test whose constructor failed
            throw;
        }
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
        try
        {
            _ctx.Renderer.Dispatcher.InvokeAsync(WebApp.ServerConn.Close).Wait();
            _ctx.DisposeComponentsAsync().Wait(); // bUnit's Dispose only queues the components' disposal on the dispatcher: the layout's handlers on App's statics would outlive the test
            _ctx.Dispose();
        }
        finally // the node and dxvhost end even when the app's close throws
        {
            foreach (var p in _started)
            {
                p.Kill();
                p.WaitForExit();
            }
            Directory.Delete(_dir, true);
        }
    }

    string Vhost => File.ReadAllText(Path.Combine(_dir, "DxVhost.xml"));

    NavigationManager Nav => _ctx.Services.GetRequiredService<NavigationManager>();

    void Go(string page) => Nav.NavigateTo(page);

    IElement Text(string selector, string text) =>
        _app.FindAll(selector).LastOrDefault(e => e.TextContent.Trim() == text) ?? throw new Xunit.Sdk.XunitException($"no {selector} '{text}'");

    // The pages re-render whenever the node's answers come in: each step finds its element afresh until it takes.
    void Do(Action step) => _app.WaitForAssertion(step, Wait);

    void Click(string selector, string text) => Do(() => Text(selector, text).Click());

    void Change(string selector, object value, int index = 0) => Do(() => _app.FindAll(selector)[index].Change(value));

    const string Pane = "#cb-actionpane a, #cb-actionpane span";

    void SignIn(string passkey = "s3cret")
    {
        Go("/");
        Change("#dx-node", _web);
        Change("#dx-pass", passkey);
        Click("button", "Connect");
        Do(() => Assert.True(_app.FindAll(".alert-danger").Count > 0 || Nav.Uri.EndsWith("/landingpage")));
    }

    [Fact]
    public void SignInReadsTheClusterIntoTheLandingPageAndRefusesAWrongPasskey()
    {
        SignIn("wrong");
        Assert.Equal(ObtaLio.DxAdminConnection.ConnectionState.Disconnected, WebApp.ServerConn.ConnState);

        SignIn();
        Do(() => Assert.Contains("CRON", _app.Markup));
        Assert.Contains("VH1", _app.Markup);
        Do(() => Text("#cb-navbar a", "Members"));
        Assert.DoesNotContain(_app.FindAll("#cb-navbar a"), a => a.TextContent.Trim() is "Tunnels" or "Storage"); // no licence: get-features gives none
    }

    [Fact]
    public void VhostAddedThroughItsDialogAndRemovedThroughTheActionPane()
    {
        SignIn();
        Click("td,span,div", "Cluster");
        Click(Pane, "Add Vhost");
        Change("#vm-NODE1", true);
        Change(".modal input.form-control", "VH2");
        Click("button", "OK");
        Do(() => Assert.Contains("<vhost name=\"VH2\"", Vhost));
        Do(() => Assert.Contains("VH2", _app.Find("#cb-main-container").TextContent));

        Click("td,span,div", "VH1");
        Click(Pane, "Remove vhost from the cluster");
        Click("button", "Yes");
        Do(() => Assert.DoesNotContain("\"VH1\"", Vhost));
    }

    // The Add Docker dialog's options, its password encrypted, reach dxvhost's add-docker; a typed image is run by name.
    [Fact]
    public void DockerAddedThroughItsDialogKeepsItsOptions()
    {
        SignIn();
        Click("td,span,div", "VH1");
        Click(Pane, "Add Docker");
        Change("#MySQL", "MySQL");
        foreach (var (value, index) in new[] { ("db1", 0), ("mysql", 1), ("3306", 2), ("3306", 3) })
            Change(".modal input[role=textbox]", value, index);
        Change(".modal input[type=password]", "Passw0rd+1/2x");
        Click("button", "OK");
        System.Xml.Linq.XElement docker = null;
        Do(() => docker = System.Xml.Linq.XElement.Parse(Vhost).Descendants("docker").Single());
        Assert.Equal("mysql", (string)docker.Attribute("image"));
        Assert.Equal(["-e:MYSQL_ROOT_PASSWORD=Passw0rd+1/2x", "-p:3306:3306", "-h:VH1"], docker.Elements("param")
            .Select(p => p.Attribute("name").Value + ":" + ((string)p.Attribute("encrypted") == "True" ? ObtaLio.Common.Decrypt(p.Attribute("value").Value) : p.Attribute("value").Value)));
    }

    [Fact]
    public void ClientsFiltersAndCredentialsPagesShowTheNodeAndACredentialDialogAddsOne()
    {
        SignIn();
        Go("/clientmanager");
        Do(() => Assert.Contains("alice", _app.Markup));
        Go("/filterview");
        Do(() => Assert.Contains("10.0.0.0/8(accept)", _app.Markup));
        Go("/entitiespage/Filters");
        Do(() => Assert.Contains("10.0.0.0/8[accept]", _app.Find("#cb-main-container").TextContent));

        Go("/credentials");
        Click(Pane, "Add New Credential");
        Change("#CredName", "web1");
        Change(".modal select", "1");
        Change("#Login", "webuser");
        Change("#Pass", "pw1");
        Click("button", "Ok");
        Do(() => Assert.Contains("<credential name=\"web1\" login=\"webuser\" password=\"$dxe1$", Vhost));
        Do(() => Assert.Contains("web1", _app.Find("#cb-main-container").TextContent));
    }

    [Fact]
    public void TunnelDialogAddsATunnelWithItsOriginAndGroupEditKeepsTheMembers()
    {
        SignIn();
        Click("td,span,div", "Cluster");
        Click(Pane, "Add Tunnel");
        Click("button", "Add Origin");
        Change(".modal input[type=text]", "T1", 0);
        Change(".modal select", "NODE1", 1);
        Change(".modal input[type=text]", "127.0.0.1", 1);
        Change(".modal input[type=text]", "1433", 2);
        Change(".modal input[type=text]", "11433", 4);
        Click("button", "OK");
        Do(() => Assert.Contains("<origin node=\"NODE1\" addr=\"0.0.0.0:11433\"", Vhost));

        Go("/clientmanager");
        Click("div,span,td", "Groups");
        Click("td,span,div", "ops");
        Click(Pane, "Edit ops");
        Change(".modal textarea", "Night shift");
        Click("button", "OK");
        Do(() => Assert.Matches("<group name=\"ops\" desc=\"Night shift\">\\s*<members>alice</members>", Vhost));
    }

    [Fact]
    public void MemberPagesShowTheNodeAndCollectLogsGathersItsBundle()
    {
        SignIn();
        Go("/nodesview");
        Do(() => Assert.Contains("NODE1", _app.Find("#cb-main-container").TextContent));
        Go("/loadbalancer");
        Do(() => Assert.Contains("CRON", _app.Find("#cb-main-container").TextContent));

        Go("/collectlogs");
        Click("button", "Get Logs");
        Click("button", "Yes");
        Do(() => Assert.Single(Directory.GetDirectories(Path.Combine(_dir, "support"), "NODE1", SearchOption.AllDirectories)));
    }

    [Fact]
    public void SettingsApplySendsTheChangedValueToTheNode()
    {
        SignIn();
        WebApp.isAdvanced = true;
        Go("/settings");
        Do(() => Assert.Equal("900", _app.FindAll("input.form-control")[1].GetAttribute("value")));
        Change("input.form-control", "1200", 1);
        Click("button", "Apply");
        Do(() => Assert.Contains("name=\"admin.session.maxage\" value=\"1200\"", Vhost));
    }

    [Fact]
    public void DebugCommandRunsOnTheNodeAndShowsItsAnswer()
    {
        SignIn();
        Go("/debug");
        Change("#TxtDebug", "add-contact ops ops@example.org");
        Click("button", "Submit");
        Do(() => Assert.Contains("Contact 'ops' is added.", _app.Markup));
        Do(() => Assert.Contains("<contact name=\"ops\" email=\"ops@example.org\"", Vhost));
    }

    // Manage Databases lists the databases of AG1's replica instance: one checked joins the group, one cleared leaves it.
    [Fact]
    public void AgDatabasesJoinAndLeaveThroughManageDatabases()
    {
        SignIn();
        Click("td,span,div", "AG1");
        Click(Pane, "Manage Databases");
        foreach (var box in new[] { 1, 2 }) // db1's (in AG1), then db2's
            Do(() => _app.FindAll(".modal img[src*=checkbox]")[box].ParentElement.Click());
        Click("button", "OK");
        Do(() =>
        {
            var vhost = Vhost; // read once: the node may be writing it
            Assert.Contains("<database name=\"db2\" />", vhost);
            Assert.DoesNotContain("db1", vhost); // removed after db2 is added
        });
    }

    // Add AGS Member offers NODE2's instance; its login checked (get-ags-dbmirror), NODE2 joins AG1 and its vhost.
    [Fact]
    public void AgMemberAddedOnceItsLoginIsChecked()
    {
        SignIn();
        Click("td,span,div", "AGVH");
        Click(Pane, "Add AGS Member");
        Change(".modal select", "MSSQLSERVER");
        Change(".modal input[placeholder=Login]", "sa");
        Change(".modal input[type=password]", "pw");
        Click("button", "Validate");
        Do(() => Assert.Contains("checkbox_checked", _app.Find(".check-button").InnerHtml));
        Click("button", "OK");
        Click("button", "Yes");
        Do(() =>
        {
            var vhost = Vhost; // read once: the node may be writing it
            Assert.Contains("<instance node=\"NODE2\" name=\"MSSQLSERVER\" port=\"5022\" availabilitymode=\"SYNCHRONOUS_COMMIT\"", vhost);
            Assert.Contains("<node name=\"NODE2\" />", vhost);
        });
        Do(() => Assert.False(_app.FindComponent<DxWebAdmin.Shared.MessageBox>().FindComponent<DxWebAdmin.Shared.Dialog>().Instance.Show)); // the confirmation closes, not made anew when the dialog under it goes
    }

    // Runs the step, waits for the notification it adds (its text starts with text) and opens the bell's list.
    void Notified(string text, Action step)
    {
        int Matching() => WebApp.Notifications.GetNew().Count(n => n.text.Trim().StartsWith(text));
        var before = Matching();
        step();
        SpinWait.SpinUntil(() => Matching() > before, Wait);
        Do(() => _app.Find("button .badge-pill").ParentElement.Click());
    }

    IElement Entry(string text) => _app.FindAll(Pane).Last(e => e.TextContent.Trim().StartsWith(text));

    // Add Service's OK with no service picked: the node's refusal is the dialog's failure notification, and the app runs on;
    // with the node lost, the error is the notification.
    [Fact]
    public void AddServiceWithNoServiceShowsTheRefusal()
    {
        SignIn();
        Click("td,span,div", "VH1");
        Click(Pane, "Add Service");
        Notified("addd Failed", () => Click("button", "OK"));
        Do(() => Assert.Contains("a service name expected", Entry("addd Failed").TextContent));
        Assert.NotNull(_app.Find("#ServiceOK"));
        _ctx.Renderer.Dispatcher.InvokeAsync(WebApp.ServerConn.Close).Wait(); // the node lost: the error is shown, OK works again
        Notified("AddService", () => Click("button", "OK"));
        Assert.False(_app.Find("#ServiceOK").HasAttribute("disabled"));
    }

    int Bell() => int.Parse(_app.Find("button .badge-pill").TextContent);

    // An entry of the bell's list, clicked, is seen: the bell's count falls by one.
    [Fact]
    public void BellCountFallsWhenANotificationIsClicked()
    {
        SignIn();
        Click("td,span,div", "VH1");
        Click(Pane, "Freeze vhost");
        Notified("Vhost Maintenance", () => Click("button", "Yes"));
        var count = Bell();
        Do(() => Entry("Vhost Maintenance").Click());
        Do(() => Assert.Equal(count - 1, Bell()));
    }

    // A service's description set from its action pane entry.
    [Fact]
    public void ServiceDescriptionSetFromTheActionPane()
    {
        SignIn();
        Click("td,span,div", "CRON");
        Click(Pane, "Set description for CRON");
        Change(".modal input[type=text]", "Nightly jobs");
        Click("button", "OK");
        Do(() => Assert.Contains("<service name=\"cron\" description=\"Nightly jobs\"", Vhost));
    }

    // A vhost's PreStart script typed in its Advanced Scripts row (embedded) and its PostStop script named as a file.
    [Fact]
    public void AdvancedScriptsSetAnEmbeddedScriptAndAScriptFile()
    {
        SignIn();
        Click("td,span,div", "VH1");
        Click(Pane, "Addvanced Scripts Vhost");
        Do(() => _app.Find("#ScriptPre-Start").Click());
        Change("#ScriptExt", "sh");
        Change("#ScriptText", "echo up");
        Click("button", "Save");
        Do(() => Assert.Contains("<script name=\"prestart\" content=\"echo up\" extension=\"sh\"", Vhost));

        Do(() => _app.Find("#SetPost-Stop").Click());
        Change(".modal input:not([id])", "/opt/poststop.sh");
        Click("button", "OK");
        Do(() => Assert.Contains("<script name=\"poststop\" filename=\"/opt/poststop.sh\"", Vhost));
    }

    // The passkey typed twice in Settings (Categories, Cluster Passkey) and applied: dxcli signs in with it, not the old one.
    [Fact]
    public void SettingsPasskeyChangedSignsDxcliInWithTheNewOne()
    {
        SignIn();
        WebApp.isAdvanced = true;
        Go("/settings");
        Click("div", "Categories");
        Click("div", "Cluster Passkey");
        Change("input[type=password]", "n3w", 0);
        Change("input[type=password]", "n3w", 1);
        Click("button", "Apply");
        string Login(string passkey) => DxNodeRun.Run(DxNodeRun.Dotnet("dxcli.dll", "--cli-config", Path.Combine(_dir, "cli.json"),
            "cli", "login", "-t", "127.0.0.1", "--port", _port, "-p", passkey, "-y")).output;
        Assert.True(SpinWait.SpinUntil(() => Login("n3w").Contains("Login successful"), Wait));
        Assert.Contains("Sign-in refused", Login("s3cret"));
    }

    // A setting changed and then Reset in the Alphabetical tab is not sent by Apply; the other change is.
    [Fact]
    public void SettingsResetKeepsTheSettingOutOfApply()
    {
        SignIn();
        WebApp.isAdvanced = true;
        Do(() => Assert.True(WebApp.Serv.Settings.ContainsKey("admin.session.maxage"))); // the page starts from the settings the app read
        Go("/settings");
        Change("#TxtAdminSessionMaxAge", "1200");
        Do(() => _app.Find("#TxtAdminSessionMaxAge").ParentElement.QuerySelector("button").Click());
        Change("#TxtDelayStartNode", "5");
        Click("button", "Apply");
        Do(() => Assert.Contains("name=\"delay.startnode\" value=\"5\"", Vhost));
        Assert.DoesNotContain("admin.session.maxage", Vhost);
    }
    // Add Client after a client's Edit dialog: the new client's name is typed and the node gets add-client, not update-client.
    [Fact]
    public void ClientAddedAfterAnotherClientsEdit()
    {
        SignIn();
        Go("/clientmanager");
        Click("td,span,div", "alice");
        Click(Pane, "Edit alice");
        Click("button", "Cancel");
        Click(Pane, "Add Client");
        Change(".modal input[role=textbox]", "bob");
        Change(".modal input[type=password]", "pw");
        Click("button", "OK");
        Do(() => Assert.Contains("<client user=\"bob\"", Vhost));
    }
}
