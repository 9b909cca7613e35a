using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml;
using ClusterMonitor;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Cluster
{
    public partial class ClusterCoordinator
    {
        private readonly ClusterMonitorService service;
        private readonly object configLock = new object();
        private readonly object stateLock = new object();
        private string localName;
        private int clusterPort;
        private bool ownsCluster;
        private bool isCoordinator;
        private bool isTracing;
        private bool isRebuilding;
        private bool isResetting;
        private bool resetSecret;
        private Guid lastRequestId;
        private Channel channel;
        private ConfigSession openSession;
        private readonly CommandQueue commandLog = new CommandQueue();
        private readonly Dictionary<string, RouteTable> serviceGroups = new Dictionary<string, RouteTable>();
        private readonly Dictionary<string, ClusterTable> syncSessions = new Dictionary<string, ClusterTable>();
        private List<ClusterNode> interfaces = new List<ClusterNode>();
        private List<string> interfaceNames = new List<string>();
        private readonly GroupManager addressSource;
        private List<GroupManager.PeerInfo> groupMembers;
        private bool statusPending;
        private readonly object statusLock = new object();

        const int ReassignedCode = 2;
        const int RemovedCode = 3;

        /// <summary>
        /// The local node's name in the member list: DXE_NODE_NAME if set (several nodes on one machine), else the host name.
        /// </summary>
        internal string LocalName => localName;

        /// <summary>
        /// The local node's first configured address, where the service listens.
        /// </summary>
        internal IPAddress LocalAddress => interfaces.Select(i => i.EndPoint.Address).FirstOrDefault();

        internal ClusterCoordinator(ClusterMonitorService service)
        {
            this.service = service;
            localName = (Environment.GetEnvironmentVariable("DXE_NODE_NAME") ?? Dns.GetHostName()).ToUpper(); // member names are upper case (ClusterConfig.FromXml)
            addressSource = new GroupManager(this);
            addressSource.LogSink = (id, level, format, args) => service.Log(level, format, args);
            addressSource.PeerChangedEvent = OnGroupChanged;
        }

        /// <summary>
        /// Reads the configuration file (through the open session, which holds its lock, if there is one).
        /// </summary>
        internal ClusterConfig LoadConfig()
        {
            var xd = new XmlDocument();
            if (openSession != null)
                return ClusterConfig.Load(openSession.Read());
            using (var stream = Common.OpenConfigFile(ClusterMonitorService.ConfigPath, FileMode.Open, false, 30000))
                xd.Load(stream);
            return ClusterConfig.Load(xd);
        }

        ClusterConfig ParseConfig(string xml)
        {
            var xd = new XmlDocument();
            xd.LoadXml(xml);
            return ClusterConfig.FromXml(xd);
        }

        ConfigSession OpenConfigSession()
        {
            return openSession = new ConfigSession(this);
        }

        /// <summary>
        /// Takes the configuration: the local node's addresses become the cluster interfaces.
        /// </summary>
        void ApplyConfig(ClusterConfig config)
        {
            config.TryGetNode(localName, out ClusterConfig.NodeEntry local);
            clusterPort = config.Port;
            interfaces = GetListeners(config, local, null);
            interfaceNames = interfaces.Select(i => i.EndPoint.ToString()).ToList();
            if (int.TryParse(service.GetSetting("timeout.ping"), out int ping))
                addressSource.ProbeTimeout = ping * 1000;
            if (int.TryParse(service.GetSetting("timeout.form"), out int form))
                addressSource.FormTimeout = form * 1000;
            addressSource.BeaconsEnabled = service.GetSetting("beacons.enabled") != "false";
            var cipher = new DxComCipherConfig(service.ClusterKey.Certificate, config.GlobalSettings.TryGetValue("dtls.options", out string options) ? options : null);
            addressSource.Configure(localName, interfaces, config.ClusterId, cipher);
            byte[][] clusterKey = { DxComSecurityContext.GetPublicKeyHash(service.ClusterKey.Certificate) };
            addressSource.SetGroupMembers(config.Nodes.Select(n => new GroupManager.ClusterDefinition(n.Name,
                GetListeners(config, n, null).Select(l => l.EndPoint), n.PubKeyHashes ?? clusterKey)).ToList());
        }

        /// <summary>
        /// The endpoints a node listens on: its configured addresses, at the cluster port unless they name one.
        /// </summary>
        List<ClusterNode> GetListeners(ClusterConfig config, ClusterConfig.NodeEntry node, ClusterNode[] previous)
        {
            var listeners = new List<ClusterNode>();
            if (node?.Addresses == null)
                return listeners;
            foreach (ClusterConfig.NodeAddress address in node.Addresses)
                if (address.Endpoint != null)
                    listeners.Add(new ClusterNode { EndPoint = new IPEndPoint(address.Endpoint.Address, address.Endpoint.Port != 0 ? address.Endpoint.Port : config.Port) });
            return listeners;
        }

        ClusterConfig.NodeEntry FindCoordinatorNode(ClusterConfig config)
        {
            return config.Nodes.FirstOrDefault(n => n.Name == localName); // the node this coordinator runs on
        }

        /// <summary>
        /// The coordinator sends the member list to the other nodes (set-cluster-members to their DxCom listener), and
        /// to those of the previous list that it leaves out, which then leave the cluster.
        /// </summary>
        void PublishConfig(ClusterConfig config, ClusterConfig previous)
        {
            if (!isCoordinator)
                return;
            string xml = config.ToString();
            foreach (ClusterConfig.NodeEntry node in config.Nodes.Concat(previous.Nodes.Where(p => !config.TryGetNode(p.Name, out _))).Where(n => n.Name != localName))
            {
                ClusterNode target = GetListeners(config, node, null).FirstOrDefault();
                if (target == null)
                    continue;
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        using var socket = new System.Net.Sockets.Socket(target.EndPoint.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                        if (!socket.ConnectAsync(target.EndPoint).Wait(5000))
                            throw new TimeoutException("connecting to " + target.EndPoint);
                        using var peer = new DxComSocketEndpoint(socket);
                        peer.StartAsync();
                        var request = new DxComCommandContext(new DxComMessage("set-cluster-members", DxComMessageType.Command) { Params = { xml } });
                        peer.SubmitCommand(request);
                        request.Wait(10000);
                        Log("Configuration sequence {0} published to {1}: {2}", config.Sequence, node.Name, request.final_response?.Params.FirstOrDefault());
                    }
                    catch (Exception ex)
                    {
                        LogEvent(0, "Configuration not published to {0}: {1}", node.Name, ex.Message);
                    }
                });
            }
        }

        /// <summary>
        /// A member's DTLS session with this node changed.
        /// </summary>
        internal void UpdateMember(GroupManager.Member member)
        {
            Log("Member {0} session {1}", member.Name, (object)member.Session ?? "closed");
        }

        /// <summary>
        /// The group is active with new members or a new coordinator: the node statuses in the configuration follow.
        /// </summary>
        void OnGroupChanged(List<GroupManager.PeerInfo> peers)
        {
            lock (statusLock)
            {
                groupMembers = peers;
                isCoordinator = peers.Any(p => p.IsCoordinator && p.Name == localName);
                if (statusPending)
                    return;
                statusPending = true;
            }
            System.Threading.Tasks.Task.Run(() =>
            {
                List<GroupManager.PeerInfo> members;
                lock (statusLock)
                {
                    members = groupMembers;
                    statusPending = false;
                }
                try
                {
                    lock (configLock)
                        using (ConfigSession session = OpenConfigSession())
                        {
                            ClusterConfig config = LoadConfig();
                            foreach (ClusterConfig.NodeEntry node in config.Nodes)
                            {
                                GroupManager.PeerInfo peer = members.FirstOrDefault(p => p.Name == node.Name);
                                node.IsActive = peer != null;
                                node.IsCoordinator = peer != null && peer.IsCoordinator;
                                node.Endpoint = peer?.EndPoint;
                            }
                            session.Save(config, false, true);
                        }
                    service.Log(DxComLogSeverity.Information, "Group members: {0}", string.Join(", ", members.Select(p => p.Name + (p.IsCoordinator ? " (coordinator)" : ""))));
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
            });
        }

        internal void StartCluster()
        {
            lock (configLock)
            {
                lock (stateLock)
                    ApplyConfig(LoadConfig());
                ownsCluster = true;
                isCoordinator = true;
            }
        }

        void StopCluster(bool leaving, bool wait)
        {
            addressSource.Stop(leaving, wait);
            lock (stateLock)
            {
                ownsCluster = false;
                isCoordinator = false;
            }
        }

        void LeaveCluster()
        {
            lock (stateLock)
            {
                try
                {
                    addressSource.SetGroupMembers(new List<GroupManager.ClusterDefinition>());
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
                interfaces = new List<ClusterNode>();
                interfaceNames = new List<string>();
            }
        }

        void ResetMemberships()
        {
            foreach (RouteTable group in serviceGroups.Values)
                group.IsSynced = false;
        }

        void ProcessGroup(RouteTable group)
        {
            if (group.PendingMembers != null && isCoordinator)
                BroadcastMembers(group, true);
        }

        /// <summary>
        /// Tells the local service of the group its membership.
        /// </summary>
        void BroadcastMembers(ServiceRecord group, bool pending)
        {
            if ((pending ? group.PendingSyncId : group.SyncId) == null)
                return;
            if (group is RouteTable table && table.Service?.Channel != null)
                table.Service.Channel.Submit(BuildMembersMessage(group, pending));
        }

        void SendServiceStatus(Channel target, string peer, string service, bool isMember, bool isSynced, bool isCoordinator)
        {
            var message = new DxComMessage(DxComMessageType.Status) { Action = "svc-status" };
            message.Params.AddRange(new[] { service, peer ?? "", isMember ? "1" : "0", isSynced ? "1" : "0", isCoordinator ? "1" : "0" });
            target.Submit(message);
        }

        void SuspendGroup(RouteTable group, bool suspend)
        {
            if (group.Service != null)
                group.Service.IsSyncing = suspend;
        }

        void RemovePeer(ClusterGroup group, string name)
        {
            group.Peers.Remove(name);
        }

        void ApplySyncState(ClusterTable session, SyncState best)
        {
            session.IsSynced = best != null;
        }

        static string NewSyncId()
        {
            return Guid.NewGuid().ToString("N");
        }

        static bool SupportsVersion(ClusterOptions peer, Version version)
        {
            return peer.Version != null && peer.Version >= version;
        }

        void FailCommand(ClusterJoinParams command, int code, string text)
        {
            if (command.Request != null && command.IsLocal)
                command.Request.Complete(code, text);
            command.Request = null;
        }

        void FailGroupCommands(ServiceRecord group, int code, string text)
        {
            for (ClusterJoinParams command = commandLog.First; command != null; command = command.Next)
                if (command.Message.Params.Count > 0 && command.Message.Params[0] == group.Name)
                    FailCommand(command, code, text);
        }

        /// <summary>
        /// Sends the command again to the targets that are neither blocked nor sent to yet.
        /// </summary>
        void RefreshCommand(ClusterJoinParams command)
        {
            foreach (ClusterHooks target in command.Targets())
                if (!target.IsBlocked)
                    UpdateTarget(command, target);
        }

        void ReleaseCommand(ClusterJoinParams command)
        {
            command.LocalTarget = null;
        }

        void CompleteCommand(ClusterJoinParams command)
        {
            commandLog.Remove(command);
        }

        void RetargetCommand(ClusterJoinParams command, string coordinator)
        {
            command.Hooks.RemoveAll(t => t.Target != coordinator);
            if (coordinator != null && !command.Hooks.Any())
                command.Hooks.Add(new ClusterHooks { Target = coordinator });
            command.TargetsChanged = true;
        }

        void DispatchCommand(ClusterJoinParams command, string target)
        {
            foreach (ClusterHooks hook in command.Targets())
                if (hook.Target == target)
                    UpdateTarget(command, hook);
        }

        /// <summary>
        /// Delivers a relayed command to its target: the local service when the target is this node.
        /// </summary>
        void UpdateTarget(ClusterJoinParams command, ClusterHooks target)
        {
            if (target.IsBlocked || target.Target != localName)
                return;
            command.LocalTarget = target;
            if (serviceGroups.TryGetValue(command.Message.Params[0], out RouteTable group) && group.Service?.Channel != null)
                group.Service.Channel.Submit(command.Message);
        }

        void Log(string format, params object[] args)
        {
            service.Log(DxComLogSeverity.Debug, format, args);
        }

        void LogEvent(int id, string format, params object[] args)
        {
            service.Log(DxComLogSeverity.Warning, format, args);
        }

        void LogException(Exception ex)
        {
            service.Log(DxComLogSeverity.Error, "{0}", ex);
        }

        public void Dispose()
        {
            StopCluster(true, true);
            addressSource.Dispose();
        }

        /// <summary>
        /// An open configuration file, locked for writing until disposed.
        /// </summary>
        class ConfigSession : IDisposable
        {
            private readonly ClusterCoordinator owner;
            private readonly FileStream stream;

            public ConfigSession(ClusterCoordinator owner)
            {
                this.owner = owner;
                stream = Common.OpenConfigFile(ClusterMonitorService.ConfigPath, FileMode.OpenOrCreate, true, 30000);
            }

            public XmlDocument Read()
            {
                var xd = new XmlDocument();
                stream.Position = 0;
                if (stream.Length > 0)
                    xd.Load(stream);
                return xd;
            }

            /// <summary>
            /// Writes the configuration into the file, dropping the nodes it doesn't list when pruneRemoved is set.
            /// </summary>
            public void Save(ClusterConfig config, bool pruneRemoved, bool includeSecrets)
            {
                XmlDocument xd = Read();
                config.WriteNodes(xd, pruneRemoved);
                config.UpdateNodeStatus(xd);
                config.WriteAll(xd, includeSecrets ? ClusterConfig.SaveOptions.IncludeSecrets : 0);
                stream.Position = 0;
                stream.SetLength(0);
                xd.Save(stream);
                stream.Flush();
            }

            public void Dispose()
            {
                if (owner.openSession == this)
                    owner.openSession = null;
                stream.Dispose();
            }
        }

        internal class Member
        {
            public string Name;
            public bool IsMember;
            public bool RelayBlocked;
            public bool IsCoordinator;
            public int Generation;
        }

        class MemberComparer : IComparer<Member>
        {
            public int Compare(Member a, Member b) => string.CompareOrdinal(a.Name, b.Name);
        }

        /// <summary>
        /// A service group's membership: the committed and the pending member lists with their sync ids.
        /// </summary>
        internal class ServiceRecord
        {
            public string Name;
            public Dictionary<string, Member> Members;
            public Dictionary<string, Member> PendingMembers;
            public string SyncId;
            public string PendingSyncId;

            public ServiceRecord(string name)
            {
                Name = name;
            }
        }

        /// <summary>
        /// The local service instance of a group, connected over its channel.
        /// </summary>
        internal class LocalService
        {
            public Channel Channel;
            public HashSet<object> TrackedRequests = new HashSet<object>();
            public bool IsSyncing;
            public bool ConfigChanged;
            public bool IsClustered;
            public string InstanceId;
            public int Generation;
        }

        internal class RouteTable : ServiceRecord
        {
            public bool IsSynced;
            public LocalService Service;

            public RouteTable(string name) : base(name)
            {
            }
        }

        internal class SyncEntry
        {
            public ServiceRecord State;
            public bool IsProcessed;
            public string Token;
            public int Generation;
            public DxComMessage Reply;
        }

        internal class SyncState
        {
            public string Key;
            public HashSet<string> Members;
            public HashSet<string> Ignored;
            public string Digest;
            public bool IsDirty;
        }

        internal class ClusterGroup
        {
            public HashSet<string> Peers = new HashSet<string>();
        }

        /// <summary>
        /// A sync of one service across the peers: their responses and the groups they take part in.
        /// </summary>
        internal class ClusterTable : ServiceRecord
        {
            public Dictionary<string, SyncEntry> Responses;
            public bool IsSynced;
            public Dictionary<string, ClusterGroup> Groups = new Dictionary<string, ClusterGroup>();

            public ClusterTable(string name) : base(name)
            {
                Members = new Dictionary<string, Member>();
            }
        }

        /// <summary>
        /// A peer node.
        /// </summary>
        internal class ClusterOptions
        {
            public string Name;
            public Version Version;
        }

        /// <summary>
        /// One target of a relayed command.
        /// </summary>
        internal class ClusterHooks
        {
            public string Target;
            public bool IsBlocked;
            public object TrackingKey;
            public DateTime Deadline = DateTime.MaxValue;
            public string RedirectedTo;

            public bool IsTimedOut() => DateTime.UtcNow > Deadline;
            public bool IsRedirected() => RedirectedTo != null;
        }

        /// <summary>
        /// A relayed command in the command log.
        /// </summary>
        internal class ClusterJoinParams
        {
            public Guid Id;
            public string Source;
            public DxComMessage Message;
            public RequestAwaiter Request;
            public bool IsSent;
            public bool IsLocal;
            public Action<DxComMessage> Callback;
            public bool TargetsChanged;
            public bool UsesOldGroup;
            public bool IsMulticast;
            public ClusterHooks LocalTarget;
            public ClusterJoinParams Next;
            public List<ClusterHooks> Hooks = new List<ClusterHooks>();

            public IEnumerable<ClusterHooks> Targets() => Hooks.ToList();
            public bool IsDone() => Request == null && LocalTarget == null;
        }

        /// <summary>
        /// The command log, a singly linked list in arrival order.
        /// </summary>
        internal class CommandQueue
        {
            public ClusterJoinParams First;

            public void Remove(ClusterJoinParams command)
            {
                if (First == command)
                {
                    First = command.Next;
                    return;
                }
                for (ClusterJoinParams c = First; c != null; c = c.Next)
                    if (c.Next == command)
                    {
                        c.Next = command.Next;
                        return;
                    }
            }
        }

        internal class ClusterException : Exception
        {
            public ClusterException(string format, params object[] args) : base(string.Format(format, args))
            {
            }
        }

        /// <summary>
        /// The cluster's RSA key, derived from the cluster secret alone, so that every node makes the same key.
        /// </summary>
        public static class RsaKeyGenerator
        {
            public static RSA GenerateKey(byte[] seed, int bits)
            {
                var random = new SecureRandom(new DigestRandomGenerator(new Sha256Digest()));
                random.SetSeed(seed);
                var generator = new RsaKeyPairGenerator();
                generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), random, bits, 80));
                var key = (RsaPrivateCrtKeyParameters)generator.GenerateKeyPair().Private;
                return RSA.Create(DotNetUtilities.ToRSAParameters(key));
            }
        }
    }
}
