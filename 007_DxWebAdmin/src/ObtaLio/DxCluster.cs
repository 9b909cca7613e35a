// The web admin's model of the cluster (App.Serv): the node's XML answers read into the records the pages show.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.Components;

namespace ObtaLio
{
    public class DxCluster
    {
        readonly DxAdminConnection conn;
        DxVhostInfo config; // the last get-vhosts answer

        public DxCluster(DxAdminConnection conn) { this.conn = conn; }

        public string Server { get { return conn.Server; } }

        public Dictionary<string, DxVhost> vHosts;
        public Dictionary<string, DxEntity> cNodes = new(), cInstances = new(), cServices = new(), cDiskgroups = new(), cVolumes = new();
        public Dictionary<string, DxDCK> cDocker = new();
        public Dictionary<string, DxFileShare> cFilshares = new();
        public Dictionary<string, DxAG> cAGS = new();
        public Dictionary<string, DxTun> cTunnels = new();
        public Dictionary<string, DxClient> cClients = new();
        public Dictionary<string, DxClientGroup> cGroup = new();
        public Dictionary<string, DxCred> cCredentials = new();
        public Dictionary<string, DxSourceFilter> cAddressFilters = new();
        public Dictionary<string, (string OS, string Version)> cNodeOSVersion = new();
        public Dictionary<string, decimal> _freedisks = new(), _volumes = new();
        public Dictionary<string, List<string>> _mountpoints = new();
        public Dictionary<string, allocData> gridAllocInstance = new();
        public Dictionary<string, PolicyGrid> PolicyData = new();
        public Dictionary<string, GlobalItem> Settings = new(), SettingSMTP = new();
        public Dictionary<string, Category> Catagories = new();
        public List<string> SearchHistory = new(), DebugCom = new();
        public List<string> Features { get { return conn.Features; } }
        public XmlDocument GetXMlVhosts { get { return conn.DxVhost.doc; } }

        public event Action RaiseOnTreeUpdate;

        public static bool TryParseIPEndPoint(string text, out IPEndPoint ep, int defPort)
        {
            return Common.TryParseIPEndPoint(text, out ep, defPort);
        }

        public bool HasFeature(string feature) { return conn.HasFeature(feature); }

        /// Sends a command; a change that the node takes is read back into the pages (the dialogs do not ask for it).
        public async Task<DxComMessage> ExecuteCommandAsync(DxComMessage msg)
        {
            DebugCom.Add(msg.Action);
            var r = await conn.ExecuteCommandAsync(msg);
            if (r.Status == 0 && !new[] { "get", "list", "test" }.Any(w => msg.Action.Split('-').Contains(w)))
                UpdateParent();
            return r;
        }

        public Task<DxComMessage> ExecuteCommandAsync(DxComCommandContext context)
        {
            return ExecuteCommandAsync(context.msg);
        }

        /// Reads the cluster's members and vhosts from the node again and tells the pages.
        public async void UpdateParent()
        {
            try
            {
                await Refresh();
            }
            catch (Exception e)
            {
                Console.WriteLine("Refresh failed: {0}", e);
            }
            RaiseOnTreeUpdate?.Invoke();
        }

        async Task<XmlDocument> GetXml(string action)
        {
            var r = await conn.ExecuteCommandAsync(action);
            if (r.Status != 0 || r.Params.Count == 0)
                throw new InvalidOperationException(action + ": " + string.Join(" ", r.Params));
            var doc = new XmlDocument();
            doc.LoadXml(r.Params[0]);
            return doc;
        }

        static DxStatus StatusOf(ConfStatus s)
        {
            switch (s)
            {
                case ConfStatus.Active: return DxStatus.Active;
                case ConfStatus.Disabled: return DxStatus.Disabled;
                case ConfStatus.Frozen: return DxStatus.Frozen;
                case ConfStatus.Down: return DxStatus.Down;
                default: return DxStatus.Inactive;
            }
        }

        static IEnumerable<string> Names(XmlDocument doc, string xpath)
        {
            return doc.DocumentElement.SelectNodes(xpath).Cast<XmlAttribute>().Select(a => a.Value);
        }

        /// Reads the members (get-cluster-nodes, parsed by DxClusterInfo) and the cluster configuration (get-vhosts, parsed
        /// by DxVhostInfo) into the records the pages show.
        public async Task Refresh()
        {
            var nodes = DxClusterInfo.Load(await GetXml("get-cluster-nodes"));
            cNodes = nodes.members.ToDictionary(m => m.name, m => new DxEntity() { Name = m.name, ID = m.name, Type = DxType.cNodes,
                IPadders = m.address?.Address.ToString() ?? DxClusterInfo.IPListToString(m.all_addrs), Port = m.address?.Port.ToString(), Version = m.version, OS = m.ostype,
                ClusterCoord = m.coordinator, Status = m.accessible ? DxStatus.Active : DxStatus.Unavailable });
            await GetNodeVersion();

            var doc = await GetXml("get-vhosts");
            var info = config = DxVhostInfo.Load(doc);
            conn.DxVhost.doc = doc;
            var hosts = new Dictionary<string, DxVhost>();
            Dictionary<string, DxEntity> instances = new(), services = new();
            Dictionary<string, DxDCK> dockers = new();
            Dictionary<string, DxAG> ags = new();
            Dictionary<string, DxFileShare> shares = new();
            foreach (string name in Names(doc, "vhosts/vhost/@name"))
            {
                if (!info.TryGetVhost(name, out var vr))
                    continue;
                var el = (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name=\"" + name + "\"]");
                var vh = new DxVhost() { Name = vr.Name, ID = vr.Name, Type = DxType.vHost, Status = StatusOf(vr.Status), Description = el.GetAttribute("description"),
                    autoFailback = vr.Autofailback, priority = vr.Priority, ilbport = string.Join(",", vr.IlbPorts) };
                foreach (var ft in vr.Members)
                    vh.vHostNodes[ft.Name] = new DxEntity() { Name = ft.Name, ID = ft.Name, VHostName = vh.Name, Type = DxType.vNodes, Status = StatusOf(ft.Status) };
                // a vhost is where its members say it runs: frozen or active on one of them (dxvhost records it per member)
                foreach (var st in new[] { DxStatus.Frozen, DxStatus.Active })
                    if (vh.Status != DxStatus.Frozen && vh.vHostNodes.Values.Any(m => m.Status == st))
                        vh.Status = st;
                foreach (var app in vr.Applications.Values)
                {
                    DxEntity e;
                    switch (app.Type)
                    {
                        case PolicyObjectType.SqlInstance:
                            var ir = (DxVhostInfo.InstanceRecord)app;
                            e = vh.Instances[app.Name] = instances[app.Name] = new DxEntity() { Type = DxType.vInstances, Version = ir.Version, Port = ir.TcpPort.ToString(),
                                Tag = new InstanceInfo() { vhost = vh.Name, instancename = app.Name, tcpport = ir.TcpPort.ToString(), datapath = ir.DataRoot, logpath = ir.LogRoot, description = app.Description } };
                            break;
                        case PolicyObjectType.Service: e = vh.Services[app.Name] = services[app.Name] = new DxEntity() { Type = DxType.vService }; break;
                        case PolicyObjectType.Docker: e = vh.Docker[app.Name] = dockers[app.Name] = new DxDCK() { Type = DxType.vDocker, DockerImage = ((DxVhostInfo.DockerRecord)app).Image }; break;
                        case PolicyObjectType.Ags: e = vh.AGS[app.Name] = ags[app.Name] = new DxAG() { Type = DxType.vAgs }; break;
                        case PolicyObjectType.FileShare: e = vh.FileShares[app.Name] = shares[app.Name] = new DxFileShare() { Type = DxType.vFileShare }; break;
                        default: continue;
                    }
                    (e.Name, e.ID, e.VHostName, e.Description, e.Status) = (app.Name, vh.Name + "\\" + app.Name, vh.Name, app.Description, StatusOf(app.Status));
                }
                hosts[vh.Name] = vh;
            }

            var tunnels = new Dictionary<string, DxTun>();
            foreach (string name in Names(doc, "tunnels/tunnel/@name"))
                if (info.TryGetTunnel(name, out var tr))
                {
                    var t = tunnels[tr.name] = new DxTun() { Name = tr.name, ID = tr.name, Type = DxType.cTunnel, Status = StatusOf(tr.status),
                        GroupName = tr.vhost?.Name, DestinationAddress = tr.dest_addr, DestinationGateway = tr.dest_node,
                        OriginAddress = string.Join(",", (tr.origins ?? new()).Select(o => o.node + "/" + o.listener)) };
                    if (t.GroupName != null && hosts.TryGetValue(t.GroupName, out var vh))
                        vh.vTunnels[t.Name] = t;
                }

            var clients = new Dictionary<string, DxClient>();
            foreach (string name in Names(doc, "clients/client/@user"))
                if (info.TryGetClient(name, out var cr))
                    clients[cr.user] = new DxClient() { Name = cr.user, Description = cr.desc, Password = cr.pass, SessionCount = cr.maxsessions.ToString(),
                        Tunnels = tunnels.Keys.Where(k => info.TryGetTunnel(k, out var tr) && (tr.clients ?? new()).Any(c => c.Item1 == cr)).ToList() };
            var groups = new Dictionary<string, DxClientGroup>();
            foreach (string name in Names(doc, "clients/group/@name"))
                if (info.TryGetClientGroup(name, out var gr))
                {
                    groups[gr.name] = new DxClientGroup() { Name = gr.name, Description = gr.desc, Members = gr.members.Select(m => m.user).ToList(),
                        Tunnels = tunnels.Keys.Where(k => info.TryGetTunnel(k, out var tr) && (tr.clientgroups ?? new()).Any(c => c.Item1 == gr)).ToList() };
                    foreach (var m in gr.members.Where(m => clients.ContainsKey(m.user)))
                        clients[m.user].Groups.Add(gr.name);
                }

            var filters = new Dictionary<string, DxSourceFilter>();
            foreach (string name in Names(doc, "addressfilters/filter/@name"))
                if (info.TryGetAddressFilter(name, out var f))
                    filters[f.Name] = new DxSourceFilter() { Name = f.Name, ID = f.Name, Type = DxType.cAddressFilter, Filter = f };

            var creds = new Dictionary<string, DxCred>();
            foreach (var c in info.credentials?.Values ?? Enumerable.Empty<CredentialRecord>())
                creds[c.name.ToUpper()] = new DxCred() { Name = c.name, CredType = c.type.ToString(), Login = c.value?.FirstOrDefault() };

            var smtp = info.smtp;
            SettingSMTP = new Dictionary<string, GlobalItem>();
            foreach (var (id, value) in new[] { ("SMTPServer", smtp?.Server), ("SMTPPort", smtp == null ? "" : smtp.Port.ToString()), ("SMTPProtocol", smtp?.Protocol),
                ("SMTPEmail", smtp?.Email), ("SMTPName", smtp?.Cred?.value?.ElementAtOrDefault(0)), ("SMTPUserPassword", smtp?.Cred?.value?.ElementAtOrDefault(1)) })
                SettingSMTP[id] = new GlobalItem() { ID = id, Name = id, Category = "SMTP", Type = "string", Value = value ?? "", OrigValue = value ?? "" };
            await LoadSettings();

            (vHosts, cInstances, cServices, cDocker, cAGS, cFilshares) = (hosts, instances, services, dockers, ags, shares);
            (cTunnels, cClients, cGroup, cAddressFilters, cCredentials) = (tunnels, clients, groups, filters, creds);
        }

        /// The global settings (list-globalsettings-xml, parsed by GlobalSettingInfo) with their values (get-globalsettings), by category.
        async Task LoadSettings()
        {
            var list = await conn.ExecuteCommandAsync("list-globalsettings-xml");
            var current = await conn.ExecuteCommandAsync("get-globalsettings");
            if (list.Status != 0 || list.Params.Count == 0)
                return;
            var values = new Dictionary<string, string>();
            if (current.Status == 0 && current.Params.Count > 0)
            {
                var cur = new XmlDocument();
                cur.LoadXml(current.Params[0]);
                foreach (XmlElement e in cur.DocumentElement.GetElementsByTagName("setting"))
                    values.TryAdd(e.GetAttribute("name"), e.GetAttribute("value"));
            }
            var doc = new XmlDocument();
            doc.LoadXml(list.Params[0]);
            Settings = new Dictionary<string, GlobalItem>();
            foreach (var g in GlobalSettingInfo.Load(doc))
            {
                string value = values.TryGetValue(g.ID, out var v) ? v : g.DefaultValue ?? ""; // absent attributes read as "", as the settings page reads them
                Settings[g.ID] = new GlobalItem() { ID = g.ID, Name = g.Name, Category = g.Category, DefaultValue = g.DefaultValue ?? "", Description = g.Description,
                    Type = g.ValueType, Hidden = g.Internal, Value = value, OrigValue = value };
            }
            // the passkey the settings page changes (cluster-set-secret; the node does not tell it: shown as set)
            Settings["frontEnd.passkey"] = new GlobalItem() { ID = "frontEnd.passkey", Name = "PassKey", Category = "Cluster Passkey", DefaultValue = "", Description = "The cluster passkey.", Type = "pass", Value = "********", OrigValue = "********" };
            Catagories = Settings.Values.GroupBy(g => g.Category ?? "").ToDictionary(c => c.Key, c => new Category() { Name = c.Key, Items = c.Select(g => g.ID).ToList() });
        }

        /// Associates a tunnel with a vhost (or clears it) as dxcli's "tunnel update --vhost" does: update-tunnel with the
        /// tunnel's other settings as they are.
        public async void UpdateTunnelLink(string vhost, string tunnel, bool add)
        {
            if (config == null || !config.TryGetTunnel(tunnel, out var t))
                return;
            var m = new DxComMessage("update-tunnel") { Params = { t.name, t.Enabled.ToString(), t.dest_node, t.dest_addr,
                string.Join("|", (t.origins ?? new()).Select(o => o.node + "/" + o.listener + (string.IsNullOrEmpty(o.filter) ? "" : "/" + o.filter))),
                add ? vhost : "" } };
            try
            {
                var r = await ExecuteCommandAsync(m);
                if (r.Status != 0)
                    DxWebAdmin.App.AddNotification("Tunnel " + tunnel + " failed:\n" + string.Join("\n", r.Params), "Tunnel Maintenance", DxWebAdmin.Shared.NotificationList.Severity.Warning);
            }
            catch (Exception e)
            {
                DxWebAdmin.App.WriteError(e, "Tunnel " + tunnel);
            }
            UpdateParent();
        }

        public async Task<MarkupString> GetNodeDetails(string node)
        {
            var r = await ExecuteCommandAsync(new DxComMessage("get-node-detail") { Params = { node } });
            return new MarkupString(WebUtility.HtmlEncode(string.Join("\n", r.Params)));
        }

        public async Task<MarkupString> GetSQLDetails(string instance, string vhost)
        {
            var r = await ExecuteCommandAsync(new DxComMessage("get-instance-detail") { Params = { vhost + "\\" + instance } });
            return new MarkupString(WebUtility.HtmlEncode(string.Join("\n", r.Params)));
        }

        /// Each member's operating system and version as the node's details of it give them (get-node-detail-xml: <node os version>).
        public async Task GetNodeVersion()
        {
            foreach (var name in cNodes.Keys.ToList())
            {
                var r = await conn.ExecuteCommandAsync(new DxComMessage("get-node-detail-xml") { Params = { name } });
                if (r.Status != 0 || r.Params.Count == 0)
                    continue;
                var doc = new XmlDocument();
                doc.LoadXml(r.Params[0]);
                cNodeOSVersion[name] = (doc.DocumentElement.GetAttribute("os"), doc.DocumentElement.GetAttribute("version"));
            }
        }

        public VhostType GetVhostType(string vhost) { return VhostType.DxEnterprise; }

        public Task<bool> CanSupportClusterCommand(string action) { return Task.FromResult(true); }

        public List<FindResult> SearchFilter(string text, bool caseInsensitive)
        {
            var cmp = caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var found = new List<FindResult>();
            foreach (var n in cNodes.Values.Where(n => n.Name.Contains(text, cmp)))
                found.Add(new FindResult() { name = n.Name, Vhost = "", server = this, node = n });
            foreach (var v in (vHosts ?? new()).Values)
                foreach (var e in new[] { v }.Concat(v.Instances.Values).Concat(v.Services.Values).Concat(v.Docker.Values).Where(e => e.Name.Contains(text, cmp)))
                    found.Add(new FindResult() { name = e.Name, Vhost = v.Name, server = this, node = e });
            return found;
        }
    }
}
