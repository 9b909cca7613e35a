using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using AlertSync;
using App.Persistence;
using Cluster;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("dxvhost")]

namespace ClusterMonitor
{
    /// <summary>
    /// The cluster monitor daemon (dxcluster): loads the cluster configuration, makes the cluster certificate from its
    /// secret, starts the group manager and the coordinator, and serves admin clients and local services over DxCom.
    /// </summary>
    public partial class ClusterMonitorService : ServiceRunner
    {
        public const string ConfigFileName = "DxCluster.xml";

        internal ClusterConfig Config;
        internal CertificateKey ClusterKey;
        internal AlertManager Alerts;
        internal ClusterCoordinator Coordinator;
        private Socket listener;

        public ClusterMonitorService()
        {
            ServiceName = "dxcluster";
        }

        /// <summary>
        /// The configuration file: under DXE_CONFIG_DIR, the work directory.
        /// </summary>
        internal static string ConfigPath => Path.Combine(Common.ConfigBaseDirectory, ConfigFileName);

        protected override void OnConfigure(string[] args)
        {
            AddLogHandler((id, level, format, a) => Log(level, format, a));
            Coordinator = new ClusterCoordinator(this);
            Config = Coordinator.LoadConfig();
            ClusterKey = new CertificateKey(Encoding.UTF8.GetBytes(Config.Secret ?? ""), Config.ClusterId.ToString());
            Alerts = new AlertManager();
            Alerts.AddLogListener(text => Log(DxComLogSeverity.Information, "{0}", text));
            Coordinator.StartCluster();

            IPAddress address = Coordinator.LocalAddress ?? IPAddress.Loopback;
            listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(address, Config.Port));
            listener.Listen(16);
            new Thread(AcceptClients) { IsBackground = true, Name = "dxcluster listener" }.Start();
            Log(DxComLogSeverity.Information, "Cluster {0}: node {1} listening on {2}", Config.ClusterId, Coordinator.LocalName, listener.LocalEndPoint);
            StartNatRegistration();
        }

        protected override void OnStopping()
        {
            listener?.Close();
            StopNatRegistration();
            Coordinator?.Dispose();
            Log(DxComLogSeverity.Information, "Stopped");
        }

        private void AcceptClients()
        {
            var cipher = new DxComCipherConfig(ClusterKey.Certificate, key: Config.ClientSecret);
            while (true)
            {
                DxComSocketEndpoint client;
                try
                {
                    client = new DxComSocketEndpoint(listener.Accept(), cipher);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    return;
                }
                client.CommandReceived += OnCommand;
                Alerts.RegisterOwnPeer(client);
                try
                {
                    client.StartAsync();
                    Alerts.SyncPeer(client); // the alerts raised so far, then each change (AlertManager.Broadcast skips unsynced peers)
                }
                catch (DxComConnectionLostException)
                {
                    // the client left at once
                }
            }
        }

        /// <summary>
        /// Requests from admin clients (or the management node forwarding them) and local services.
        /// </summary>
        private void OnCommand(DxComCommandContext request)
        {
            try
            {
                switch (request.msg.Action)
                {
                    case "get-alerts":
                        request.Complete(0, FormatAlerts());
                        break;
                    case "set-cluster-members":
                        Coordinator.SetClusterMembers(request);
                        break;
                    default:
                        request.Complete(1, "Unknown command " + request.msg.Action);
                        break;
                }
            }
            catch (Exception ex)
            {
                request.Complete(1, ex.Message);
            }
        }

        internal string FormatAlerts()
        {
            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("alerts");
                foreach (AlertMessage alert in Alerts.GetAlerts())
                {
                    writer.WriteStartElement("alert");
                    writer.WriteString(alert.Name);
                    writer.WriteElementString("host", alert.Source);
                    writer.WriteElementString("component", alert.Status);
                    writer.WriteElementString("severity", alert.Severity.ToString());
                    writer.WriteElementString("info", alert.Detail);
                    writer.WriteElementString("timestamp", alert.Timestamp.ToString("o"));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            return sb.ToString();
        }

        internal void Log(DxComLogSeverity level, string format, params object[] args)
        {
            if (IsConsoleMode || level >= DxComLogSeverity.Warning)
                Console.WriteLine("{0} {1}: {2}", level, AppFiles.LogIdentity, args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
