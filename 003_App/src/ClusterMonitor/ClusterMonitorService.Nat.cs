using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using App.Persistence;
using Cluster;

namespace ClusterMonitor
{
    /// <summary>
    /// Registration with the NAT matchmaking agents (nat.enabled): a PeerGroupMember per agent of nat.agent registers
    /// this node's name, encrypted by the cluster's natsecret, over a DTLS session with the agent, and learns the
    /// other nodes registered under the same secret.
    /// </summary>
    public partial class ClusterMonitorService
    {
        private DxComDtlsEndpoint natEndpoint;
        private readonly List<PeerGroupMember> natMembers = new List<PeerGroupMember>();
        private Timer natRefresh;

        /// <summary>
        /// A cluster setting's value, or its default.
        /// </summary>
        internal string GetSetting(string id)
        {
            return Config.GlobalSettings.TryGetValue(id, out string value) ? value : ClusterConfig.SettingDefinitions.First(d => d.ID == id).DefaultValue;
        }

        private void StartNatRegistration()
        {
            if (!bool.TryParse(GetSetting("nat.enabled"), out bool enabled) || !enabled)
                return;
            if (Config.NatSecret == null)
            {
                Log(DxComLogSeverity.Warning, "NAT registration needs the cluster's natsecret");
                return;
            }
            natEndpoint = DxComDtlsEndpoint.CreateClient(Coordinator.LocalAddress ?? IPAddress.Loopback, 0);
            natEndpoint.CreateAssociation = (ep, remote, channel) => new AgentSession(ep, remote, channel);
            foreach (string agent in GetSetting("nat.agent").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!Common.TryParseIPEndPoint(agent, out IPEndPoint address, 7982))
                {
                    try
                    {
                        string[] hostPort = agent.Split(':');
                        address = new IPEndPoint(Dns.GetHostAddresses(hostPort[0])[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : 7982);
                    }
                    catch (Exception ex)
                    {
                        Log(DxComLogSeverity.Warning, "NAT agent {0} not found: {1}", agent, ex.Message);
                        continue;
                    }
                }
                var session = (AgentSession)natEndpoint.GetAssociation(address, true, 0);
                var member = new PeerGroupMember(Config.ClusterId, natMembers.Count, 0);
                member.LogSink = (id, level, format, args) => Log(level, format, args);
                member.OutgoingMessage = message => session.Submit(message);
                member.StatusChanged = (m, status) => Log(DxComLogSeverity.Information, "NAT agent {0}: {1}", address, status);
                member.PeersChanged = (m, added, removed, changed) =>
                {
                    foreach (var peer in added.Concat(changed))
                        Log(DxComLogSeverity.Information, "NAT peer {0} at {1}", peer.Item2, peer.Item1);
                    foreach (var peer in removed)
                        Log(DxComLogSeverity.Information, "NAT peer {0} at {1} left", peer.Item2, peer.Item1);
                };
                member.SetLocalBlob(Config.NatSecret);
                member.GroupName = Coordinator.LocalName;
                session.Member = member;
                natMembers.Add(member);
            }
            new Thread(natEndpoint.SyncReceiveLoop) { IsBackground = true, Name = "dxcluster NAT" }.Start();
            natRefresh = new Timer(_ => RefreshNat(), null, 0, int.Parse(GetSetting("nat.keepalive")) * 1000);
        }

        private void RefreshNat()
        {
            foreach (PeerGroupMember member in natMembers)
                lock (member)
                    member.Refresh();
        }

        private void StopNatRegistration()
        {
            natRefresh?.Dispose();
            foreach (PeerGroupMember member in natMembers)
                lock (member)
                    member.Disconnect();
            natEndpoint?.Dispose();
        }

        /// <summary>
        /// The DTLS session with one NAT agent; its status messages go to the agent's PeerGroupMember.
        /// </summary>
        private class AgentSession : DxComDtlsAssociation
        {
            public PeerGroupMember Member;

            public AgentSession(DxComDtlsEndpoint ep, IPEndPoint remote, int channel) : base(ep, remote, channel)
            {
            }

            protected override bool ValidateCertificate(X509Certificate2 cert, X509Chain chain, bool client) => true;

            // Messages sent before the handshake are dropped: the member reports again once the session is up.
            protected override void StateChanged(bool deactivated_context)
            {
                if (IsActive && Member != null)
                    lock (Member)
                        Member.Refresh();
            }

            protected override void StatusHandler(DxComMessage msg, bool from_server_assoc)
            {
                if (Member != null)
                    lock (Member)
                        Member.HandleMessage(msg);
            }
        }
    }
}
