using Xunit;

namespace Tests.DxNode;

// Runs dxcli's vhost, disk, tunnel, remoteclient, rbac and dxplus groups against the stand-in node (DxNodeRun): each
// change is read back through dxcli, and a mistake the code checks is refused.
public class DxNodeGroupTests : DxNodeRun
{
    // Node1 is a member of VH1 and of VH2 (with a docker), sees disk sdb and has SQL Server's default instance installed.
    public DxNodeGroupTests() : base(
        ("DxVhost.xml", "<rss><vhosts><vhost name=\"VH1\"><nodes><node name=\"NODE1\" /></nodes></vhost>" +
            "<vhost name=\"VH2\"><nodes><node name=\"NODE1\" /></nodes><docker name=\"WEB\" /></vhost></vhosts></rss>"),
        ("inventory.xml", "<nodes><node name=\"NODE1\"><disk id=\"sdb\" managed=\"0\" online=\"1\" unsupported=\"0\" size=\"10737418240\" />" +
            "<instance name=\"MSSQLSERVER\" data=\"/var/opt/mssql\" version=\"16.0\" /></node></nodes>"))
    {
        Login();
    }

    [Fact]
    public void VhostStartsScriptsAndAvailabilityGroupsAreReadBack()
    {
        Ok("VH1 is started on NODE1", "vhost", "start", "-V", "VH1", "-m", "node1", "-y");
        Ok("The PreStart script of VH1 is set", "vhost", "set-script", "-n", "VH1", "--type", "PreStart", "--path", "/bin/true");
        Ok("<script name=\"prestart\" filename=\"/bin/true\" />", "vhost", "get", "-V", "VH1", "-o", "xml");
        var member = Run("vhost", "ag", "member", "template", "-m", "node1", "--login", "sa", "-p", "pw").output.Trim();
        Ok("AG1 is added with NODE1", "vhost", "ag", "add", "--availability-group", "AG1", "-V", "VH1", "-m", member);
        Ok("listener of AG1 is set to port 1450", "vhost", "ag", "listener", "set", "-n", "AG1", "-V", "VH1", "--port", "1450");
        Ok("listener=\"1450\"", "vhost", "ag", "get", "-n", "AG1", "-V", "VH1", "-o", "xml");
        Refused("holds the primary replica", "vhost", "ag", "member", "resync", "-m", "node1", "--availability-group", "AG1", "-V", "VH1");
        Refused("NODE1 is a member of AG1 already", "vhost", "ag", "member", "add", "--availability-group", "AG1", "-V", "VH1", "-m", member);
        Ok("port: 5022", "vhost", "ag", "get-dbmirror", "-s", "MSSQLSERVER", "-m", "node1", "-l", "sa", "-p", "pw");
        Refused("must run on the same member", "vhost", "docker", "rehost", "-n", "web", "--source-vhost", "VH2", "--target-vhost", "VH1");
        Ok("Instance 'MSSQLSERVER' is added to VH1", "vhost", "mssql", "add", "-n", "MSSQLSERVER", "-V", "VH1", "--data-path", "/d", "--log-path", "/l", "--login", "sa", "-p", "pw");
        Ok("<dataroot>/d</dataroot>", "vhost", "mssql", "get", "-n", "MSSQLSERVER", "-V", "VH1", "-o", "xml");
        Ok("(master, tempdb) are moved", "vhost", "mssql", "relocate-system-databases", "-n", "MSSQLSERVER", "-V", "VH1", "--data-path", "/s", "--log-path", "/t", "--database", "tempdb");
        Ok("log: /t", "vhost", "mssql", "get-paths", "-n", "MSSQLSERVER", "-V", "VH1");
        Ok("VH1 is stopped", "vhost", "stop", "VH1", "-y");
        Refused("VH1 is not running", "vhost", "stop", "VH1", "-y");
        Ok("The docker 'WEB' is moved to VH1", "vhost", "docker", "rehost", "-n", "web", "--source-vhost", "VH2", "--target-vhost", "VH1");
    }

    // A docker option stored encrypted whose value does not decrypt here is left out and the rest of the vhost is read
    // (the reader stayed on the option and read it again forever); a node of its own, as the hang would stop this one.
    [Fact]
    public void DockerOptionThatDoesNotDecryptIsLeftOut()
    {
        using var node = new DxNodeRun(null, "node1", [], null, ("DxVhost.xml", "<rss><vhosts><vhost name=\"VH1\"><nodes><node name=\"NODE1\" /></nodes>" +
            "<docker name=\"WEB\" image=\"nginx\"><param name=\"-p\" value=\"8080:80\" encrypted=\"True\" /></docker></vhost></vhosts></rss>"));
        node.Login();
        var get = Task.Run(() => node.Run("vhost", "get", "-V", "VH1", "-o", "xml"));
        Assert.True(get.Wait(TimeSpan.FromSeconds(30)), "vhost get did not end");
        Assert.Contains("<docker name=\"WEB\"", get.Result.output);
    }

    [Fact]
    public void DisksVolumesAndDiskGroupsAreReadBack()
    {
        Ok("Disk 'sdb' is managed", "disk", "add", "-I", "sdb", "-L", "data1");
        Ok("DevicePath: /dev/sdb", "disk", "get-scsidetail", "-L", "data1");
        var volume = Run("disk", "volume", "create", "-L", "data1", "--size", "1Gi").output.Split("Volume ID: ")[1].Split('\n')[0].Trim();
        Ok("formatted XFS with 8192-byte blocks", "disk", "volume", "format", "-I", volume, "--filesystem", "XFS", "--block-size", "8192", "-y");
        Ok("fstype=\"XFS\" blocksize=\"8192\"", "disk", "volume", "get", volume, "-o", "xml");
        Ok("The disk group of VH1 has 1 disk(s)", "vhost", "dg", "add-disk", "-n", "VH1", "-L", "data1");
        Ok("group=\"VHOST:VH1\"", "disk", "get-managed", "-o", "xml");
        Refused("is in the disk group of VHOST:VH1", "disk", "remove", "data1", "-y");
    }

    [Fact]
    public void TunnelsAndAddressFiltersAreReadBack()
    {
        Ok("Address filter 'LAN' is added", "tunnel", "adf", "add", "-n", "lan", "-a", "10.0.0.0/8", "--deny-all");
        Refused("not an address, subnet or action", "tunnel", "adf", "add", "-n", "bad", "-a", "300.1.2.3");
        Ok("Tunnel 'T1' is added", "tunnel", "add", "-n", "t1", "--destination", "node1", "--target-port", "22", "--origin", "node1", "--origin-port", "2222", "-F", "lan");
        Ok("Tunnel 'T1' is updated, disabled", "tunnel", "disable", "t1");
        Ok("<origin node=\"NODE1\" addr=\"127.0.0.1:2222\" filter=\"LAN\" />", "tunnel", "get", "-o", "xml");
        Ok("Tunnel 'T1' is updated", "tunnel", "update", "-n", "t1", "-V", "VH1");
        Ok("<tunnel name=\"T1\" status=\"Disabled\" group=\"VH1\">", "tunnel", "get", "-o", "xml");
        Refused("is used by tunnel T1", "tunnel", "adf", "remove", "lan");
        Ok("<default action=\"deny\" />", "tunnel", "adf", "get", "-F", "lan", "-o", "xml");
    }

    [Fact]
    public void RemoteClientsAndGroupsAreReadBack()
    {
        Ok("Remote client group 'ops' is added", "rc", "group", "add", "-n", "ops");
        Ok("Remote client 'alice' is added", "rc", "add", "-n", "alice", "-p", "pw1", "--client-group", "ops");
        Ok("Remote client 'bob' is added", "rc", "add", "-n", "bob", "-p", "pw2", "--max-sessions", "2");
        Ok("is updated: alice,bob", "rc", "group", "add-client", "--client-group", "ops", "-r", "bob");
        Ok("<members>alice,bob</members>", "rc", "get", "-o", "xml");
        Refused("exists already", "rc", "add", "-n", "alice", "-p", "x");
        Ok("<connections />", "rc", "get-connections", "-o", "xml");
        Ok("secret=", "rc", "export-config");
    }

    [Fact]
    public void AnUpdatedRemoteClientPasswordIsHashedFromItsPlainText()
    {
        Ok("Remote client 'bob' is added", "rc", "add", "-n", "bob", "-p", "pw");
        Ok("Remote client 'bob' is updated", "rc", "update", "-n", "bob", "-p", "pw2");
        var hash = Run("rc", "get", "-o", "xml").output.Split("pass=\"")[1].Split('"')[0];
        Assert.Equal(hash, new ObtaLio.PasswordHash("pw2", Convert.FromBase64String(hash.Split('$')[2])).ToString());
    }

    [Fact]
    public void AuthenticatorsAreKeptAndLookedUp()
    {
        Ok("LDAP authenticator 'admin' is added", "rbac", "auth", "ldap", "add", "--server", "ldap.example.com", "-u", "cn=admin,dc=example,dc=com", "-p", "secret");
        Ok("LDAP authenticator 'admin' is updated", "rbac", "auth", "ldap", "update", "--server", "ldap2.example.com");
        Ok("server=\"ldap2.example.com\" binddn=\"cn=admin,dc=example,dc=com\"", "rbac", "auth", "get", "-o", "xml");
        Ok("The observer password is set", "rbac", "set-observer-password", "watch");
        Ok("<user name=\"observer\" />", "rbac", "auth", "get-users", "-n", "observer", "--pattern", "obs*", "-o", "xml");
        Refused("has no user 'nobody'", "rbac", "auth", "get-user", "-n", "observer", "-u", "nobody");
    }

    // dxplus is in dxcli's tree when DxPlus is the configured product; boost sends the group and its port.
    [Fact]
    public void DxPlusBoostsAnAvailabilityGroup()
    {
        Ok("'Active.Product' to 'DxPlus'", "cli", "config", "set-value", "--key", "Active.Product", "--value", "DxPlus");
        Ok("AG1 is boosted through 1 tunnel(s) from port 7100", "dxplus", "boost", "-N", "node1", "-s", "MSSQLSERVER", "--availability-group", "ag1", "-l", "sa", "-p", "pw", "--port", "7100");
        Ok("tunnelport: 7100", "dxplus", "get");
    }

    // Removing the only rule of a deny-all filter keeps the filter and its default.
    [Fact]
    public void RemovingTheLastRuleKeepsADenyAllFilter()
    {
        Ok("Address filter 'LAN' is added", "tunnel", "adf", "add", "-n", "lan", "-a", "10.0.0.0/8", "--deny-all");
        Ok("Address filter 'LAN' is updated", "tunnel", "adf", "remove-rule", "-n", "lan", "-a", "10.0.0.0/8");
        Ok("<default action=\"deny\" />", "tunnel", "adf", "get", "-F", "lan", "-o", "xml");
    }

    // The ACL that DxVhost.xml keeps for the remote clients is read back with them (it was taken for the witnesses').
    [Fact]
    public void RemoteClientsAclIsReadBackWithTheClients()
    {
        using var node = new DxNodeRun(null, "node1", [], null, ("DxVhost.xml",
            "<rss><clients><acl><allow group=\"ops\" privs=\"r\" /></acl><client user=\"alice\" /></clients></rss>"));
        node.Login();
        node.Ok("<allow group=\"ops\" privs=\"r\" />", "rc", "get", "-o", "xml");
    }
}
