// Part of the DxEnterprise management node stand-in (see Program.cs): the commands of dxcli's vhost group that the
// management node answers itself, over the <vhost> records of DxVhost.xml (DxVhostInfo): get, start/stop on a member,
// scripts, descriptions and dependencies, docker and service details, availability groups (<ags>), disk groups, SQL
// Server instances (<instance>) and the moves of applications between vhosts. The commands that dxvhost's VhostWorker,
// DockerResource, FileShareResource and VirtualHostService handle (add-vhost, add-node, freeze-vhost, set-docker-image,
// update-share, add-service-registry, …) are not answered here.
// SQL Server itself is not reached: replica roles, databases and certificates stay what the commands record.
using System.Xml;
using ObtaLio;
using static DxNode.NodeState;

namespace DxNode;

static partial class Commands
{
    static readonly bool _vhost = Add(new()
    {
        ["get-vhost"] = (s, p) => { var info = s.State.VhostInfo; return Write(w => info.WriteRecordToXml(w, VhostRecord(info, Arg(p, 0)), null)); },
        ["vhost-start-node"] = StartVhost,
        ["vhost-stop-node"] = StopVhost,
        ["set-script"] = (s, p) => SetScript(s, Arg(p, 0), Arg(p, 1), Arg(p, 4), Arg(p, 3), ("filename", Arg(p, 2))),
        ["set-script-embedded"] = (s, p) => SetScript(s, Arg(p, 0), Arg(p, 1), Arg(p, 5), Arg(p, 4), ("content", Arg(p, 2)), ("extension", Arg(p, 3))),
        ["remove-script"] = (s, p) => SetScript(s, Arg(p, 0), Arg(p, 1), Arg(p, 3), Arg(p, 2)),
        ["set-description"] = SetDescription,
        ["set-depends"] = SetDepends,
        ["get-docker-detail"] = (s, p) => AppDetail<DxVhostInfo.DockerRecord>(s, p),
        ["get-service-detail"] = (s, p) => AppDetail<DxVhostInfo.ServiceRecord>(s, p),
        // availability groups: VHOST AG …; a member is NODE|INSTANCE|LOGIN|PASSWORD|[ADDRESS:]PORT|MODE[|TUNNELPORT]
        ["add-ags"] = (s, p) => AddAgs(s, p, p.Count - 1),
        ["attach-ags"] = (s, p) => AddAgs(s, p, p.Count),
        ["detach-ags"] = (s, p) => { var ags = Ags(s, p); ags.ParentNode.RemoveChild(ags); return $"Availability group '{Arg(p, 1)}' is detached from {Arg(p, 0)}."; },
        ["remove-ags"] = (s, p) => { var ags = Ags(s, p); ags.ParentNode.RemoveChild(ags); return $"Availability group '{Arg(p, 1)}' is deleted."; },
        ["get-ags-detail"] = (s, p) => Ags(s, p).OuterXml,
        ["add-ags-node"] = (s, p) => $"{AddAgsMembers(s, Ags(s, p), p.Skip(2), true)} joined {Arg(p, 1).ToUpperInvariant()}.",
        ["demote-ags-node"] = (s, p) => AgsReplica(s, p, false),
        ["resync-ags-secondary"] = (s, p) => AgsReplica(s, p, true),
        ["set-ags-cred"] = SetAgsCredential,
        ["set-ags-node-availability-mode"] = SetAgsMode,
        ["get-ags-dbmirror"] = DbMirror,
        ["copy-ags-cert"] = CopyCertificate,
        ["add-ags-listener"] = (s, p) => SetListener(s, p, true),
        ["remove-ags-listener"] = (s, p) => SetListener(s, p, false),
        ["add-ags-databases"] = (s, p) => SetDatabases(s, p, true),
        ["remove-ags-databases"] = (s, p) => SetDatabases(s, p, false),
        // disk groups: the managed disks of inventory.xml whose group is VHOST:NAME
        ["vhost-set-diskgroup"] = SetDiskgroup,
        ["vhost-start-diskgroup"] = (s, p) => RunDiskgroup(s, Arg(p, 0), Arg(p, 1)),
        ["vhost-stop-diskgroup"] = (s, p) => RunDiskgroup(s, Arg(p, 0), null),
        // SQL Server instances: VHOST\INSTANCE …
        ["add-instance"] = AddInstance,
        ["get-instance-detail"] = (s, p) => { var info = s.State.VhostInfo; return Write(w => info.WriteRecordToXml(w, InstanceRecord(info, Arg(p, 0)), null)); },
        ["get-sql-paths"] = (s, p) => { var inst = InstanceRecord(s.State.VhostInfo, Arg(p, 0)); return $"<paths data=\"{inst.DataRoot}\" log=\"{inst.LogRoot}\" />"; },
        ["set-sqlcred"] = SetInstanceCredential,
        ["start-instance"] = (s, p) => SetInstanceStatus(s, Arg(p, 0), "Active"),
        ["stop-instance"] = (s, p) => SetInstanceStatus(s, Arg(p, 0), null),
        ["remove-instance"] = (s, p) => { var e = Instance(s, Arg(p, 0)); e.ParentNode.RemoveChild(e); return $"Instance '{Arg(p, 0)}' is removed."; },
        ["get-sql-instances"] = (s, p) => Installed(s, [s.State.Name]),
        ["cluster-get-sql-instances"] = (s, p) => Installed(s, null),
        ["vhost-get-sql-instances"] = AvailableInstances,
        ["cluster-rehost-instance"] = RehostInstance,
        ["relocate-systemdatabases"] = RelocateSystemDatabases,
        ["cluster-rehost-docker"] = (s, p) => RehostApplication(s, p, "docker"),
        ["cluster-rehost-service"] = (s, p) => RehostApplication(s, p, "service"),
    });

    static DxVhostInfo.VhostRecord VhostRecord(DxVhostInfo info, string name) =>
        info.TryGetVhost(name, out var vh) ? vh : throw Fail($"No vhost named '{name}'.");

    static XmlElement Vhost(Session s, string name) =>
        FindChild(s.State.VhostContainer("vhosts"), "vhost", name) ?? throw Fail($"No vhost named '{name}'.");

    static XmlElement VhostMember(XmlElement vhost, string member) =>
        vhost.SelectNodes("nodes/node").OfType<XmlElement>().FirstOrDefault(n => n.GetAttribute("name").Equals(member, StringComparison.OrdinalIgnoreCase))
        ?? throw Fail($"'{member}' is not a member of vhost {vhost.GetAttribute("name")}.");

    static XmlElement ActiveMember(XmlElement vhost) =>
        vhost.SelectNodes("nodes/node").OfType<XmlElement>().FirstOrDefault(n => n.GetAttribute("status") is "Active" or "Frozen");

    // VHOST MEMBER FORCE
    static string StartVhost(Session s, List<string> p)
    {
        var vhost = Vhost(s, Arg(p, 0));
        var member = VhostMember(vhost, Arg(p, 1));
        var node = member.GetAttribute("name");
        if (!node.StartsWith("VHOST:") && (s.State.Node(node).GetAttribute("enabled") == "false" || s.State.Node(node).GetAttribute("frozen") == "true"))
            throw Fail($"{node} is disabled or frozen; {vhost.GetAttribute("name")} cannot start there.");
        foreach (XmlElement n in vhost.SelectNodes("nodes/node"))
            n.RemoveAttribute("status");
        member.SetAttribute("status", "Active");
        vhost.SetAttribute("status", "Active");
        return $"{vhost.GetAttribute("name")} is started on {node}.";
    }

    // VHOST NODE: the node the vhost is active on.
    static string StopVhost(Session s, List<string> p)
    {
        var vhost = Vhost(s, Arg(p, 0));
        var active = ActiveMember(vhost);
        if (active == null || !active.GetAttribute("name").Equals(Arg(p, 1), StringComparison.OrdinalIgnoreCase))
            throw Fail($"{vhost.GetAttribute("name")} is not running{(Arg(p, 1) == "" ? "" : " on " + Arg(p, 1))}.");
        if (vhost.ChildNodes.OfType<XmlElement>().Any(a => a.GetAttribute("status") == "Active" && a.Name != "nodes"))
            throw Fail($"{vhost.GetAttribute("name")} has running applications; stop them first.");
        active.RemoveAttribute("status");
        vhost.RemoveAttribute("status");
        return $"{vhost.GetAttribute("name")} is stopped.";
    }

    // The record a script or description is for: the vhost itself (policy object "Vhost"), or an application of it.
    static XmlElement ScriptOwner(Session s, string name, string policyObject, string vhost)
    {
        if (policyObject.Equals("Vhost", StringComparison.OrdinalIgnoreCase)) // the web admin names it "vhost"
            return Vhost(s, name);
        var element = policyObject is "Instance" or nameof(PolicyObjectType.SqlInstance) ? "instance" : policyObject.ToLowerInvariant();
        if (DxVhostInfo.ElementNameObjectType(element) == PolicyObjectType.Invalid)
            throw Fail($"'{policyObject}' has no scripts.");
        return FindChild(Vhost(s, vhost), element, name) ?? throw Fail($"No {element} named '{name}' in {vhost}.");
    }

    // NAME EVENT (PATH | CONTENT EXTENSION) POLICY-OBJECT VHOST; no script attributes remove the script.
    static string SetScript(Session s, string name, string type, string vhost, string policyObject, params (string, string)[] script)
    {
        var owner = ScriptOwner(s, name, policyObject, vhost);
        var evt = type.ToLowerInvariant();
        if (evt is not ("prestart" or "poststart" or "prestop" or "poststop"))
            throw Fail($"'{type}' is not a script event: PreStart, PostStart, PreStop or PostStop.");
        var old = owner.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == "script" && e.GetAttribute("name") == evt);
        if (script.Length == 0)
        {
            owner.RemoveChild(old ?? throw Fail($"{name} has no {type} script."));
            return $"The {type} script of {name} is cleared.";
        }
        if (old != null)
            owner.RemoveChild(old);
        owner.PrependChild(Element(s.State.Vhost, "script", [("name", evt), .. script]));
        return $"The {type} script of {name} is set.";
    }

    // VHOST APP-IDENTITY (TYPE:NAME): the application's element
    static XmlElement App(Session s, List<string> p)
    {
        var id = Arg(p, 1).Split(':', 2);
        var prefix = new Dictionary<string, string> { ["SQL"] = "instance", ["AGS"] = "ags", ["SVC"] = "service", ["DCK"] = "docker", ["VFS"] = "fileshare" };
        var app = id.Length == 2 && prefix.TryGetValue(id[0], out var element) ? FindChild(Vhost(s, Arg(p, 0)), element, id[1]) : null;
        return app ?? throw Fail($"No application '{Arg(p, 1)}' in {Arg(p, 0)}.");
    }

    // VHOST APP-IDENTITY DESCRIPTION
    static string SetDescription(Session s, List<string> p)
    {
        var app = App(s, p);
        if (string.IsNullOrWhiteSpace(Arg(p, 2)))
            app.RemoveAttribute("description");
        else
            app.SetAttribute("description", Arg(p, 2));
        return $"The description of {Arg(p, 1)} is set.";
    }

    // VHOST APP-IDENTITY DEPENDS: the applications (TYPE:NAME,…) it starts after, each written as the record model writes
    // it (DxVhostInfo.ApplicationRecord's depends attribute); none clears them.
    static string SetDepends(Session s, List<string> p)
    {
        var app = App(s, p);
        var depends = Arg(p, 2).Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (depends.Length == 0)
            app.RemoveAttribute("depends");
        else
            app.SetAttribute("depends", string.Join(",", depends.Select(XmlConvert.EncodeName)));
        return $"The dependencies of {Arg(p, 1)} are set.";
    }

    // VHOST NAME: an application's record, as get-instance-detail writes an instance's
    static string AppDetail<T>(Session s, List<string> p) where T : DxVhostInfo.ApplicationRecord
    {
        var info = s.State.VhostInfo;
        return VhostRecord(info, Arg(p, 0)).TryGetApplication<T>(Arg(p, 1), out var app) ? Write(w => info.WriteRecordToXml(w, app, null))
            : throw Fail($"No application '{Arg(p, 1)}' in {Arg(p, 0)}.");
    }

    static XmlElement Ags(Session s, List<string> p) =>
        FindChild(Vhost(s, Arg(p, 0)), "ags", Arg(p, 1)) ?? throw Fail($"No availability group '{Arg(p, 1)}' in {Arg(p, 0)}.");

    // VHOST AG MEMBER… [OPTIONS]
    static string AddAgs(Session s, List<string> p, int end)
    {
        var vhost = Vhost(s, Arg(p, 0));
        if (FindChild(vhost, "ags", Arg(p, 1)) != null)
            throw Fail($"Availability group '{Arg(p, 1)}' exists already in {Arg(p, 0)}.");
        var ags = Element(s.State.Vhost, "ags", ("name", Arg(p, 1).ToUpperInvariant()));
        if (end < p.Count && p[end] != "")
            ags.AppendChild(s.State.Vhost.CreateElement("optional-parameters")).InnerText = p[end];
        vhost.AppendChild(ags);
        try { return $"Availability group {ags.GetAttribute("name")} is added with {AddAgsMembers(s, ags, p.Take(end).Skip(2))}."; }
        catch { vhost.RemoveChild(ags); throw; }
    }

    // join: a cluster node that is not a member of the vhost becomes one (a replica added to a group joins its vhost)
    static string AddAgsMembers(Session s, XmlElement ags, IEnumerable<string> members, bool join = false)
    {
        var vhost = (XmlElement)ags.ParentNode;
        var info = s.State.VhostInfo;
        var added = new List<string>();
        foreach (var member in members)
        {
            if (!DxVhostInfo.AgsNodeParam.TryParse(member, info, out var param))
                throw Fail($"'{member}' is not an availability group member; make one with 'vhost ag member template'.");
            if (join && !vhost.SelectNodes("nodes/node").OfType<XmlElement>().Any(n => n.GetAttribute("name").Equals(param.Node.Id, StringComparison.OrdinalIgnoreCase)))
                vhost["nodes"].AppendChild(Element(s.State.Vhost, "node", ("name", s.State.Node(param.Node.Id).GetAttribute("name"))));
            VhostMember(vhost, param.Node.Id);
            if (ags.SelectNodes("instance").OfType<XmlElement>().Any(i => i.GetAttribute("node") == param.Node.Id))
                throw Fail($"{param.Node.Id} is a member of {ags.GetAttribute("name")} already.");
            var f = member.Split('|');
            ags.AppendChild(Element(s.State.Vhost, "instance", ("node", param.Node.Id), ("name", param.InstanceName), ("dbmaddr", param.DbmAddr),
                ("port", param.Port.ToString()), ("availabilitymode", param.AvailabilityMode),
                ("tunnelport", param.TunnelPort > 0 ? param.TunnelPort.ToString() : null), ("sqllogin", f[2]), ("sqlpass", f[3])));
            added.Add(param.Node.Id);
        }
        return string.Join(", ", added);
    }

    static XmlElement AgsMember(XmlElement ags, string node) =>
        ags.SelectNodes("instance").OfType<XmlElement>().FirstOrDefault(i => i.GetAttribute("node").Equals(node, StringComparison.OrdinalIgnoreCase))
        ?? throw Fail($"'{node}' is not a member of availability group {ags.GetAttribute("name")}.");

    // VHOST AG NODE. The primary replica is on the vhost's active member; a replica elsewhere is a secondary.
    static string AgsReplica(Session s, List<string> p, bool resync)
    {
        var ags = Ags(s, p);
        var node = AgsMember(ags, Arg(p, 2)).GetAttribute("node");
        bool primary = ActiveMember((XmlElement)ags.ParentNode)?.GetAttribute("name") == node;
        if (resync && primary)
            throw Fail($"{node} holds the primary replica of {ags.GetAttribute("name")}; only a secondary is resynchronized.");
        return resync ? $"The secondary replica on {node} is resynchronized with {ags.GetAttribute("name")}."
            : $"The replica on {node} is {(primary ? "demoted to" : "kept in")} the secondary role of {ags.GetAttribute("name")}.";
    }

    // VHOST AG NODE|INSTANCE|LOGIN|PASSWORD; an empty login and password clear the credential.
    static string SetAgsCredential(Session s, List<string> p)
    {
        var f = Arg(p, 2).Split('|');
        if (f.Length != 4)
            throw Fail($"'{Arg(p, 2)}' is not NODE|INSTANCE|LOGIN|PASSWORD.");
        var member = AgsMember(Ags(s, p), f[0]);
        s.State.VhostInfo.GetCredential(f[2], f[3]);
        member.SetAttribute("sqllogin", f[2]);
        member.SetAttribute("sqlpass", f[3]);
        return $"The SQL Server credential of {member.GetAttribute("node")} is {(f[2] + f[3] == "" ? "cleared" : "set")}.";
    }

    static string SetAgsMode(Session s, List<string> p)
    {
        var mode = Arg(p, 3).ToUpperInvariant();
        if (mode is not ("SYNCHRONOUS_COMMIT" or "ASYNCHRONOUS_COMMIT"))
            throw Fail($"'{Arg(p, 3)}' is not SYNCHRONOUS_COMMIT or ASYNCHRONOUS_COMMIT.");
        var member = AgsMember(Ags(s, p), Arg(p, 2));
        member.SetAttribute("availabilitymode", mode);
        return $"The replica on {member.GetAttribute("node")} is {mode}.";
    }

    // The installed instance (inventory.xml) and the availability group replicas recorded on it.
    static (XmlElement installed, List<XmlElement> replicas) SqlInstance(Session s, string node, string instance)
    {
        node = s.State.Node(node).GetAttribute("name");
        var installed = InstalledOn(s, node).FirstOrDefault(i => i.GetAttribute("name").Equals(instance, StringComparison.OrdinalIgnoreCase))
            ?? throw Fail($"SQL Server instance '{instance}' is not installed on {node}.");
        return (installed, s.State.VhostContainer("vhosts").SelectNodes("vhost/ags/instance").OfType<XmlElement>()
            .Where(i => i.GetAttribute("node") == node && i.GetAttribute("name").Equals(instance, StringComparison.OrdinalIgnoreCase)).ToList());
    }

    // NODE INSTANCE LOGIN PASSWORD: the instance's database mirroring endpoint, as its replicas record it (an empty
    // <detail> when it has none), and the endpoint certificates copied to it.
    static string DbMirror(Session s, List<string> p)
    {
        var (installed, replicas) = SqlInstance(s, Arg(p, 0), Arg(p, 1));
        s.State.VhostInfo.GetCredential(Arg(p, 2), Arg(p, 3));
        return Write(w =>
        {
            w.WriteStartElement("dbmirror");
            w.WriteStartElement("detail");
            if (replicas.Count > 0)
                w.WriteElementString("port", replicas[0].GetAttribute("port"));
            foreach (XmlElement cert in installed.SelectNodes("certificate"))
                w.WriteElementString("certificate", cert.GetAttribute("from"));
            w.WriteEndElement();
            w.WriteEndElement();
        });
    }

    // NODE INSTANCE LOGIN PASSWORD (source, whose endpoint has the certificate) NODE INSTANCE LOGIN PASSWORD (destination)
    static string CopyCertificate(Session s, List<string> p)
    {
        var (_, replicas) = SqlInstance(s, Arg(p, 0), Arg(p, 1));
        var (to, _) = SqlInstance(s, Arg(p, 4), Arg(p, 5));
        s.State.VhostInfo.GetCredential(Arg(p, 2), Arg(p, 3));
        s.State.VhostInfo.GetCredential(Arg(p, 6), Arg(p, 7));
        if (replicas.Count == 0)
            throw Fail($"{Arg(p, 0).ToUpperInvariant()}\\{Arg(p, 1)} has no database mirroring endpoint.");
        var from = $"{replicas[0].GetAttribute("node")}\\{replicas[0].GetAttribute("name")}";
        if (FindChild(to, "certificate", from, "from") == null)
            to.AppendChild(Element(s.State.Inventory, "certificate", ("from", from)));
        return $"The endpoint certificate of {from} is copied to {((XmlElement)to.ParentNode).GetAttribute("name")}\\{to.GetAttribute("name")}.";
    }

    // VHOST AG PORT
    static string SetListener(Session s, List<string> p, bool set)
    {
        var ags = Ags(s, p);
        if (!Common.TryParsePort(Arg(p, 2), out var port))
            throw Fail($"'{Arg(p, 2)}' is not a port.");
        if (set)
            ags.SetAttribute("listener", port.ToString());
        else if (ags.GetAttribute("listener") != port.ToString())
            throw Fail($"{ags.GetAttribute("name")} has no listener on port {port}.");
        else
            ags.RemoveAttribute("listener");
        return $"The listener of {ags.GetAttribute("name")} is {(set ? "set to port " + port : "cleared")}.";
    }

    // VHOST AG DB,DB…: the databases joined to the availability group, as <database name> children of <ags>.
    static string SetDatabases(Session s, List<string> p, bool add)
    {
        var ags = Ags(s, p);
        foreach (var db in Arg(p, 2).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var e = FindChild(ags, "database", db);
            if (add != (e == null))
                throw Fail($"Database '{db}' is {(add ? "already" : "not")} in {ags.GetAttribute("name")}.");
            if (add)
                ags.AppendChild(Element(s.State.Vhost, "database", ("name", db)));
            else
                ags.RemoveChild(e);
        }
        return $"Databases {(add ? "added to" : "removed from")} {ags.GetAttribute("name")}: {Arg(p, 2)}.";
    }

    // VHOST DISK|DISK… (IDs or labels): the disk group becomes exactly these managed disks.
    static string SetDiskgroup(Session s, List<string> p)
    {
        Vhost(s, Arg(p, 0));
        var group = "VHOST:" + Arg(p, 0).ToUpperInvariant();
        var ids = Arg(p, 1).Split('|', StringSplitOptions.RemoveEmptyEntries).Select(d => Disk(s, d)[0].GetAttribute("id")).Distinct().ToList();
        foreach (var disk in ManagedDisks(s))
            if (ids.Contains(disk.GetAttribute("id")))
                disk.SetAttribute("group", group);
            else if (disk.GetAttribute("group") == group)
                disk.RemoveAttribute("group");
        return $"The disk group of {Arg(p, 0).ToUpperInvariant()} has {ids.Count} disk(s).";
    }

    // The disk group is started on NODE (or stopped, null): its disks are owned by that node.
    static string RunDiskgroup(Session s, string vhost, string node)
    {
        var group = "VHOST:" + Vhost(s, vhost).GetAttribute("name");
        var disks = ManagedDisks(s).Where(d => d.GetAttribute("group") == group).ToList();
        if (disks.Count == 0)
            throw Fail($"{vhost} has no disk group.");
        if (node != null)
            node = VhostMember(Vhost(s, vhost), node).GetAttribute("name");
        foreach (var disk in disks)
            if (node == null)
                disk.RemoveAttribute("owner");
            else
                disk.SetAttribute("owner", node);
        return node == null ? $"The disk group of {vhost} is stopped." : $"The disk group of {vhost} is started on {node}.";
    }

    static (XmlElement vhost, string name) SplitInstance(Session s, string id)
    {
        var parts = id.Split('\\', 2);
        return parts.Length == 2 ? (Vhost(s, parts[0]), parts[1].ToUpperInvariant()) : throw Fail($"'{id}' is not VHOST\\INSTANCE.");
    }

    static XmlElement Instance(Session s, string id)
    {
        var (vhost, name) = SplitInstance(s, id);
        return FindChild(vhost, "instance", name) ?? throw Fail($"No instance '{name}' in {vhost.GetAttribute("name")}.");
    }

    static DxVhostInfo.InstanceRecord InstanceRecord(DxVhostInfo info, string id)
    {
        var parts = id.Split('\\', 2);
        return parts.Length == 2 && VhostRecord(info, parts[0]).TryGetApplication<DxVhostInfo.InstanceRecord>(parts[1], out var inst) ? inst
            : throw Fail($"No instance '{id}'.");
    }

    // VHOST\INSTANCE PORT DATA LOG LOGIN PASSWORD (keep|""): the instance must be installed on each member of the vhost.
    static string AddInstance(Session s, List<string> p)
    {
        var (vhost, name) = SplitInstance(s, Arg(p, 0));
        if (FindChild(vhost, "instance", name) != null)
            throw Fail($"Instance '{name}' is in {vhost.GetAttribute("name")} already.");
        if (!int.TryParse(Arg(p, 1), out var port) || !Common.IsValidSQLPort(port))
            throw Fail($"'{Arg(p, 1)}' is not a SQL Server port.");
        string version = null;
        foreach (var member in vhost.SelectNodes("nodes/node").OfType<XmlElement>().Select(n => n.GetAttribute("name")))
            version = InstalledOn(s, member).FirstOrDefault(i => i.GetAttribute("name").Equals(name, StringComparison.OrdinalIgnoreCase))?.GetAttribute("version")
                ?? throw Fail($"SQL Server instance '{name}' is not installed on {member}.");
        s.State.VhostInfo.GetCredential(Arg(p, 4), Arg(p, 5));
        var inst = vhost.AppendChild(Element(s.State.Vhost, "instance", ("name", name), ("version", version)));
        foreach (var (element, value) in new[] { ("dataroot", Arg(p, 2)), ("logroot", Arg(p, 3)), ("tcpport", port.ToString()), ("sqllogin", Arg(p, 4)), ("sqlpass", Arg(p, 5)) })
            inst.AppendChild(s.State.Vhost.CreateElement(element)).InnerText = value;
        return $"Instance '{name}' is added to {vhost.GetAttribute("name")}{(Arg(p, 6) == "keep" ? ", keeping its data" : "")}.";
    }

    static string SetInstanceCredential(Session s, List<string> p)
    {
        var inst = Instance(s, Arg(p, 0));
        s.State.VhostInfo.GetCredential(Arg(p, 1), Arg(p, 2));
        foreach (var (element, value) in new[] { ("sqllogin", Arg(p, 1)), ("sqlpass", Arg(p, 2)) })
            ((XmlElement)inst.SelectSingleNode(element) ?? (XmlElement)inst.AppendChild(s.State.Vhost.CreateElement(element))).InnerText = value;
        return $"The credential of instance '{Arg(p, 0)}' is {(Arg(p, 1) + Arg(p, 2) == "" ? "cleared" : "set")}.";
    }

    static string SetInstanceStatus(Session s, string id, string status)
    {
        var inst = Instance(s, id);
        if (status != null && ActiveMember((XmlElement)inst.ParentNode) == null)
            throw Fail($"{((XmlElement)inst.ParentNode).GetAttribute("name")} is not running; start it first.");
        if (status == null)
            inst.RemoveAttribute("status");
        else
            inst.SetAttribute("status", status);
        return $"Instance '{id}' is {(status == null ? "stopped" : "started")}.";
    }

    // SOURCE\INSTANCE TARGET\INSTANCE: a stopped instance moves to a vhost whose members all have it installed.
    static string RehostInstance(Session s, List<string> p)
    {
        var inst = Instance(s, Arg(p, 0));
        var (target, name) = SplitInstance(s, Arg(p, 1));
        if (inst.GetAttribute("status") == "Active")
            throw Fail($"Instance '{Arg(p, 0)}' is running; stop it first.");
        foreach (var member in target.SelectNodes("nodes/node").OfType<XmlElement>().Select(n => n.GetAttribute("name")))
            if (!InstalledOn(s, member).Any(i => i.GetAttribute("name").Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw Fail($"SQL Server instance '{name}' is not installed on {member}.");
        target.AppendChild(inst);
        return $"Instance '{name}' is moved to {target.GetAttribute("name")}.";
    }

    // VHOST\INSTANCE DATA LOG DB,DB…: master, and msdb, model or tempdb as listed, move to the instance's new paths.
    static string RelocateSystemDatabases(Session s, List<string> p)
    {
        var inst = Instance(s, Arg(p, 0));
        var other = Arg(p, 3).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var wrong = other.FirstOrDefault(d => d.ToLowerInvariant() is not ("msdb" or "model" or "tempdb"));
        if (wrong != null)
            throw Fail($"'{wrong}' is not a system database to move: msdb, model or tempdb.");
        if (Arg(p, 1) == "" || Arg(p, 2) == "")
            throw Fail("The system databases need a data path and a log path.");
        foreach (var (element, value) in new[] { ("dataroot", Arg(p, 1)), ("logroot", Arg(p, 2)) })
            ((XmlElement)inst.SelectSingleNode(element) ?? (XmlElement)inst.AppendChild(s.State.Vhost.CreateElement(element))).InnerText = value;
        return $"The system databases of '{Arg(p, 0)}' ({string.Join(", ", other.Prepend("master"))}) are moved to {Arg(p, 1)} and {Arg(p, 2)}.";
    }

    // SOURCE\NAME TARGET\NAME: a docker or service moves to another vhost. It runs with its vhost, so both vhosts run
    // on the same member (where it goes on running) or neither runs.
    static string RehostApplication(Session s, List<string> p, string element)
    {
        var (source, name) = SplitInstance(s, Arg(p, 0));
        var (target, _) = SplitInstance(s, Arg(p, 1));
        var app = FindChild(source, element, name) ?? throw Fail($"No {element} '{name}' in {source.GetAttribute("name")}.");
        if (FindChild(target, element, name) != null)
            throw Fail($"{target.GetAttribute("name")} has a {element} '{name}' already.");
        if (ActiveMember(source)?.GetAttribute("name") != ActiveMember(target)?.GetAttribute("name"))
            throw Fail($"The {element} '{name}' runs with its vhost: {source.GetAttribute("name")} and {target.GetAttribute("name")} must run on the same member, or both be stopped.");
        target.AppendChild(app);
        return $"The {element} '{name}' is moved to {target.GetAttribute("name")}.";
    }

    // The SQL Server instances installed on the nodes (inventory.xml), or on every node.
    static IEnumerable<XmlElement> InstalledOn(Session s, string node) =>
        s.State.Inventory.SelectNodes("/nodes/node").OfType<XmlElement>().Where(n => n.GetAttribute("name").Equals(node, StringComparison.OrdinalIgnoreCase))
            .SelectMany(n => n.SelectNodes("instance").OfType<XmlElement>());

    static string Installed(Session s, List<string> nodes) => Write(w =>
    {
        w.WriteStartElement("nodes");
        foreach (var n in s.State.Inventory.SelectNodes("/nodes/node").OfType<XmlElement>().Where(n => nodes == null || nodes.Contains(n.GetAttribute("name"))))
        {
            w.WriteStartElement("node");
            w.WriteAttributeString("name", n.GetAttribute("name"));
            foreach (XmlElement i in n.SelectNodes("instance"))
                i.WriteTo(w);
            w.WriteEndElement();
        }
        w.WriteEndElement();
    });

    // VHOST: instances installed on all of its members and not yet in a vhost.
    static string AvailableInstances(Session s, List<string> p)
    {
        var vhost = Vhost(s, Arg(p, 0));
        var members = vhost.SelectNodes("nodes/node").OfType<XmlElement>().Select(n => n.GetAttribute("name")).ToList();
        var used = s.State.VhostContainer("vhosts").SelectNodes("vhost/instance").OfType<XmlElement>().Select(i => i.GetAttribute("name")).ToHashSet();
        var names = members.Select(m => InstalledOn(s, m).Select(i => i.GetAttribute("name").ToUpperInvariant())).Aggregate((a, b) => a.Intersect(b));
        return $"<instances>{string.Concat(names.Where(n => !used.Contains(n)).Select(n => $"<instance name=\"{n}\" />"))}</instances>";
    }
}
