using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using App.Persistence;
using ObtaLio;
using Server;

namespace VhostManagement
{
    /// <summary>
    /// The virtual-host service (dxvhost): a local service of the cluster node. It takes the vhost commands of
    /// VhostWorker, DockerResource, FileShareResource and VirtualHostService over DxCom on 127.0.0.1
    /// (DXVHOST_PORT, 7980; 0 picks a free port) and runs each on a new worker, one command at a time.
    /// </summary>
    public class VhostService : ServiceRunner
    {
        private Socket listener;
        private readonly object commandLock = new object();

        public VhostService()
        {
            ServiceName = "dxvhost";
        }

        private static int Main(string[] args)
        {
            return new VhostService().Execute(args);
        }

        protected override void OnConfigure(string[] args)
        {
            ServiceBase.LogSink = text => { if (IsConsoleMode) Console.WriteLine(text); };
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, int.Parse(Environment.GetEnvironmentVariable("DXVHOST_PORT") ?? "7980")));
            listener.Listen(16);
            new Thread(AcceptClients) { IsBackground = true, Name = "dxvhost listener" }.Start();
            Console.WriteLine("dxvhost: node {0}, {1}, listening on {2}", AccessControl.HostUtilities.LocalNodeName(), ObtaLio.Common.ConfigBaseDirectory, listener.LocalEndPoint);
        }

        protected override void OnStopping()
        {
            listener?.Close();
        }

        private void AcceptClients()
        {
            while (true)
            {
                DxComSocketEndpoint client;
                try
                {
                    client = new DxComSocketEndpoint(listener.Accept());
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    return;
                }
                client.CommandReceived += OnCommand;
                try
                {
                    client.StartAsync();
                }
                catch (DxComConnectionLostException)
                {
                    client.Close(); // the client left at once; the listener goes on
                }
            }
        }

        private void OnCommand(DxComCommandContext request)
        {
            (int Status, string[] Text) reply;
            bool known;
            lock (commandLock)
                known = ServiceBase.TryRun(request.msg.Action, request.msg.Params, out reply);
            if (known)
                request.Complete(reply.Status, reply.Text);
            else
                request.Complete(1, "Unknown command " + request.msg.Action);
        }
    }
}
