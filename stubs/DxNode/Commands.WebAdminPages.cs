// Part of the DxEnterprise management node stand-in (see Program.cs): the commands that the dialogs of the web admin's
// list and details pages send and dxcli does not (DlgPolicyPerformance, DlgDockerImage, DlgFormatVolume, DlgSortList),
// applied to the same XML state. The docker images are those that this machine's docker lists (`docker images`, as
// 006's DockerCli.ListImages asks it), answered as <docker id name tag created> entries.
using System.Diagnostics;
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
        ["vhost-get-docker-images"] = (s, p) => { Vhost(s, Arg(p, 0)); return DockerImages().OuterXml; },
        ["cluster-get-docker-images"] = (s, p) => DockerImages().OuterXml,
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

    // <images><docker id name tag created /></images>: the images docker lists here.
    static XmlElement DockerImages()
    {
        var psi = new ProcessStartInfo("docker", "images --no-trunc --format \"{{.Repository}}|{{.ID}}|{{.CreatedAt}}|{{.Tag}}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
        using var docker = Process.Start(psi);
        var lines = docker.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        docker.WaitForExit();
        if (docker.ExitCode != 0)
            throw Fail("docker images failed: " + docker.StandardError.ReadToEnd().Trim());
        var doc = new XmlDocument();
        var images = doc.AppendChild(doc.CreateElement("images"));
        foreach (var f in lines.Select(l => l.Split('|', 4)).Where(f => f.Length == 4))
            images.AppendChild(Element(doc, "docker", ("id", f[1]), ("name", f[0]), ("tag", f[3]), ("created", f[2])));
        return doc.DocumentElement;
    }

    // VHOST DOCKER NAME@ID: the docker's image, one that docker has (ID is the start of its id's digest).
    static string SetDockerImage(Session s, List<string> p)
    {
        var docker = FindChild(Vhost(s, Arg(p, 0)), "docker", Arg(p, 1)) ?? throw Fail($"No docker '{Arg(p, 1)}' in vhost {Arg(p, 0)}.");
        var (name, id) = (Arg(p, 2).Split('@')[0], Arg(p, 2).Split('@').ElementAtOrDefault(1) ?? "");
        var image = DockerImages().ChildNodes.OfType<XmlElement>().FirstOrDefault(i => i.GetAttribute("name") == name && id != "" && i.GetAttribute("id").Split(':').Last().StartsWith(id))
            ?? throw Fail($"Docker has no image '{Arg(p, 2)}'.");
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
