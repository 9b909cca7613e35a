// Part of the DxEnterprise management node stand-in (see Program.cs): the commands that the web admin (WebAdmin.cs)
// sends and dxcli does not, applied to the same XML state as the rest of the command table.
using static DxNode.NodeState;

namespace DxNode;

static partial class Commands
{
    static readonly Dictionary<string, Handler> _webAdmin = new()
    {
        ["get-features"] = (s, p) => string.Join(",", KnownSettings.Where(g => string.IsNullOrEmpty(g.Products) || g.Products.Split(',').Contains(Product))
            .SelectMany(g => (g.FeaturesRequired ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)).Distinct()),
        ["cluster-add-vhost"] = AddVhost,
        ["cluster-remove-vhost"] = (s, p) => Remove(s.State.VhostContainer("vhosts"), "vhost", Arg(p, 0)),
    };

    // NAME MEMBERS: a vhost with its members, comma-separated.
    static string AddVhost(Session s, List<string> p)
    {
        var vhosts = s.State.VhostContainer("vhosts");
        string name = Arg(p, 0).ToUpperInvariant();
        if (name == "" || FindChild(vhosts, "vhost", name) != null)
            throw Fail(name == "" ? "No vhost named." : $"A vhost named '{name}' exists already.");
        var vhost = vhosts.AppendChild(Element(s.State.Vhost, "vhost", ("name", name)));
        var nodes = vhost.AppendChild(s.State.Vhost.CreateElement("nodes"));
        foreach (var node in Arg(p, 1).Split(',', StringSplitOptions.RemoveEmptyEntries))
            nodes.AppendChild(Element(s.State.Vhost, "node", ("name", s.State.Node(node).GetAttribute("name"))));
        return $"Vhost '{name}' is added.";
    }
}
