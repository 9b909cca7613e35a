// Part of the DxEnterprise management node stand-in (see Program.cs): the commands that the web admin (WebAdmin.cs)
// sends and dxcli does not, applied to the same XML state as the rest of the command table.
using System.Xml;
using static DxNode.NodeState;

namespace DxNode;

static partial class Commands
{
    static readonly bool _webAdmin = Add(new()
    {
        // the features this node's licence gives (activation is refused: none without a licence)
        ["get-features"] = (s, p) => !s.State.Node("").HasAttribute("license") ? "" : string.Join(",", KnownSettings.Where(g => string.IsNullOrEmpty(g.Products) || g.Products.Split(',').Contains(Product))
            .SelectMany(g => (g.FeaturesRequired ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)).Distinct()),
        // the availability group dialogs: VHOST; NODE INSTANCE LOGIN PASSWORD; VHOST AG MEMBER… (attach-ags); VHOST AG
        ["vhost-get-ags-instances"] = (s, p) => Installed(s, Vhost(s, Arg(p, 0)).SelectNodes("nodes/node/@name").OfType<XmlAttribute>().Select(a => a.Value.ToUpperInvariant()).ToList()),
        ["get-ags-available"] = AvailableAgs,
        ["import-ags"] = (s, p) => AddAgs(s, p, p.Count),
        ["get-ags-databases"] = AgsDatabases,
        ["update-dxvhost"] = UpdateVhostFile,
    });

    // The availability groups that the instance's replicas belong to, with the role the vhost's active member gives.
    static string AvailableAgs(Session s, List<string> p)
    {
        var (_, replicas) = SqlInstance(s, Arg(p, 0), Arg(p, 1));
        s.State.VhostInfo.GetCredential(Arg(p, 2), Arg(p, 3));
        return Write(w =>
        {
            w.WriteStartElement("ags");
            foreach (var replica in replicas)
            {
                var ags = (XmlElement)replica.ParentNode;
                w.WriteStartElement("detail");
                w.WriteElementString("name", ags.GetAttribute("name"));
                w.WriteElementString("role_desc", ActiveMember((XmlElement)ags.ParentNode)?.GetAttribute("name") == replica.GetAttribute("node") ? "PRIMARY" : "SECONDARY");
                w.WriteElementString("replica_server_name", replica.GetAttribute("node"));
                w.WriteElementString("endpoint_url", $"TCP://{replica.GetAttribute("node")}:{replica.GetAttribute("port")}");
                w.WriteElementString("availability_mode_desc", replica.GetAttribute("availabilitymode"));
                w.WriteEndElement();
            }
            w.WriteEndElement();
        });
    }

    // The databases of the availability groups in the vhost of AG (found by name; the dialog sends no vhost), each
    // with the group it is in, and those of the instances its replicas run on (inventory.xml) that are in none.
    static string AgsDatabases(Session s, List<string> p)
    {
        var ags = s.State.VhostContainer("vhosts").SelectNodes("vhost/ags").OfType<XmlElement>()
            .FirstOrDefault(a => a.GetAttribute("name").Equals(Arg(p, 1), StringComparison.OrdinalIgnoreCase)) ?? throw Fail($"No availability group '{Arg(p, 1)}'.");
        var installed = ags.SelectNodes("instance").OfType<XmlElement>().SelectMany(r => InstalledOn(s, r.GetAttribute("node"))
            .Where(i => i.GetAttribute("name").Equals(r.GetAttribute("name"), StringComparison.OrdinalIgnoreCase)).SelectMany(i => i.SelectNodes("database").OfType<XmlElement>()));
        return Write(w =>
        {
            w.WriteStartElement("databases");
            foreach (var db in ags.ParentNode.SelectNodes("ags/database").OfType<XmlElement>().Concat(installed).DistinctBy(d => d.GetAttribute("name").ToUpperInvariant()))
            {
                w.WriteStartElement("detail");
                w.WriteElementString("name", db.GetAttribute("name"));
                w.WriteElementString("agsname", db.ParentNode.Name == "ags" ? ((XmlElement)db.ParentNode).GetAttribute("name") : "");
                w.WriteEndElement();
            }
            w.WriteEndElement();
        });
    }

    // <rss><set-attribute select name value />…</rss>: each attribute set on the DxVhost.xml element its path selects.
    static string UpdateVhostFile(Session s, List<string> p)
    {
        var manifest = new XmlDocument();
        try { manifest.LoadXml(Arg(p, 0)); }
        catch (XmlException e) { throw Fail("The update is not XML: " + e.Message); }
        var edits = manifest.DocumentElement.ChildNodes.OfType<XmlElement>().ToList();
        var unknown = edits.FirstOrDefault(e => e.Name != "set-attribute");
        if (unknown != null)
            throw Fail($"'{unknown.Name}' is not an update of DxVhost.xml.");
        var targets = edits.Select(e => s.State.Vhost.DocumentElement.SelectSingleNode(e.GetAttribute("select")) as XmlElement
            ?? throw Fail($"No element of DxVhost.xml at '{e.GetAttribute("select")}'.")).ToList();
        for (int i = 0; i < edits.Count; i++)
            targets[i].SetAttribute(edits[i].GetAttribute("name"), edits[i].GetAttribute("value"));
        return $"DxVhost.xml is updated: {edits.Count} attribute(s) set.";
    }
}
