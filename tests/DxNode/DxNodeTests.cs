using System.Xml;
using Xunit;

namespace Tests.DxNode;

// Runs dxcli's cli, cluster and node groups against the stand-in node (DxNodeRun).
public class DxNodeTests : DxNodeRun
{
    // A vhost with a service on node1, for the node's policies and monitors; the vhost group of a later issue makes them.
    public DxNodeTests() : base(("DxVhost.xml",
        "<rss><vhosts><vhost name=\"VH1\"><nodes><node name=\"NODE1\" /></nodes><service name=\"cron\" /></vhost></vhosts></rss>"))
    {
    }

    [Fact]
    public void LoginKeepsTheSessionInTheCliConfigUntilLogout()
    {
        Refused("Sign-in refused", "cli", "login", "-t", "127.0.0.1", "--port", _port, "-p", "wrong", "-y");
        Assert.False(File.Exists(Config));
        Login();
        var cluster = new XmlDocument();
        cluster.Load(Path.Combine(Data, "DxCluster.xml"));
        var config = File.ReadAllText(Config);
        Assert.Contains("\"Product\": \"DxEnterprise\"", config);
        Assert.Contains(((XmlElement)cluster.SelectSingleNode("/rss/nodes/node")!).GetAttribute("pubkey_hash"), config);
        Assert.Matches("\"Cookie\": \"[0-9a-f]{32}\"", config);
        Ok("Client-Cluster connection tested successfully.", "cli", "test-connection");
        Ok("NODE1", "cli", "invoke", "get-hostname");
        Ok("Logged out successfully", "cli", "logout");
        Refused("The session has ended", "cli", "invoke", "get-hostname");
    }

    [Fact]
    public void ClusterSettingsAreKeptByTheNodeAndReadBack()
    {
        Login();
        Ok("Global setting 'timeout.ping' is set to '12'", "cluster", "gs", "set", "--key", "PingTimeout", "--value", "12");
        Ok("does not match a known global setting", "cluster", "gs", "set", "--key", "no.such.key", "--value", "1");
        Ok("<setting name=\"no.such.key\" value=\"1\" />", "cluster", "gs", "get-active", "-o", "xml");
        Ok("is removed", "cluster", "gs", "clear", "no.such.key");
        Ok("<setting name=\"timeout.ping\" value=\"12\" />", "cluster", "get", "-o", "xml");
        Ok("Contact 'ann' is added", "cluster", "contact", "add", "--contact", "ann", "--email", "ann@example.com");
        Ok("email: ann@example.com", "cluster", "contact", "list");
        Ok("Credential 'wcred' is added", "cluster", "cred", "add", "-n", "wcred", "-u", "bob", "-p", "pw");
        Directory.CreateDirectory(Path.Combine(_dir, "share"));
        Ok("1 witness(es) set", "cluster", "witness", "add", "--path", Path.Combine(_dir, "share"), "-c", "wcred");
        Ok(Path.Combine(_dir, "share") + "||cred:wcred", "cluster", "witness", "get");
        Ok("is accessible", "cluster", "witness", "test", "--path", Path.Combine(_dir, "share"), "-c", "wcred");
        Ok("Policy 'P1' is added", "cluster", "policy", "add-notification", "-P", "p1", "--severity", "Error", "-E", "ops@example.com");
        Ok("severity=2", "cluster", "policy", "get", "-P", "p1", "-o", "xml");
        Ok("SMTP server mail.example.com is set", "cluster", "smtp", "set", "--server", "mail.example.com", "-E", "dx@example.com", "-c", "wcred");
        Ok("SMTP server mail.example.com is cleared", "cluster", "smtp", "clear", "-y");
        Ok("NODE1 is the stor coordinator", "cluster", "coordinator", "set", "--node", "node1", "--coordinator", "storage");
        Ok("name=\"stor\" node=\"NODE1\"", "cluster", "coordinator", "list", "-o", "xml");
        var otpk = Guid.NewGuid().ToString();
        Ok($"key: {otpk}", "cluster", "otpk", "set", "--otpk", otpk);
        Ok("The cluster passkey is set", "cluster", "secret", "set", "newpass");
        Refused("Sign-in refused", "cli", "login", "-t", "127.0.0.1", "--port", _port, "-p", "s3cret", "-y");
        Login(otpk);
        Login("newpass");
    }

    [Fact]
    public void NodeStateChangesAreReadBackAndActivationIsRefused()
    {
        Login();
        Ok("NODE1 is disabled", "node", "disable", "node1", "-y");
        Ok("NODE1 is frozen", "node", "freeze", "node1");
        Ok("enabled=\"false\" frozen=\"true\"", "node", "get", "-o", "xml");
        Ok("Addresses of NODE1 are set", "node", "network", "set-network", "-n", "node1", "--ip-address", "127.0.0.1,{lo}");
        Refused("is not a list of addresses", "node", "network", "set-network", "-n", "node1", "--ip-address", ",");
        Ok("ip: 127.0.0.1,{lo}", "node", "network", "get", "-n", "node1");
        Ok("Policy 'PERF1' is added", "node", "policy", "add-performance", "-n", "node1", "-V", "VH1", "--counter", "processor-consumption", "--threshold", "90%", "-P", "perf1");
        Ok("Policy 'PERF1' is updated", "node", "policy", "update-performance", "-P", "perf1", "--threshold", "95%");
        Ok("threshold: 95%", "cluster", "policy", "get", "-P", "perf1");
        Ok("<monitor app=\"SVC:CRON\" vhost=\"VH1\" name=\"DxRegMonitor\" />", "node", "monitor", "get", "--service", "service", "--monitor", "registry", "-o", "xml");
        Refused("licence server refused", "node", "license", "activate", "--license", "AAAA-BBBB-CCCC-DDDD", "--accept-eula");
        Ok("response: Unlicensed", "node", "license", "get-features");
        var logs = new XmlDocument();
        logs.LoadXml(Run("node", "get-logs", "-o", "Xml").output);
        Assert.True(File.Exists(Path.Combine(logs.SelectSingleNode("/logs/log/@path")!.Value, "DxCluster.xml")), logs.OuterXml);
        Ok("path: ", "node", "get-logs"); // a second bundle in the same second has a folder of its own
    }
}
