// Part of the DxEnterprise management node stand-in (see Program.cs): the cluster's state as XML files in the data
// folder. DxCluster.xml is read by DxClusterInfo (members, cluster passkey, OTPK, remote clients' secret, cluster
// global settings; each <node> also carries this stand-in's enabled/frozen/license attributes), DxVhost.xml by
// DxVhostInfo (contacts, policies, witnesses, SMTP, credentials through its CredentialStore, the other global
// settings), coordinators.xml holds the coordinator of each role as get-coordinators answers it, sessions.xml the
// sign-in cookies, inventory.xml what each member node has (as get-disks and cluster-get-sql-instances answer it): its
// block devices (<disk>, with <parts><part volid>, and <volume>) and its installed SQL Server instances (<instance name
// data version>, with their <database name>). On the first start it lists this machine's block devices, none managed. With --cluster the data folder
// is dxcluster's work directory, whose DxCluster.xml dxcluster writes too: the files are read under dxcluster's lock
// (Common.OpenConfigFile); DxCluster.xml is read again before each command, and written, locked, only when it changed.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using ObtaLio;

namespace DxNode;

class NodeState
{
    public readonly string Folder, Name;
    public readonly X509Certificate2 Certificate;
    public readonly XmlDocument Cluster, Vhost, Coordinators, Sessions, Inventory;
    string _clusterXml; // DxCluster.xml as last read or written

    public NodeState(string folder, string name, string passkey)
    {
        Folder = Path.GetFullPath(folder);
        Name = name.ToUpperInvariant();
        Directory.CreateDirectory(Folder);
        var pfx = Path.Combine(Folder, "node.pfx");
        if (!File.Exists(pfx))
            File.WriteAllBytes(pfx, DxComSecurityContext.CreateSelfSignedCertificate("DxNode", Name, RSA.Create(2048)).Export(X509ContentType.Pfx));
        Certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null, X509KeyStorageFlags.Exportable);
        var hash = Convert.ToBase64String(DxComSecurityContext.GetPublicKeyHash(Certificate));
        var secret = string.IsNullOrEmpty(passkey) ? "" : $"<secret>{Common.Encrypt(passkey)}</secret>";
        Cluster = Load("DxCluster.xml", $"<rss><nodes><node name=\"{Name}\" ip=\"127.0.0.1\" hostname=\"{Environment.MachineName}\" pubkey_hash=\"{hash}\" " +
            $"status=\"Active\" role=\"coordinator\" os=\"Linux\" version=\"{Commands.Version}\" /></nodes>{secret}<clusterid>{Guid.NewGuid()}</clusterid>" +
            $"<clientsecret>{Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))}</clientsecret></rss>");
        Vhost = Load("DxVhost.xml", "<rss />");
        Coordinators = Load("coordinators.xml", $"<result><coord name=\"cluster\" node=\"{Name}\" /><coord name=\"app\" node=\"{Name}\" />" +
            $"<coord name=\"stor\" node=\"{Name}\" /></result>");
        Sessions = Load("sessions.xml", "<sessions />");
        Inventory = Load("inventory.xml", $"<nodes><node name=\"{Name}\">{string.Concat(BlockDevices())}</node></nodes>");
        _clusterXml = Cluster.OuterXml;
    }

    static IEnumerable<string> BlockDevices() =>
        (Directory.Exists("/sys/block") ? Directory.GetDirectories("/sys/block") : [])
            .Select(d => (id: Path.GetFileName(d), sectors: long.TryParse(File.ReadAllText(Path.Combine(d, "size")).Trim(), out var n) ? n : 0))
            .Where(d => d.sectors > 0)
            .Select(d => $"<disk id=\"{d.id}\" managed=\"0\" online=\"1\" unsupported=\"0\" size=\"{d.sectors * 512}\" />");

    XmlDocument Load(string file, string initial)
    {
        var doc = new XmlDocument();
        var path = Path.Combine(Folder, file);
        if (File.Exists(path))
            using (var f = Common.OpenConfigFile(path, FileMode.Open, false, 30000))
                doc.Load(f);
        else
        {
            doc.LoadXml(initial);
            doc.Save(path);
        }
        return doc;
    }

    /// <summary>Writes the documents back to their files.</summary>
    public void Save()
    {
        if (Cluster.OuterXml != _clusterXml)
            using (var f = Common.OpenConfigFile(Path.Combine(Folder, "DxCluster.xml"), FileMode.OpenOrCreate, true, 30000))
            {
                f.SetLength(0);
                Cluster.Save(f);
                _clusterXml = Cluster.OuterXml;
            }
        Vhost.Save(Path.Combine(Folder, "DxVhost.xml"));
        Coordinators.Save(Path.Combine(Folder, "coordinators.xml"));
        Sessions.Save(Path.Combine(Folder, "sessions.xml"));
        Inventory.Save(Path.Combine(Folder, "inventory.xml"));
    }

    /// <summary>Reads DxCluster.xml again (dxcluster may have changed it).</summary>
    public void LoadCluster()
    {
        using (var f = Common.OpenConfigFile(Path.Combine(Folder, "DxCluster.xml"), FileMode.Open, false, 30000))
            Cluster.Load(f);
        _clusterXml = Cluster.OuterXml;
    }

    public DxClusterInfo ClusterInfo => DxClusterInfo.Load(Cluster);
    public DxVhostInfo VhostInfo => DxVhostInfo.Load(Vhost);

    /// <summary>Applies a change made on the DxClusterInfo model to DxCluster.xml.</summary>
    public void Merge(DxClusterInfo info) => info.MergeToXml(Cluster);

    /// <summary>The &lt;node&gt; element of a cluster member; empty names this node.</summary>
    public XmlElement Node(string name)
    {
        name = string.IsNullOrEmpty(name) ? Name : name.ToUpperInvariant();
        return Cluster.SelectNodes("/*/nodes/node").OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("name") == name)
            ?? throw new CommandResultException(1, name + " is not a member of this cluster.");
    }

    /// <summary>A top-level container of DxVhost.xml, made when missing.</summary>
    public XmlElement VhostContainer(string name)
    {
        if (Vhost.DocumentElement.SelectSingleNode(name) is XmlElement e)
            return e;
        return (XmlElement)Vhost.DocumentElement.AppendChild(Vhost.CreateElement(name));
    }

    public static XmlElement Element(XmlDocument doc, string name, params (string name, string value)[] attrs)
    {
        var e = doc.CreateElement(name);
        foreach (var (n, v) in attrs)
            if (!string.IsNullOrEmpty(v))
                e.SetAttribute(n, v);
        return e;
    }

    /// <summary>XML written by one of ObtaLio's writers, as a command's answer.</summary>
    public static string Write(Action<XmlWriter> write)
    {
        var sb = new StringBuilder();
        using (var w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
            write(w);
        return sb.ToString();
    }
}
