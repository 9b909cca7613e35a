using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ObtaLio
{

/**
 * <summary>
 * Base of the DxCom endpoints (TCP stream and UDP datagram).  Holds the receive buffer,
 * the stream framing, the table of commands waiting for their responses and the
 * dispatch of inbound messages: responses go to their DxComCommandContext, status
 * messages to StatusMessageReceived and commands to CommandReceived.
 * </summary>
 */
public abstract class DxComEndpoint : IDisposable
{
  /** <summary>Receive buffer; valid data lies between start and end.</summary> */
  public class RxBuffer
  {
    public byte[] data;
    public int start, end;
    public RxBuffer(int size) { data = new byte[size]; }
    public void AdvanceEnd(int n) { end += n; }
    public void Clear() { start = end = 0; }
  }

  protected const int outq_max = 4096;

  /** <summary>Receives exceptions that no caller can handle (callbacks, send errors).</summary> */
  public static Action<Exception> UnhandledExceptionHandler;

  public delegate void StatusMessageHandler(DxComMessage msg, DxComEndpoint ep);
  public delegate void ConnectionLostHandler(DxComEndpoint ep);
  public delegate void CommandHandler(DxComCommandContext cmd);

  /** <summary>Status messages that belong to no pending command.</summary> */
  public event StatusMessageHandler StatusMessageReceived;
  /** <summary>Raised once when the endpoint stops or loses its connection.</summary> */
  public event ConnectionLostHandler ConnectionLost;
  /** <summary>Commands from the remote side; answer with cmd.Complete(...).</summary> */
  public event CommandHandler CommandReceived;
  /** <summary>Raised when TLS has become active on the endpoint.</summary> */
  public event ConnectionLostHandler EncryptionEnabled;

  protected readonly object _sync = new object();
  protected bool _active = true;
  protected readonly bool _stream;
  internal DxComCipher _cipher;
  protected DxComCipherConfig _cipher_config;
  protected RxBuffer _inbuf;
  protected string _description;
  public readonly Guid ConnectionId;

  private readonly Dictionary<uint, DxComCommandContext> _commands = new Dictionary<uint, DxComCommandContext>();
  private uint _next_xid;

  protected DxComEndpoint(bool stream, DxComCipherConfig cipher, Guid connectionid)
  {
    _stream = stream;
    ConnectionId = connectionid == Guid.Empty ? Guid.NewGuid() : connectionid;
    SetCipherConfigLocked(cipher);
  }

  public bool IsActive { get { return _active; } }
  public bool IsEncrypting { get { return _cipher != null; } }
  public IPEndPoint LocalEndPoint { get { return GetLocalEndPoint(); } }
  public IPEndPoint RemoteEndPoint { get { return GetRemoteEndPoint(); } }

  protected abstract IPEndPoint GetLocalEndPoint();
  protected abstract IPEndPoint GetRemoteEndPoint();
  protected abstract void SubmitLocked(byte[] buf, IPEndPoint target);
  internal abstract bool PendingOutbound();
  public abstract void SyncReceiveLoop();
  public abstract void Close();

  public override string ToString() { return _description; }

  protected void SetDescription()
  {
    IPEndPoint l = null, r = null;
    try { l = GetLocalEndPoint(); } catch {}
    try { r = GetRemoteEndPoint(); } catch {}
    _description = string.Format("{0} {1} -> {2}", _stream ? "tcp" : "udp", l, r);
  }

  protected void AllocateBuffer(int size)
  {
    _inbuf = new RxBuffer(size);
  }

  public virtual void SetCipherConfig(DxComCipherConfig cipher)
  {
    lock (_sync) SetCipherConfigLocked(cipher);
  }

  protected void SetCipherConfigLocked(DxComCipherConfig cipher)
  {
    _cipher_config = cipher;
    if (_cipher != null) _cipher.Dispose();
    _cipher = (cipher == null || cipher.Key == null) ? null
      : new DxComCipherAes(cipher.Key.Length * 8, cipher.Key, new Random(), _stream, _stream);
  }

  protected void EncryptionEnabledInvoke()
  {
    var h = EncryptionEnabled;
    if (h != null) h(this);
  }

  /** <summary>Send a message (command, response or status) to the remote side (a datagram endpoint: to target).</summary> */
  public void Submit(DxComMessage msg, IPEndPoint target = null)
  {
    lock (_sync) {
      if (!_active) ThrowDisconnect();
      byte[] buf = msg.Serialize(4, _cipher);
      if (!_stream) {
        // Datagrams carry the short header [u16 len][type][flags]
        int len = buf.Length - DxComMessage.HeaderLength;
        byte[] dgram = new byte[len + 4];
        DxComMessage.WriteShortFrameHeader(dgram, 0, (DxComMessageType)buf[4], len, buf[5]);
        Array.Copy(buf, DxComMessage.HeaderLength, dgram, 4, len);
        buf = dgram;
      }
      SubmitLocked(buf, target);
    }
  }

  /** <summary>Send the command of the context; its responses come back to the context.</summary> */
  public void SubmitCommand(DxComCommandContext ctx)
  {
    lock (_sync) {
      if (!_active) ThrowDisconnect();
      do { ++_next_xid; } while (_next_xid == 0 || _commands.ContainsKey(_next_xid));
      ctx.endpoint = this;
      ctx.xid = _next_xid;
      ctx.msg.XID = _next_xid;
      _commands[_next_xid] = ctx;
      try { Submit(ctx.msg); }
      catch { _commands.Remove(ctx.xid); throw; }
    }
  }

  /** <summary>Action of the version probe; a node answers it with its DxCom protocol version.</summary> */
  public const string VersionProbeAction = "dxcom-version";
  public const int ProtocolVersion = 2;

  /** <summary>True once the remote side refused the version probe: it speaks only the legacy protocol.</summary> */
  public bool IsLegacy { get; private set; }

  /** <summary>Ask the remote side for its protocol version; IsLegacy is set when the answer comes.</summary> */
  public DxComCommandContext SubmitVersionProbe()
  {
    var ctx = new DxComCommandContext(new DxComMessage(VersionProbeAction, DxComMessageType.Command) { Params = { ProtocolVersion.ToString() } });
    ctx.AddCompletionHandler((c, response) => IsLegacy = response != null && response.Status != 0);
    SubmitCommand(ctx);
    return ctx;
  }

  /** <summary>Stop waiting for the responses of a command; it completes with no response.</summary> */
  public void AbortCommand(DxComCommandContext ctx)
  {
    bool found;
    lock (_sync) found = _commands.Remove(ctx.xid);
    if (found) ctx.GotResponse(null);
  }

  /** <summary>Feed decrypted stream data (from TLS) into the framing.</summary> */
  protected void SubmitReceivedData(byte[] buf, int offset, int len)
  {
    if (_inbuf.data.Length - _inbuf.end < len) {
      byte[] n = new byte[Math.Max(_inbuf.data.Length * 2, _inbuf.end - _inbuf.start + len)];
      Array.Copy(_inbuf.data, _inbuf.start, n, 0, _inbuf.end - _inbuf.start);
      _inbuf.end -= _inbuf.start;
      _inbuf.start = 0;
      _inbuf.data = n;
    }
    Array.Copy(buf, offset, _inbuf.data, _inbuf.end, len);
    _inbuf.AdvanceEnd(len);
    LegacyProcessStreamBuffer(_inbuf, true);
  }

  /**
   * <summary>Decode and dispatch every complete frame in the buffer, then compact it and,
   * if grow is set, enlarge it to hold the next frame.  Throws DxComProtocolError on a
   * malformed frame.</summary>
   */
  protected void LegacyProcessStreamBuffer(RxBuffer buf, bool grow)
  {
    for (;;) {
      int n;
      DxComMessage.DecodeInfo info = DxComMessage.ParseFrame(buf.data, buf.end, buf.start, _cipher, out n);
      if (n == 0) break;
      buf.start += n;
      Dispatch(new DxComMessage(info));
    }
    if (buf.start == buf.end) { buf.Clear(); return; }
    if (buf.start > 0) {
      Array.Copy(buf.data, buf.start, buf.data, 0, buf.end - buf.start);
      buf.end -= buf.start;
      buf.start = 0;
    }
    int need = DxComMessage.GetMessageLength(buf.data, buf.end);
    if (grow && (need > buf.data.Length || buf.end == buf.data.Length))
      Array.Resize(ref buf.data, Math.Max(need, buf.data.Length * 2));
  }

  private void Dispatch(DxComMessage msg)
  {
    if (msg.IsCommand) {
      var ctx = new DxComCommandContext(msg) { endpoint = this, server = true, xid = msg.XID };
      var h = CommandReceived;
      if (h != null) h(ctx);
      else ctx.Complete(1, "Command not supported: " + msg.Action);
      return;
    }
    DxComCommandContext cmd = null;
    if (msg.IsResponse || msg.IsStatus) {
      lock (_sync) {
        if (_commands.TryGetValue(msg.XID, out cmd) && msg.IsResponse && msg.IsFinal)
          _commands.Remove(msg.XID);
      }
    }
    if (cmd != null) cmd.GotResponse(msg);
    else if (msg.IsStatus) DispatchStatusMessage(msg);
  }

  protected void DispatchStatusMessage(DxComMessage msg)
  {
    var h = StatusMessageReceived;
    if (h != null) h(msg, this);
  }

  /** <summary>Mark the endpoint inactive, fail the pending commands and raise ConnectionLost.</summary> */
  protected void LostConnection(Exception ex)
  {
    DxComCommandContext[] pending;
    lock (_sync) {
      if (!_active) return;
      _active = false;
      pending = _commands.Values.ToArray();
      _commands.Clear();
    }
    foreach (var c in pending) {
      try { c.GotResponse(null); }
      catch (Exception e) { if (UnhandledExceptionHandler != null) UnhandledExceptionHandler(e); }
    }
    DoLostConnection();
    var h = ConnectionLost;
    if (h != null) h(this);
  }

  protected virtual void DoLostConnection()
  {
    Close();
  }

  public virtual void Stop()
  {
    LostConnection(null);
  }

  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing)
  {
    if (disposing) Stop();
    if (_cipher != null) _cipher.Dispose();
  }

  public static void ThrowDisconnect()
  {
    throw new DxComConnectionLostException();
  }

  // .NET creates its sockets close-on-exec on Linux already.
  public static void SetUninheritable(Socket sock)
  {
  }

  public static IPAddress RemoveAddressScope(IPAddress addr)
  {
    if (addr.AddressFamily == AddressFamily.InterNetworkV6 && addr.ScopeId != 0)
      return new IPAddress(addr.GetAddressBytes());
    return addr;
  }

  public static IPEndPoint RemoveEndPointScope(IPEndPoint ep)
  {
    return new IPEndPoint(RemoveAddressScope(ep.Address), ep.Port);
  }

  public static Socket CreateUdpListenerSocket(IPAddress addr, int port, bool reuse_address)
  {
    Socket sock = new Socket(addr.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
    try {
      SetUninheritable(sock);
      if (reuse_address) sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
      sock.Bind(new IPEndPoint(addr, port));
      return sock;
    } catch {
      sock.Dispose();
      throw;
    }
  }

  /** <summary>Bytes waiting in the socket's receive queue.</summary> */
  public static int GetReceiveUsage(Socket sock)
  {
    return sock.Available;
  }
}
}
