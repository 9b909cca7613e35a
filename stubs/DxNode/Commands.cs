// Part of the DxEnterprise management node stand-in (see Program.cs): the command table. Each DxCom command name maps
// to a small handler over the XML state (NodeState); a handler returns the answer's text or throws
// CommandResultException. A command that no handler knows is refused as not supported. The Commands.*.cs files hold
// the handlers of other command groups and add them to the table through Add from their own static fields.
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Xml;
using ObtaLio;
using static DxNode.NodeState;

namespace DxNode;

static partial class Commands
{
    public static readonly string Version = typeof(Commands).Assembly.GetName().Version.ToString();
    const string Product = "DxEnterprise";

    delegate string Handler(Session s, List<string> p);

    // Commands a connection may send before it signs in.
    static readonly HashSet<string> _open = ["dxcom-version", "login", "get-session"];

    static Dictionary<string, Handler> _table;

    static bool Add(Dictionary<string, Handler> entries)
    {
        foreach (var (name, handler) in entries)
            (_table ??= new()).Add(name, handler);
        return true;
    }

    static readonly bool _cluster = Add(new()
    {
        // sign-in and the cli group
        ["dxcom-version"] = (s, p) => DxComEndpoint.ProtocolVersion.ToString(),
        ["login"] = Login,
        ["get-session"] = GetSession,
        ["delete-session"] = DeleteSession,
        ["get-producttype"] = (s, p) => Product,
        ["get-dxversion"] = (s, p) => Version,
        ["get-hostname"] = (s, p) => s.State.Name,
        // cluster
        ["get-cluster-nodes"] = GetClusterNodes,
        ["get-vhosts"] = (s, p) => Write(w => s.State.VhostInfo.WriteToXml(w, null)),
        ["cluster-set-secret"] = SetSecret,
        ["list-globalsettings"] = (s, p) => GlobalSettingInfo.GetPlain(KnownSettings, product: Product),
        ["list-globalsettings-xml"] = (s, p) => GlobalSettingInfo.GetXml(KnownSettings, product: Product),
        ["get-globalsettings"] = GetGlobalSettings,
        ["set-globalsetting"] = SetGlobalSetting,
        ["remove-globalsetting"] = RemoveGlobalSetting,
        ["get-contacts"] = (s, p) => Write(w => s.State.VhostInfo.WriteContactsToXml(w, null)),
        ["add-contact"] = (s, p) => SetContact(s, p, false),
        ["update-contact"] = (s, p) => SetContact(s, p, true),
        ["remove-contact"] = (s, p) => Remove(s.State.VhostContainer("contacts"), "contact", Arg(p, 0)),
        ["get-cred"] = (s, p) => Write(w => s.State.VhostInfo.WriteCredentialsToXml(w, null)),
        ["add-cred"] = (s, p) => SetCredential(s, p, false),
        ["update-cred"] = (s, p) => SetCredential(s, p, true),
        ["remove-cred"] = (s, p) => Remove(s.State.VhostContainer("credentials"), "credential", Arg(p, 0)),
        ["get-policies"] = (s, p) => Write(w => s.State.VhostInfo.WritePoliciesToXml(w, null)),
        ["get-policy"] = GetPolicy,
        ["add-policy"] = (s, p) => SetPolicy(s, p, false),
        ["update-policy"] = (s, p) => SetPolicy(s, p, true),
        ["remove-policy"] = RemovePolicy,
        ["get-otpk"] = GetOtpk,
        ["set-otpk"] = SetOtpk,
        ["clear-otpk"] = (s, p) => { var info = s.State.ClusterInfo; info.otpk = null; s.State.Merge(info); return "The OTPK is cleared."; },
        ["get-witness"] = GetWitness,
        ["set-witness"] = SetWitness,
        ["test-witness-ex"] = TestWitness,
        ["add-smtp"] = SetSmtp,
        ["remove-smtp"] = RemoveSmtp,
        ["get-coordinators"] = (s, p) => s.State.Coordinators.DocumentElement.OuterXml,
        ["get-coordinator-status"] = CoordinatorStatus,
        ["set-coordinator"] = (s, p) => SetCoordinator(s, "cluster", Arg(p, 0)),
        ["set-appcoordinator"] = (s, p) => SetCoordinator(s, "app", Arg(p, 0)),
        ["set-storcoordinator"] = (s, p) => SetCoordinator(s, "stor", Arg(p, 0)),
        // node
        ["get-node-detail"] = (s, p) => s.State.Node(Arg(p, 0)).OuterXml,
        ["get-node-detail-xml"] = (s, p) => s.State.Node(Arg(p, 0)).OuterXml,
        ["cluster-enable-node"] = (s, p) => SetNodeState(s, Arg(p, 0), "enabled", null, "enabled"),
        ["cluster-disable-node"] = (s, p) => SetNodeState(s, Arg(p, 0), "enabled", "false", "disabled"),
        ["freeze-node"] = (s, p) => SetNodeState(s, Arg(p, 0), "frozen", "true", "frozen"),
        ["unfreeze-node"] = (s, p) => SetNodeState(s, Arg(p, 0), "frozen", null, "unfrozen"),
        ["remove-cluster-members"] = RemoveMembers,
        ["import-cluster-members"] = Join,
        ["resync"] = (s, p) => Resync(s, false),
        ["cluster-resync"] = (s, p) => Resync(s, true),
        ["collect-log"] = CollectLog,
        ["get-license-request"] = LicenseRequest,
        ["set-license"] = SetLicense,
        ["get-license"] = GetLicense,
        ["get-license-detail"] = (s, p) => LicenseXml(s.State.Node(Arg(p, 0))),
        ["cluster-get-licenses"] = (s, p) => $"<licenses>{string.Concat(s.State.Cluster.SelectNodes("/*/nodes/node").OfType<XmlElement>().Select(LicenseXml))}</licenses>",
        ["cluster-get-features"] = GetFeatures,
        ["get-monitored-apps"] = (s, p) => Monitors(s, p, null, false),
        ["get-monitored-dockers"] = (s, p) => Monitors(s, p, PolicyObjectType.Docker, false),
        ["get-monitored-instances"] = (s, p) => Monitors(s, p, PolicyObjectType.SqlInstance, false),
        ["get-monitored-services"] = (s, p) => Monitors(s, p, PolicyObjectType.Service, false),
        ["get-monitored-shares"] = (s, p) => Monitors(s, p, PolicyObjectType.FileShare, false),
        ["reload-monitored-apps"] = (s, p) => Monitors(s, p, null, true),
        ["reload-monitored-dockers"] = (s, p) => Monitors(s, p, PolicyObjectType.Docker, true),
        ["reload-monitored-instances"] = (s, p) => Monitors(s, p, PolicyObjectType.SqlInstance, true),
        ["reload-monitored-services"] = (s, p) => Monitors(s, p, PolicyObjectType.Service, true),
        ["reload-monitored-shares"] = (s, p) => Monitors(s, p, PolicyObjectType.FileShare, true),
        ["get-interfaces"] = GetInterfaces,
        ["set-cluster-member-addresses"] = SetAddresses,
    });

    public static string Run(Session s, string action, List<string> p)
    {
        if (!_table.TryGetValue(action, out var handler) && !Forward.Handles(action))
            throw new CommandResultException(1, "Command not supported: " + action);
        if (s.User == null && !_open.Contains(action))
            throw new CommandResultException(1, "Not signed in: log in with the cluster passkey first.");
        lock (s.State)
        {
            s.State.LoadCluster();
            var result = Forward.Handles(action) ? Forward.Run(s, action, p, handler == null ? null : (x, y) => handler(x, y)) : handler(s, p);
            s.State.Save();
            return result;
        }
    }

    static string Arg(List<string> p, int i) => i < p.Count ? p[i] : "";

    static CommandResultException Fail(string text) => new(1, text);

    static string Plain(string text)
    {
        try { return Common.Decrypt(text); }
        catch { return text; }
    }

    static XmlElement FindChild(XmlElement parent, string name, string value, string attr = "name") =>
        parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == name && e.GetAttribute(attr).Equals(value, StringComparison.OrdinalIgnoreCase));

    static string Remove(XmlElement parent, string name, string value)
    {
        var e = FindChild(parent, name, value) ?? throw Fail($"No {name} named '{value}'.");
        parent.RemoveChild(e);
        return $"The {name} '{value}' is removed.";
    }

    #region Sign-in
    static string Login(Session s, List<string> p)
    {
        var info = s.State.ClusterInfo;
        string user = Arg(p, 0), key = Arg(p, 1);
        bool ok = Guid.TryParse(key, out var otpk)
            ? info.otpk != null && info.otpk_ttl > DateTime.UtcNow && otpk.ToByteArray().SequenceEqual(info.otpk)
            : info.secret != null && Plain(info.secret) == Plain(key);
        if (user != "admin" || !ok)
            throw Fail("Sign-in refused: wrong user or passkey.");
        s.User = user;
        return "Signed in as " + user;
    }

    // "-1" makes a cookie for the signed-in connection; a cookie signs the connection in as its user.
    static string GetSession(Session s, List<string> p)
    {
        var cookie = Arg(p, 0);
        var sessions = s.State.Sessions;
        if (cookie == "-1")
        {
            if (s.User == null)
                throw Fail("Not signed in.");
            s.Cookie = Guid.NewGuid().ToString("N");
            sessions.DocumentElement.AppendChild(Element(sessions, "session", ("cookie", s.Cookie), ("user", s.User)));
            return s.Cookie;
        }
        var e = FindChild(sessions.DocumentElement, "session", cookie, "cookie") ?? throw Fail("The session has ended; log in again.");
        (s.User, s.Cookie) = (e.GetAttribute("user"), cookie);
        return cookie;
    }

    static string DeleteSession(Session s, List<string> p)
    {
        var sessions = s.State.Sessions.DocumentElement;
        var e = FindChild(sessions, "session", s.Cookie ?? "", "cookie") ?? throw Fail("This connection has no session.");
        sessions.RemoveChild(e);
        s.Cookie = null;
        return "Session deleted.";
    }
    #endregion

    #region Cluster
    static string GetClusterNodes(Session s, List<string> p)
    {
        var doc = new XmlDocument();
        var info = s.State.ClusterInfo;
        info.MergeToXml(doc, DxClusterInfo.FilterFlags.GlobalSettings);
        // the remote clients' secret, which remoteclient export-config hands out
        if (info.clientsecret != null)
            doc.DocumentElement.AppendChild(doc.CreateElement("clientsecret")).InnerText = Convert.ToBase64String(info.clientsecret);
        return doc.DocumentElement.OuterXml;
    }

    static string SetSecret(Session s, List<string> p)
    {
        var info = s.State.ClusterInfo;
        var passkey = Plain(Arg(p, 0)); // the web admin sends an empty passkey encrypted
        info.secret = passkey == "" ? null : Common.Encrypt(passkey);
        s.State.Merge(info);
        return info.secret == null ? "The cluster passkey is cleared." : "The cluster passkey is set.";
    }

    static IEnumerable<GlobalSettingInfo> KnownSettings => DxClusterInfo.KnownGlobalSettings.Concat(DxVhostInfo.KnownGlobalSettings);

    // A key is a setting's id or name; dxcluster's settings live in DxCluster.xml, the others in DxVhost.xml.
    static GlobalSettingInfo Known(string key) =>
        KnownSettings.FirstOrDefault(g => g.ID.Equals(key, StringComparison.OrdinalIgnoreCase) || g.Name.Equals(key, StringComparison.OrdinalIgnoreCase));

    static string GetGlobalSettings(Session s, List<string> p) => Write(w =>
    {
        w.WriteStartElement("globalsettings");
        foreach (var (name, value) in s.State.ClusterInfo.globalsettings.Concat(s.State.VhostInfo.globalsettings))
        {
            w.WriteStartElement("setting");
            w.WriteAttributeString("name", name);
            w.WriteAttributeString("value", value);
            w.WriteEndElement();
        }
        w.WriteEndElement();
    });

    static string SetGlobalSetting(Session s, List<string> p)
    {
        var known = Known(Arg(p, 0));
        string key = known?.ID ?? Arg(p, 0), value = Arg(p, 1);
        if (key == "")
            throw Fail("No global setting named.");
        if (known?.ServiceOwner == "dxcluster")
        {
            var info = s.State.ClusterInfo;
            info.globalsettings[key] = value;
            s.State.Merge(info);
        }
        else
        {
            var settings = s.State.VhostContainer("globalsettings");
            var e = FindChild(settings, "setting", key) ?? (XmlElement)settings.AppendChild(Element(s.State.Vhost, "setting", ("name", key)));
            e.SetAttribute("value", value);
        }
        return $"Global setting '{key}' is set to '{value}'.";
    }

    static string RemoveGlobalSetting(Session s, List<string> p)
    {
        var key = Known(Arg(p, 0))?.ID ?? Arg(p, 0);
        var info = s.State.ClusterInfo;
        if (info.globalsettings.Remove(key))
        {
            s.State.Merge(info);
            return $"Global setting '{key}' is cleared.";
        }
        return Remove(s.State.VhostContainer("globalsettings"), "setting", key);
    }

    static string SetContact(Session s, List<string> p, bool update)
    {
        var contacts = s.State.VhostContainer("contacts");
        var e = FindChild(contacts, "contact", Arg(p, 0));
        if (update != (e != null))
            throw Fail(update ? $"No contact named '{Arg(p, 0)}'." : $"A contact named '{Arg(p, 0)}' exists already.");
        e ??= (XmlElement)contacts.AppendChild(Element(s.State.Vhost, "contact", ("name", Arg(p, 0))));
        e.SetAttribute("email", Arg(p, 1));
        return $"Contact '{Arg(p, 0)}' is {(update ? "updated" : "added")}.";
    }

    // NAME login USER PASSWORD, or NAME kerberos TICKET-CACHE
    static string SetCredential(Session s, List<string> p, bool update)
    {
        var store = s.State.VhostContainer("credentials");
        var e = FindChild(store, "credential", Arg(p, 0));
        if (update != (e != null))
            throw Fail(update ? $"No credential named '{Arg(p, 0)}'." : $"A credential named '{Arg(p, 0)}' exists already.");
        e ??= (XmlElement)store.AppendChild(Element(s.State.Vhost, "credential", ("name", Arg(p, 0))));
        e.RemoveAttribute("krbtgt");
        e.RemoveAttribute("login");
        e.RemoveAttribute("password");
        if (Arg(p, 1) == "kerberos")
            e.SetAttribute("krbtgt", Arg(p, 2));
        else
        {
            e.SetAttribute("login", Arg(p, 2));
            e.SetAttribute("password", Arg(p, 3));
        }
        return $"Credential '{Arg(p, 0)}' is {(update ? "updated" : "added")}.";
    }

    static string GetPolicy(Session s, List<string> p)
    {
        var info = s.State.VhostInfo;
        var rec = info.Policies.FirstOrDefault(r => r.Id.Equals(Arg(p, 0), StringComparison.OrdinalIgnoreCase)) ?? throw Fail($"No policy with ID '{Arg(p, 0)}'.");
        return Write(w => info.WriteRecordToXml(w, rec, null));
    }

    // TYPE ID DESCRIPTION COUNTER OBJECT THRESHOLD EMAIL SCRIPT PRIORITY ENABLED then VHOST, or the filters of a FILTER policy.
    static string SetPolicy(Session s, List<string> p, bool update)
    {
        string type = Arg(p, 0).ToUpperInvariant(), id = Arg(p, 1).ToUpperInvariant(), counter = Arg(p, 3).ToLowerInvariant(), threshold = Arg(p, 5);
        var policies = s.State.VhostContainer("policies");
        var old = policies.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("type") == type && e.GetAttribute("id") == id);
        if (update != (old != null))
            throw Fail(update ? $"No {type} policy with ID '{id}'." : $"Policy '{id}' exists already.");
        if ((type == "PERF" || type == "ALLOC") && !DxVhostInfo.ValidatePolicyThreshold(type, counter, threshold))
            throw Fail($"'{threshold}' is not a threshold for {counter}.");
        var e = Element(s.State.Vhost, "policy", ("type", type), ("id", id), ("counter", counter), ("objectname", Arg(p, 4)),
            ("enabled", bool.TryParse(Arg(p, 9), out var on) && !on ? "false" : "true"), ("description", Arg(p, 2)), ("threshold", threshold));
        if (type != "FILTER" && Arg(p, 10) != "")
            e.SetAttribute("vhost", Arg(p, 10));
        foreach (var (action, value) in new[] { ("email", Arg(p, 6)), ("script", Arg(p, 7)), ("qos", Arg(p, 8)) })
            if (value != "")
                e.AppendChild(Element(s.State.Vhost, "action", ("type", action), ("value", value)));
        if (type == "FILTER")
            foreach (var filter in p.Skip(10))
                e.AppendChild(s.State.Vhost.CreateElement("filter")).InnerText = filter;
        if (old != null)
            policies.ReplaceChild(e, old);
        else
            policies.AppendChild(e);
        if (!s.State.VhostInfo.TryGetPolicy(new DxVhostInfo.PolicyId(type, id), out _))
        {
            policies.RemoveChild(e);
            if (old != null)
                policies.AppendChild(old);
            throw Fail($"The {type} policy '{id}' is not valid.");
        }
        return $"Policy '{id}' is {(update ? "updated" : "added")}.";
    }

    static string RemovePolicy(Session s, List<string> p)
    {
        var policies = s.State.VhostContainer("policies");
        var e = policies.ChildNodes.OfType<XmlElement>().FirstOrDefault(x =>
            x.GetAttribute("type").Equals(Arg(p, 0), StringComparison.OrdinalIgnoreCase) && x.GetAttribute("id").Equals(Arg(p, 1), StringComparison.OrdinalIgnoreCase));
        policies.RemoveChild(e ?? throw Fail($"No {Arg(p, 0)} policy with ID '{Arg(p, 1)}'."));
        return $"Policy '{Arg(p, 1)}' is removed.";
    }

    static string GetOtpk(Session s, List<string> p)
    {
        var info = s.State.ClusterInfo;
        return info.otpk == null ? "No OTPK is set."
            : $"<otpk key=\"{new Guid(info.otpk)}\" expiry=\"{info.otpk_ttl.ToString("s", CultureInfo.InvariantCulture)}Z\" />";
    }

    // EXPIRY (UTC, sortable) GUID
    static string SetOtpk(Session s, List<string> p)
    {
        if (!DateTime.TryParse(Arg(p, 0), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var ttl) || ttl <= DateTime.UtcNow)
            throw Fail($"'{Arg(p, 0)}' is not an expiry in the future.");
        if (!Guid.TryParse(Arg(p, 1), out var key))
            throw Fail($"'{Arg(p, 1)}' is not an OTPK.");
        var info = s.State.ClusterInfo;
        info.otpk = key.ToByteArray();
        info.otpk_ttl = ttl;
        s.State.Merge(info);
        return "The OTPK is set.";
    }

    // Each witness as "PATH|USER|PASSWORD", PASSWORD being "cred:NAME" for a stored credential; space-separated.
    static string GetWitness(Session s, List<string> p) =>
        string.Join(" ", (s.State.VhostInfo.witnesses ?? []).Select(w => $"{w.path}|{w.cred?.MarshalLogin}|{w.cred?.MarshalPassword}"));

    static string SetWitness(Session s, List<string> p)
    {
        var info = s.State.VhostInfo;
        var witnesses = s.State.Vhost.CreateElement("witnesses");
        foreach (var w in p.Where(w => w != "").Select(w => w.Split('|')))
        {
            info.GetCredential(w.ElementAtOrDefault(1), w.ElementAtOrDefault(2));
            witnesses.AppendChild(Element(s.State.Vhost, "witness", ("path", w[0]), ("user", w.ElementAtOrDefault(1)), ("password", w.ElementAtOrDefault(2))));
        }
        var old = s.State.VhostContainer("witnesses");
        old.ParentNode.ReplaceChild(witnesses, old);
        return witnesses.HasChildNodes ? $"{witnesses.ChildNodes.Count} witness(es) set." : "The witnesses are cleared.";
    }

    // A witness is a share this node can write to; this stand-in reaches local paths only.
    static string TestWitness(Session s, List<string> p)
    {
        var path = Arg(p, 0).Split('|')[0];
        try
        {
            var probe = Path.Combine(path, $".dxwitness-{s.State.Name}");
            File.WriteAllText(probe, DateTime.UtcNow.ToString("s"));
            File.Delete(probe);
        }
        catch (Exception e)
        {
            throw Fail($"Witness '{path}' is not accessible from {s.State.Name}: {e.Message}");
        }
        return $"Witness '{path}' is accessible from {s.State.Name}.";
    }

    // SERVER PORT EMAIL PASSWORD-OR-CRED PROTOCOL ENABLED USER
    static string SetSmtp(Session s, List<string> p)
    {
        s.State.VhostInfo.GetCredential(Arg(p, 6), Arg(p, 3));
        var smtp = Element(s.State.Vhost, "smtp", ("server", Arg(p, 0)), ("port", Arg(p, 1)), ("email", Arg(p, 2)), ("user", Arg(p, 6)), ("password", Arg(p, 3)), ("protocol", Arg(p, 4)));
        var old = s.State.VhostContainer("smtp");
        old.ParentNode.ReplaceChild(smtp, old);
        return $"SMTP server {Arg(p, 0)} is set.";
    }

    static string RemoveSmtp(Session s, List<string> p)
    {
        var smtp = s.State.VhostContainer("smtp");
        if (!smtp.GetAttribute("server").Equals(Arg(p, 0), StringComparison.OrdinalIgnoreCase))
            throw Fail($"SMTP server '{Arg(p, 0)}' is not configured.");
        smtp.ParentNode.RemoveChild(smtp);
        return $"SMTP server {Arg(p, 0)} is cleared.";
    }

    static string SetCoordinator(Session s, string role, string node)
    {
        var name = s.State.Node(node).GetAttribute("name");
        ((XmlElement)s.State.Coordinators.SelectSingleNode($"/result/coord[@name='{role}']")).SetAttribute("node", name);
        if (role == "cluster")
        {
            var info = s.State.ClusterInfo;
            info.members.ForEach(m => m.coordinator = m.name == name);
            s.State.Merge(info);
        }
        return $"{name} is the {role} coordinator.";
    }

    static string CoordinatorStatus(Session s, List<string> p)
    {
        var info = s.State.ClusterInfo;
        var node = ((XmlElement)s.State.Coordinators.SelectSingleNode("/result/coord[@name='cluster']")).GetAttribute("node");
        return $"<coordinator name=\"cluster\" node=\"{node}\" members=\"{info.members.Count}\" active=\"{info.members.Count(m => m.accessible)}\" />";
    }
    #endregion

    #region Node
    static string SetNodeState(Session s, string node, string attr, string value, string done)
    {
        var e = s.State.Node(node);
        if (value == null)
            e.RemoveAttribute(attr);
        else
            e.SetAttribute(attr, value);
        return $"{e.GetAttribute("name")} is {done}.";
    }

    static IEnumerable<XmlElement> Nodes(Session s, string names) =>
        names == "" ? s.State.Cluster.SelectNodes("/*/nodes/node").OfType<XmlElement>() : names.Split(',').Select(s.State.Node).ToList();

    static string RemoveMembers(Session s, List<string> p)
    {
        var nodes = Nodes(s, Arg(p, 0)).ToList();
        if (Arg(p, 0) == "" || nodes.Any(n => n.GetAttribute("name") == s.State.Name))
            throw Fail($"{s.State.Name} cannot remove itself.");
        nodes.ForEach(n => n.ParentNode.RemoveChild(n));
        return $"Removed {string.Join(", ", nodes.Select(n => n.GetAttribute("name")))}.";
    }

    // HOST "" PASSKEY …: signs in with PASSKEY to the management node at HOST (at this node's port) and joins its cluster:
    // its member list with this node goes to this node's dxcluster and to its coordinator, which passes it on.
    static string Join(Session s, List<string> p)
    {
        if (Forward.Cluster == null)
            throw Fail("This node runs without dxcluster (--cluster): it has no cluster membership to change.");
        var target = new IPEndPoint(Dns.GetHostAddresses(Arg(p, 0), System.Net.Sockets.AddressFamily.InterNetwork).First(), Forward.Node.Port);
        if (target.Equals(Forward.Node))
            throw Fail($"{s.State.Name} is a member of that cluster already.");
        var cluster = Forward.Members(target, Plain(Arg(p, 2)));
        var nodes = cluster.DocumentElement["nodes"];
        if (nodes.SelectSingleNode($"node[@name='{s.State.Name}']") != null)
            throw Fail($"{s.State.Name} is a member of that cluster already.");
        var coordinator = Forward.Coordinator(DxClusterInfo.Load(cluster)) ?? throw Fail($"The cluster of {Arg(p, 0)} has no coordinator.");
        nodes.AppendChild(cluster.ImportNode(s.State.Node(""), false));
        Forward.Send(Forward.Cluster, [("set-cluster-members", [nodes.OuterXml])], s.State.LoadCluster);
        Forward.Send(coordinator, [("set-cluster-members", [nodes.OuterXml])], () => { });
        return $"{s.State.Name} joined the cluster of {Arg(p, 0)}: {string.Join(", ", nodes.SelectNodes("node/@name").OfType<XmlAttribute>().Select(a => a.Value))}.";
    }

    // The coordinator's member list (from its management node, at this node's port) goes to this node's dxcluster or,
    // for all nodes, to the coordinator's, which passes it on.
    static string Resync(Session s, bool all)
    {
        if (Forward.Cluster == null)
            throw Fail("This node runs without dxcluster (--cluster): it has no cluster membership to resynchronize.");
        var info = s.State.ClusterInfo;
        var coordinator = Forward.Coordinator(info) ?? throw Fail("No member is the coordinator.");
        var name = info.members.First(m => m.coordinator).name;
        var nodes = (name == s.State.Name ? s.State.Cluster : Forward.Members(new IPEndPoint(coordinator.Address, Forward.Node.Port), Plain(info.secret ?? "")))
            .DocumentElement["nodes"].OuterXml;
        Forward.Send(all ? coordinator : Forward.Cluster, [("set-cluster-members", [nodes])], s.State.LoadCluster);
        return $"{(all ? "Every node" : s.State.Name)} is resynchronized with the member list of {name}.";
    }

    // The log bundle of a node: the configuration files it runs with, in support/<time>[-n]/<node>; <logs><log node path>.
    static string CollectLog(Session s, List<string> p)
    {
        string stamp = Path.Combine(s.State.Folder, "support", DateTime.UtcNow.ToString("yyyyMMddHHmmss")), dir = stamp;
        for (int n = 1; Directory.Exists(dir); n++)
            dir = $"{stamp}-{n}";
        var nodes = Nodes(s, Arg(p, 0)).Select(n => n.GetAttribute("name")).ToList();
        foreach (var node in nodes)
        {
            Directory.CreateDirectory(Path.Combine(dir, node));
            foreach (var file in new[] { "DxCluster.xml", "DxVhost.xml", "coordinators.xml" })
                File.Copy(Path.Combine(s.State.Folder, file), Path.Combine(dir, node, file));
        }
        return Write(w =>
        {
            w.WriteStartElement("logs");
            foreach (var node in nodes)
            {
                w.WriteStartElement("log");
                w.WriteAttributeString("node", node);
                w.WriteAttributeString("path", Path.Combine(dir, node));
                w.WriteEndElement();
            }
            w.WriteEndElement();
        });
    }

    static string LicenseRequest(Session s, List<string> p)
    {
        var node = s.State.Node(Arg(p, 1));
        var request = $"<request key=\"{Arg(p, 0)}\" node=\"{node.GetAttribute("name")}\" cluster=\"{s.State.Cluster.SelectSingleNode("/*/clusterid")?.InnerText}\" />";
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(request));
    }

    // KEY RESPONSE NODE; an empty key clears the licence (deactivation). Activation needs the licence server: refused.
    static string SetLicense(Session s, List<string> p)
    {
        var node = s.State.Node(Arg(p, 2));
        if (Arg(p, 0) != "")
            throw Fail("Licence activation refused: this stand-in reaches no licence server.");
        node.RemoveAttribute("license");
        return $"The licence of {node.GetAttribute("name")} is cleared.";
    }

    static string GetLicense(Session s, List<string> p)
    {
        var node = s.State.Node(Arg(p, 0));
        var key = node.GetAttribute("license");
        return key != "" ? key : throw Fail($"{node.GetAttribute("name")} has no licence.");
    }

    static string LicenseXml(XmlElement node) =>
        $"<license node=\"{node.GetAttribute("name")}\" key=\"{node.GetAttribute("license")}\" status=\"{(node.HasAttribute("license") ? "Licensed" : "Unlicensed")}\" />";

    static string GetFeatures(Session s, List<string> p) =>
        $"<nodes>{string.Concat(Nodes(s, "").Select(n => $"<node name=\"{n.GetAttribute("name")}\" response=\"{(n.HasAttribute("license") ? "Licensed" : "Unlicensed")}\" />"))}</nodes>";

    // NODE [MONITOR]: the health (and, for instances and services, registry) monitors of the node's apps.
    static string Monitors(Session s, List<string> p, PolicyObjectType? type, bool reload)
    {
        var node = s.State.Node(Arg(p, 0)).GetAttribute("name");
        var info = s.State.VhostInfo;
        var monitors = info.Vhosts.Where(v => info.NodeBelongsToVhost(v, node)).SelectMany(v => v.Applications.Values)
            .Where(a => type == null || a.Type == type)
            .SelectMany(a => (a.Type is PolicyObjectType.SqlInstance or PolicyObjectType.Service ? new[] { "DxHealthMonitor", "DxRegMonitor" } : ["DxHealthMonitor"])
                .Select(m => (app: a, monitor: m)))
            .Where(m => Arg(p, 1) == "" || m.monitor == Arg(p, 1)).ToList();
        if (reload)
            return $"Reloaded {monitors.Count} monitor(s) on {node}.";
        return Write(w =>
        {
            w.WriteStartElement("monitors");
            w.WriteAttributeString("node", node);
            foreach (var (app, monitor) in monitors)
            {
                w.WriteStartElement("monitor");
                w.WriteAttributeString("app", app.AppIdentity);
                w.WriteAttributeString("vhost", app.Vhost);
                w.WriteAttributeString("name", monitor);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        });
    }

    // The node's configured addresses; for this node also the machine's interfaces.
    static string GetInterfaces(Session s, List<string> p)
    {
        var node = s.State.Node(Arg(p, 0));
        return Write(w =>
        {
            w.WriteStartElement("interfaces");
            w.WriteAttributeString("node", node.GetAttribute("name"));
            w.WriteAttributeString("ip", node.GetAttribute("ip"));
            if (node.GetAttribute("name") == s.State.Name)
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    w.WriteStartElement("interface");
                    w.WriteAttributeString("name", ni.Name);
                    w.WriteAttributeString("addresses", string.Join(",", ni.GetIPProperties().UnicastAddresses.Select(a => a.Address)));
                    w.WriteEndElement();
                }
            w.WriteEndElement();
        });
    }

    // NODE ADDRESSES: the addresses, {interface}[:protocol] and * entries that DxClusterInfo reads.
    static string SetAddresses(Session s, List<string> p)
    {
        var node = s.State.Node(Arg(p, 0));
        var old = node.GetAttribute("ip");
        node.SetAttribute("ip", Arg(p, 1));
        bool valid;
        try { valid = s.State.ClusterInfo.TryGetMember(node.GetAttribute("name"), out _); }
        catch { valid = false; }
        if (!valid)
        {
            node.SetAttribute("ip", old);
            throw Fail($"'{Arg(p, 1)}' is not a list of addresses or interfaces.");
        }
        return $"Addresses of {node.GetAttribute("name")} are set to {Arg(p, 1)}.";
    }
    #endregion
}
