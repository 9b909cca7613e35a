// The web admin's connection to a management node: DxCom messages (ObtaLio's DxComMessage frames),
// one frame per binary WebSocket message, commands matched to their final responses by XID.
// Status messages with the action "alert" (params: alert, host, component, severity, info) feed the AlertManager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace ObtaLio
{
    public class DxAdminConnection
    {
        public enum ConnectionState { Disconnected, Connecting, Connected }

        public class XmlHolder { public XmlDocument doc = new XmlDocument(); }

        public class DxAlertManager
        {
            readonly Dictionary<string, DxComAlertInfo> active = new Dictionary<string, DxComAlertInfo>();
            public event Action<DxComAlertInfo, DxComAlertInfo> RaiseOnAlertStateEx;
            public IEnumerable<DxComAlertInfo> Alerts { get { return active.Values; } }

            internal void Apply(DxComMessage m)
            {
                var a = new DxComAlertInfo() { alert = m.Params[0], host = m.Params[1], component = m.Params[2], severity = int.Parse(m.Params[3]),
                    info = m.Params.Count > 4 ? m.Params[4] : "", timestamp = DateTime.Now };
                string key = a.alert + "|" + a.host + "|" + a.component;
                active.TryGetValue(key, out DxComAlertInfo previous);
                if (a.severity == 0)
                    active.Remove(key);
                else
                    active[key] = a;
                RaiseOnAlertStateEx?.Invoke(a, previous);
            }
        }

        ClientWebSocket socket;
        uint next_xid = 1;
        readonly Dictionary<uint, TaskCompletionSource<DxComMessage>> pending = new Dictionary<uint, TaskCompletionSource<DxComMessage>>();

        public ConnectionState ConnState { get; private set; } = ConnectionState.Disconnected;
        public event Action<DxAdminConnection, ConnectionState> RaiseOnConnectionStateChanged;
        public event Action<DxAdminConnection, DxComMessage, string> RaiseOnUpdateMainPerf;
        public DxAlertManager AlertManager { get; } = new DxAlertManager();
        public Dictionary<string, PerfInfo> Perfs { get; } = new Dictionary<string, PerfInfo>();
        public XmlHolder DxStor { get; } = new XmlHolder();
        public XmlHolder DxVhost { get; } = new XmlHolder();
        public List<string> Features { get; } = new List<string>();
        public DxOS OS { get; set; } = DxOS.LINUX;
        public string Server { get; set; }
        public string Version { get; set; }

        public bool HasFeature(string feature) { return Features.Contains(feature); }

        public string GetNodeTotalMemory(string server) { return ""; }

        void SetState(ConnectionState state)
        {
            ConnState = state;
            RaiseOnConnectionStateChanged?.Invoke(this, state);
        }

        /// Opens the WebSocket at uri, signs in as dxcli does (login, get-producttype) and reads the licence features (get-features: a list).
        public async Task<DxComMessage> ConnectAsync(Uri uri, string user, string passkey)
        {
            Close();
            SetState(ConnectionState.Connecting);
            try
            {
                socket = new ClientWebSocket();
                await socket.ConnectAsync(uri, CancellationToken.None);
                _ = ReceiveLoop(socket);
                var login = await ExecuteCommandAsync(new DxComMessage("login") { Params = { user, passkey } });
                if (login.Status != 0)
                {
                    Close();
                    return login;
                }
                var product = await ExecuteCommandAsync("get-producttype");
                var features = await ExecuteCommandAsync("get-features");
                Features.Clear();
                if (features.Status == 0 && features.Params.Count > 0)
                    Features.AddRange(features.Params[0].Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries));
                Server = uri.Host;
                Version = product.Params.Count > 1 ? product.Params[1] : "";
                SetState(ConnectionState.Connected);
                return product;
            }
            catch
            {
                Close();
                throw;
            }
        }

        public void Close()
        {
            socket?.Abort();
            socket = null;
            foreach (var tcs in pending.Values.ToArray())
                tcs.TrySetException(new DxComConnectionLostException());
            pending.Clear();
            if (ConnState != ConnectionState.Disconnected)
                SetState(ConnectionState.Disconnected);
        }

        async Task ReceiveLoop(ClientWebSocket ws)
        {
            var buf = new byte[64 * 1024];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var m = await DxComMessage.ReceiveAsync(ws, buf);
                    if (m == null)
                        break;
                    Dispatch(m);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Connection lost: {0}", e.Message);
            }
            if (ws == socket)
                Close();
        }

        void Dispatch(DxComMessage m)
        {
            if (m.IsStatus)
            {
                if (m.Action == "alert")
                    AlertManager.Apply(m);
                else
                    RaiseOnUpdateMainPerf?.Invoke(this, m, m.Action);
            }
            else if (m.IsResponse && m.IsFinal && pending.Remove(m.XID, out var tcs))
                tcs.TrySetResult(m);
        }

        public async Task<DxComMessage> ExecuteCommandAsync(DxComMessage msg)
        {
            if (socket == null)
                throw new DxComConnectionLostException();
            msg.XID = next_xid++;
            var tcs = new TaskCompletionSource<DxComMessage>();
            pending[msg.XID] = tcs;
            await socket.SendAsync((byte[])msg, WebSocketMessageType.Binary, true, CancellationToken.None);
            return await tcs.Task;
        }

        public Task<DxComMessage> ExecuteCommandAsync(string action)
        {
            return ExecuteCommandAsync(new DxComMessage(action));
        }

        public Task<DxComMessage> ExecuteCommandAsync(DxComCommandContext context)
        {
            return ExecuteCommandAsync(context.msg);
        }
    }
}
