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

        public Task<DxComMessage> ExecuteCommandAsync(DxComMessage msg)
        {
            DebugCom.Add(msg.Action);
            return conn.ExecuteCommandAsync(msg);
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

        public async Task Refresh()
        {
            var nodes = DxClusterInfo.Load(await GetXml("get-cluster-nodes"));
            cNodes = nodes.members.ToDictionary(m => m.name, m => new DxEntity() { Name = m.name, ID = m.name, Type = DxType.cNodes,
                IPadders = m.address?.Address.ToString(), Port = m.address?.Port.ToString(), Version = m.version, OS = m.ostype,
                ClusterCoord = m.coordinator, Status = m.accessible ? DxStatus.Active : DxStatus.Unavailable });
            conn.DxVhost.doc = await GetXml("get-vhosts");
            var hosts = new Dictionary<string, DxVhost>();
            foreach (XmlElement v in conn.DxVhost.doc.DocumentElement.SelectNodes("vhosts/vhost[@name]"))
            {
                var vh = new DxVhost() { Name = v.GetAttribute("name"), ID = v.GetAttribute("name"), Type = DxType.vHost, Description = v.GetAttribute("description") };
                foreach (XmlElement n in v.SelectNodes("node"))
                    vh.vHostNodes[n.GetAttribute("name")] = new DxEntity() { Name = n.GetAttribute("name"), VHostName = vh.Name, Type = DxType.vNodes };
                hosts[vh.Name] = vh;
            }
            vHosts = hosts;
        }

        public void UpdateTunnelLink(string vhost, string tunnel, bool add)
        {
            var m = new DxComMessage("update-tunnel-vhost") { Params = { tunnel, add ? vhost : "" } };
            _ = ExecuteCommandAsync(m).ContinueWith(t => UpdateParent());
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

        public void GetNodeVersion() { }

        public VhostType GetVhostType(string vhost) { return VhostType.DxEnterprise; }

        public Task<bool> CanSupportClusterCommand(string action) { return Task.FromResult(true); }

        public List<FindResult> SearchFilter(string text, bool caseInsensitive)
        {
            var cmp = caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var found = new List<FindResult>();
            foreach (var n in cNodes.Values.Where(n => n.Name.Contains(text, cmp)))
                found.Add(new FindResult() { name = n.Name, server = this, node = n });
            foreach (var v in (vHosts ?? new()).Values)
                foreach (var e in new[] { v }.Concat(v.Instances.Values).Concat(v.Services.Values).Concat(v.Docker.Values).Where(e => e.Name.Contains(text, cmp)))
                    found.Add(new FindResult() { name = e.Name, Vhost = v.Name, server = this, node = e });
            return found;
        }
    }
}
