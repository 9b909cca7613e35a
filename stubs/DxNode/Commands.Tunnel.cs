// Part of the DxEnterprise management node stand-in (see Program.cs): dxcli's tunnel and tunnel addressfilter groups,
// over the <tunnels> and <addressfilters> of DxVhost.xml (DxVhostInfo). Origins are read by DxVhostInfo's
// TunnelOriginRecord, filters by ObtaLio's AddressFilter, which also writes them back. No tunnel is opened.
using System.Xml;
using ObtaLio;
using static DxNode.NodeState;

namespace DxNode;

static partial class Commands
{
    static readonly bool _tunnel = Add(new()
    {
        ["get-tunnels"] = (s, p) => Write(w => s.State.VhostInfo.WriteTunnelsToXml(w, null)),
        ["add-tunnel"] = (s, p) => SetTunnel(s, p, false),
        ["update-tunnel"] = (s, p) => SetTunnel(s, p, true),
        ["remove-tunnel"] = (s, p) => Remove(s.State.VhostContainer("tunnels"), "tunnel", Arg(p, 0)),
        ["update-tunnel-origin"] = UpdateOrigin,
        ["update-tunnel-clients"] = UpdateTunnelClients,
        ["get-addressfilters"] = (s, p) => Write(w => s.State.VhostInfo.WriteAddressFiltersToXml(w, null)),
        ["get-addressfilter"] = (s, p) => Write(w => (s.State.VhostInfo.TryGetAddressFilter(Arg(p, 0), out var f) ? f : throw Fail($"No address filter named '{Arg(p, 0)}'.")).WriteToXml(w)),
        ["update-addressfilter"] = UpdateAddressFilter,
    });

    static XmlElement Tunnel(Session s, string name) =>
        FindChild(s.State.VhostContainer("tunnels"), "tunnel", name) ?? throw Fail($"No tunnel named '{name}'.");

    // A tunnel end is a cluster member, or an alias such as .ACTIVE that only a tunnel of a vhost may use.
    static string TunnelNode(Session s, string node, string vhost) =>
        node.StartsWith('.') ? (vhost != "" ? node.ToUpperInvariant() : throw Fail($"'{node}' needs the tunnel to belong to a vhost."))
            : s.State.Node(node).GetAttribute("name");

    static XmlElement Origin(Session s, string spec, string vhost)
    {
        var origin = DxVhostInfo.TunnelOriginRecord.ParseOrigin(spec);
        if (origin.filter != null && !s.State.VhostInfo.TryGetAddressFilter(origin.filter, out _))
            throw Fail($"No address filter named '{origin.filter}'.");
        return Element(s.State.Vhost, "origin", ("node", TunnelNode(s, origin.node, vhost)), ("addr", origin.listener.ToString()), ("filter", origin.filter));
    }

    // NAME ENABLED DEST-NODE DEST-ADDRESS:PORT ORIGIN|ORIGIN… [VHOST]; an origin is NODE/ADDRESS:PORT[/FILTER].
    static string SetTunnel(Session s, List<string> p, bool update)
    {
        var tunnels = s.State.VhostContainer("tunnels");
        var old = FindChild(tunnels, "tunnel", Arg(p, 0));
        if (update != (old != null))
            throw Fail(update ? $"No tunnel named '{Arg(p, 0)}'." : $"A tunnel named '{Arg(p, 0)}' exists already.");
        var vhost = Arg(p, 5) == "" ? "" : Vhost(s, Arg(p, 5)).GetAttribute("name");
        var dest = Arg(p, 3);
        if (!Common.TryParsePort(dest[(dest.LastIndexOf(':') + 1)..], out _) || dest.LastIndexOf(':') < 1)
            throw Fail($"'{dest}' is not a target ADDRESS:PORT.");
        var e = Element(s.State.Vhost, "tunnel", ("name", Arg(p, 0).ToUpperInvariant()), ("status", Common.ParseBoolean(Arg(p, 1)) ? "" : "Disabled"), ("group", vhost));
        e.AppendChild(Element(s.State.Vhost, "dest", ("node", TunnelNode(s, Arg(p, 2), vhost)), ("addr", dest)));
        foreach (var origin in Arg(p, 4).Split('|', StringSplitOptions.RemoveEmptyEntries))
            e.AppendChild(Origin(s, origin, vhost));
        foreach (var client in old?.SelectNodes("client").OfType<XmlNode>() ?? [])
            e.AppendChild(client.CloneNode(true));
        if (old != null)
            tunnels.ReplaceChild(e, old);
        else
            tunnels.AppendChild(e);
        return $"Tunnel '{e.GetAttribute("name")}' is {(update ? "updated" : "added")}{(e.HasAttribute("status") ? ", disabled" : "")}.";
    }

    // NAME [-]ORIGIN: adds the origin, or removes it.
    static string UpdateOrigin(Session s, List<string> p)
    {
        var tunnel = Tunnel(s, Arg(p, 0));
        bool remove = Arg(p, 1).StartsWith('-');
        var origin = Origin(s, Arg(p, 1).TrimStart('-'), tunnel.GetAttribute("group"));
        var same = tunnel.SelectNodes("origin").OfType<XmlElement>()
            .FirstOrDefault(o => o.GetAttribute("node") == origin.GetAttribute("node") && o.GetAttribute("addr") == origin.GetAttribute("addr"));
        if (remove != (same != null))
            throw Fail($"Tunnel '{Arg(p, 0)}' {(remove ? "has no" : "has already an")} origin {origin.GetAttribute("node")}/{origin.GetAttribute("addr")}.");
        if (remove)
            tunnel.RemoveChild(same);
        else
            tunnel.AppendChild(origin);
        return $"Origin {origin.GetAttribute("node")}/{origin.GetAttribute("addr")} is {(remove ? "removed from" : "added to")} tunnel {tunnel.GetAttribute("name")}.";
    }

    // NAME [-]CLIENT:ADDRESS:PORT,… [-]GROUP:ADDRESS:PORT,…: the remote clients and client groups that reach the tunnel.
    static string UpdateTunnelClients(Session s, List<string> p)
    {
        var tunnel = Tunnel(s, Arg(p, 0));
        var info = s.State.VhostInfo;
        foreach (var (attr, specs) in new[] { ("user", Arg(p, 1)), ("group", Arg(p, 2)) })
            // -NAME:… takes a client off the tunnel; NAME:… or +NAME:… (the web admin's form) adds it or sets its address
            foreach (var spec in specs.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var (remove, parts) = (spec.StartsWith('-'), spec.TrimStart('-', '+').Split(':', 2));
                if (parts.Length != 2 || !Common.TryParseIPEndPoint(parts[1], out var listen, 0) || listen.Port == 0)
                    throw Fail($"'{spec}' is not NAME:ADDRESS:PORT.");
                if (attr == "user" ? !info.TryGetClient(parts[0], out _) : !info.TryGetClientGroup(parts[0], out _))
                    throw Fail($"No remote client {(attr == "user" ? "" : "group ")}named '{parts[0]}'.");
                var old = tunnel.SelectNodes("client").OfType<XmlElement>().FirstOrDefault(c => c.GetAttribute(attr).Equals(parts[0], StringComparison.OrdinalIgnoreCase));
                if (remove)
                    tunnel.RemoveChild(old ?? throw Fail($"'{parts[0]}' does not reach tunnel {tunnel.GetAttribute("name")}."));
                else if (old != null)
                    old.SetAttribute("defaultlisten", listen.ToString());
                else
                    tunnel.AppendChild(Element(s.State.Vhost, "client", (attr, parts[0]), ("defaultlisten", listen.ToString())));
            }
        return $"The clients of tunnel {tunnel.GetAttribute("name")} are updated.";
    }

    // <addressfilters><filter name>…: each filter replaces the one of its name; a filter that accepts all is removed.
    static string UpdateAddressFilter(Session s, List<string> p)
    {
        var doc = new XmlDocument();
        try { doc.LoadXml(Arg(p, 0)); }
        catch (XmlException e) { throw Fail("The address filter is not XML: " + e.Message); }
        var container = s.State.VhostContainer("addressfilters");
        var done = new List<string>();
        foreach (XmlElement e in doc.SelectNodes("/addressfilters/filter"))
        {
            if (!AddressFilter.TryParse(e, out var filter))
                throw Fail($"Address filter '{e.GetAttribute("name")}' has a rule that is not an address, subnet or action.");
            filter.Name = filter.Name.ToUpperInvariant();
            var old = FindChild(container, "filter", filter.Name);
            if (old != null)
                container.RemoveChild(old);
            if (filter.IsGeneric)
            {
                var user = s.State.VhostContainer("tunnels").SelectNodes("tunnel[origin/@filter]").OfType<XmlElement>()
                    .FirstOrDefault(t => t.SelectNodes("origin").OfType<XmlElement>().Any(o => o.GetAttribute("filter").Equals(filter.Name, StringComparison.OrdinalIgnoreCase)));
                if (user != null)
                {
                    if (old != null)
                        container.AppendChild(old);
                    throw Fail($"Address filter '{filter.Name}' is used by tunnel {user.GetAttribute("name")}.");
                }
                done.Add(old == null ? $"Address filter '{filter.Name}' accepts all; nothing is kept." : $"Address filter '{filter.Name}' is removed.");
                continue;
            }
            var written = new XmlDocument();
            written.LoadXml(Write(filter.WriteToXml));
            container.AppendChild(s.State.Vhost.ImportNode(written.DocumentElement, true));
            done.Add($"Address filter '{filter.Name}' is {(old == null ? "added" : "updated")}.");
        }
        return done.Count > 0 ? string.Join(Environment.NewLine, done) : throw Fail("No address filter given.");
    }
}
