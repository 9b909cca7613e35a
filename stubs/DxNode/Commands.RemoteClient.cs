// Part of the DxEnterprise management node stand-in (see Program.cs): dxcli's remoteclient and remoteclient group
// groups, over the <clients> of DxVhost.xml (DxVhostInfo: <client user pass desc max-sessions>, <group name desc>
// <members>). A client's password is kept as ObtaLio's PasswordHash. Remote clients do not connect to this stand-in,
// so it has no client connections to list.
using System.Xml;
using ObtaLio;
using static DxNode.NodeState;

namespace DxNode;

static partial class Commands
{
    static readonly bool _remoteClient = Add(new()
    {
        ["get-clients"] = (s, p) => Write(w => s.State.VhostInfo.WriteClientsToXml(w, null)),
        ["add-client"] = (s, p) => SetClient(s, p, false),
        ["update-client"] = (s, p) => SetClient(s, p, true),
        ["remove-client"] = RemoveClient,
        ["get-client-detail-xml"] = (s, p) => ClientTunnels(s, Arg(p, 0), true),
        ["get-client-detail"] = (s, p) => ClientTunnels(s, Arg(p, 0), false),
        ["get-client-connections"] = (s, p) => "<connections />",
        ["add-client-group"] = (s, p) => SetClientGroup(s, p, false),
        ["update-client-group"] = (s, p) => SetClientGroup(s, p, true),
        ["remove-client-group"] = RemoveClientGroup,
    });

    static XmlElement Client(Session s, string user) =>
        FindChild(s.State.VhostContainer("clients"), "client", user, "user") ?? throw Fail($"No remote client named '{user}'.");

    static XmlElement ClientGroup(Session s, string name) =>
        FindChild(s.State.VhostContainer("clients"), "group", name) ?? throw Fail($"No remote client group named '{name}'.");

    static List<string> Members(XmlElement group) =>
        (group.SelectSingleNode("members")?.InnerText ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    static void SetMembers(Session s, XmlElement group, IEnumerable<string> members)
    {
        var e = group.SelectSingleNode("members") ?? group.AppendChild(s.State.Vhost.CreateElement("members"));
        e.InnerText = string.Join(",", members.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    // add: NAME PASSWORD(encrypted) DESCRIPTION MAX-SESSIONS GROUP,…; update: NAME PASSWORD-HASH DESCRIPTION MAX-SESSIONS GROUP,…
    static string SetClient(Session s, List<string> p, bool update)
    {
        var clients = s.State.VhostContainer("clients");
        var user = Arg(p, 0);
        var old = FindChild(clients, "client", user, "user");
        if (update != (old != null))
            throw Fail(update ? $"No remote client named '{user}'." : $"A remote client named '{user}' exists already.");
        if (!int.TryParse(Arg(p, 3), out var max) || max < -1)
            throw Fail($"'{Arg(p, 3)}' is not a number of sessions (-1 for no limit).");
        string pass;
        if (update)
            pass = PasswordHash.TryParse(Arg(p, 1), out var hash) ? hash.ToString() : throw Fail("The password is not a password hash.");
        else
            pass = Arg(p, 1) != "" ? new PasswordHash(Plain(Arg(p, 1)), null).ToString() : throw Fail("A remote client needs a password.");
        var groups = Arg(p, 4).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(g => ClientGroup(s, g)).ToList();
        var e = old ?? (XmlElement)clients.PrependChild(Element(s.State.Vhost, "client", ("user", user)));
        e.SetAttribute("pass", pass);
        e.SetAttribute("max-sessions", max.ToString());
        if (string.IsNullOrWhiteSpace(Arg(p, 2)))
            e.RemoveAttribute("desc");
        else
            e.SetAttribute("desc", Arg(p, 2));
        foreach (XmlElement g in clients.SelectNodes("group"))
            SetMembers(s, g, groups.Contains(g) ? Members(g).Append(user) : Members(g).Where(m => !m.Equals(user, StringComparison.OrdinalIgnoreCase)));
        return $"Remote client '{user}' is {(update ? "updated" : "added")}.";
    }

    static string RemoveClient(Session s, List<string> p)
    {
        var e = Client(s, Arg(p, 0));
        e.ParentNode.RemoveChild(e);
        foreach (XmlElement g in s.State.VhostContainer("clients").SelectNodes("group"))
            SetMembers(s, g, Members(g).Where(m => !m.Equals(Arg(p, 0), StringComparison.OrdinalIgnoreCase)));
        foreach (XmlElement c in s.State.VhostContainer("tunnels").SelectNodes("tunnel/client"))
            if (c.GetAttribute("user").Equals(Arg(p, 0), StringComparison.OrdinalIgnoreCase))
                c.ParentNode.RemoveChild(c);
        return $"Remote client '{Arg(p, 0)}' is removed.";
    }

    // The tunnels a client reaches, itself or through its groups, and where it listens for each.
    static string ClientTunnels(Session s, string user, bool xml)
    {
        var info = s.State.VhostInfo;
        if (!info.TryGetClient(user, out var client))
            throw Fail($"No remote client named '{user}'.");
        var reach = info.Tunnels.SelectMany(t =>
            (t.clients ?? []).Where(c => c.Item1 == client).Select(c => (tunnel: t.name, via: "", listen: c.Item2))
            .Concat((t.clientgroups ?? []).Where(g => g.Item1.members.Contains(client)).Select(g => (tunnel: t.name, via: g.Item1.name, listen: g.Item2)))).ToList();
        if (!xml)
            return string.Join(Environment.NewLine, reach.Select(r => $"{r.tunnel}: {r.listen}{(r.via == "" ? "" : " (group " + r.via + ")")}"));
        return Write(w =>
        {
            w.WriteStartElement("client");
            w.WriteAttributeString("user", client.user);
            foreach (var (tunnel, via, listen) in reach)
            {
                w.WriteStartElement("tunnel");
                w.WriteAttributeString("name", tunnel);
                w.WriteAttributeString("listen", listen.ToString());
                if (via != "")
                    w.WriteAttributeString("group", via);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        });
    }

    // NAME CLIENT,… DESCRIPTION; on update a client written as -CLIENT leaves the group.
    static string SetClientGroup(Session s, List<string> p, bool update)
    {
        var clients = s.State.VhostContainer("clients");
        var old = FindChild(clients, "group", Arg(p, 0));
        if (update != (old != null))
            throw Fail(update ? $"No remote client group named '{Arg(p, 0)}'." : $"A remote client group named '{Arg(p, 0)}' exists already.");
        var members = Arg(p, 1).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(m => !m.StartsWith('-')).ToList();
        members.ForEach(m => Client(s, m));
        var e = old ?? (XmlElement)clients.AppendChild(Element(s.State.Vhost, "group", ("name", Arg(p, 0))));
        if (string.IsNullOrWhiteSpace(Arg(p, 2)))
            e.RemoveAttribute("desc");
        else
            e.SetAttribute("desc", Arg(p, 2));
        SetMembers(s, e, members);
        return $"Remote client group '{Arg(p, 0)}' is {(update ? "updated" : "added")}: {string.Join(",", members)}.";
    }

    static string RemoveClientGroup(Session s, List<string> p)
    {
        var e = ClientGroup(s, Arg(p, 0));
        e.ParentNode.RemoveChild(e);
        foreach (XmlElement c in s.State.VhostContainer("tunnels").SelectNodes("tunnel/client"))
            if (c.GetAttribute("group").Equals(Arg(p, 0), StringComparison.OrdinalIgnoreCase))
                c.ParentNode.RemoveChild(c);
        return $"Remote client group '{Arg(p, 0)}' is removed.";
    }
}
