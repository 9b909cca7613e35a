// Part of the DxEnterprise management node stand-in (see Program.cs): the commands that the dialogs of the web admin's
// list and details pages send and dxcli does not (DlgPolicyPerformance, DlgDockerImage, DlgFormatVolume, DlgSortList),
// applied to the same XML state. A member's docker images are <image id name tag created> entries of its node in
// inventory.xml, as its installed SQL Server instances are; no docker daemon is reached.
using System.Xml;
using ObtaLio;
using static DxNode.NodeState;

namespace DxNode;

static partial class Commands
{
    static readonly bool _webAdminPages = Add(new()
    {
        ["get-counters"] = (s, p) => Write(w =>
        {
            w.WriteStartElement("counters");
            foreach (var c in DxVhostInfo.PerfPolicyInfoDefault)
                w.WriteElementString("counter", c.performance_policy_type);
            w.WriteEndElement();
        }),
        ["vhost-get-docker-images"] = (s, p) => Write(w =>
        {
            w.WriteStartElement("images");
            foreach (var image in DockerImages(s, Arg(p, 0)))
            {
                w.WriteStartElement("docker");
                foreach (XmlAttribute a in image.Attributes)
                    w.WriteAttributeString(a.Name, a.Value);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }),
        ["vhost-set-docker-image"] = SetDockerImage,
        ["volume-get-format-options"] = (s, p) =>
        {
            Volume(s, Arg(p, 0));
            return "<options>" + string.Concat(new[] { "EXT3", "EXT4", "XFS" }.Select(fs =>
                $"<fs type=\"{fs}\"><format blocksizes=\"{(fs == "XFS" ? "512,1024,2048,4096" : "1024,2048,4096")}\" compression=\"false\" quickformat=\"true\" /></fs>")) + "</options>";
        },
        // the same parameters as format-volume, the last one the extra options
        ["format-volume-ex2"] = FormatVolume,
        ["set-cluster-members"] = SetClusterMembers,
    });

    // The images that every member of the vhost has, each once.
    static IEnumerable<XmlElement> DockerImages(Session s, string vhost)
    {
        var members = Vhost(s, vhost).SelectNodes("nodes/node/@name").OfType<XmlAttribute>().Select(a => a.Value.ToUpperInvariant()).ToList();
        var nodes = s.State.Inventory.SelectNodes("/nodes/node").OfType<XmlElement>().Where(n => members.Contains(n.GetAttribute("name"))).ToList();
        return nodes.SelectMany(n => n.SelectNodes("image").OfType<XmlElement>()).DistinctBy(i => i.GetAttribute("id"))
            .Where(i => nodes.All(n => n.SelectSingleNode($"image[@id='{i.GetAttribute("id")}']") != null));
    }

    // VHOST DOCKER NAME@ID: the docker's image, one that the vhost's members have (ID is the start of its id's digest).
    static string SetDockerImage(Session s, List<string> p)
    {
        var docker = FindChild(Vhost(s, Arg(p, 0)), "docker", Arg(p, 1)) ?? throw Fail($"No docker '{Arg(p, 1)}' in vhost {Arg(p, 0)}.");
        var (name, id) = (Arg(p, 2).Split('@')[0], Arg(p, 2).Split('@').ElementAtOrDefault(1) ?? "");
        var image = DockerImages(s, Arg(p, 0)).FirstOrDefault(i => i.GetAttribute("name") == name && id != "" && i.GetAttribute("id").Split(':').Last().StartsWith(id))
            ?? throw Fail($"The members of vhost {Arg(p, 0)} have no image '{Arg(p, 2)}'.");
        docker.SetAttribute("image", name + ":" + image.GetAttribute("tag"));
        return $"The image of docker '{Arg(p, 1)}' is {docker.GetAttribute("image")}.";
    }

    // <nodes><node name ip /></nodes>: each listed member's addresses, in their order.
    static string SetClusterMembers(Session s, List<string> p)
    {
        var doc = new XmlDocument();
        try { doc.LoadXml(Arg(p, 0)); }
        catch (XmlException e) { throw Fail("The member list is not XML: " + e.Message); }
        foreach (XmlElement n in doc.SelectNodes("/nodes/node"))
            SetAddresses(s, [n.GetAttribute("name"), n.GetAttribute("ip")]);
        return "The cluster members are updated.";
    }
}
