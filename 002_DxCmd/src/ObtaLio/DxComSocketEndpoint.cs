using System;
using System.Collections.Generic;
using System.CommandLine;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ObtaLio
{

/**
 * <summary>
 * This exception is raised when /any/ security failure occurs
 * </summary>
 */
public class DxComSecurityException : Exception
{
  /** <summary> Description of the security failure</summary> */
  public string Description;

  /**
   * <summary>Constructor.  Include a description of the security failure</summary>
   * <param name="description">Description of the failiure.</param>
   */
  public DxComSecurityException(string description) : base(description)
  {
    Description = description;
  }


  /** <summary>Always true</summary> */
  public bool DtlsFatal { get { return true; } }

  /** <summary>Always true</summary> */
  public bool DtlsExpected { get { return true; } }

  /** <summary>Always false</summary> */
  public bool Critical { get { return false; } }

  /** <summary>Description string</summary> */
  public override string ToString()
  {
    return Description;
  }
}


/**
 * <summary>
 * This concrete endpoint type supports communication between two DxCom enabled applications
 * using TCP.  This endpoint encapsulates a TCP socket, either connected on an outbound session
 * or received from a server listening socket.
 * </summary>
 */
public class DxComSocketEndpoint : DxComEndpoint, DxComSocketBase
{
  private Socket _socket;
  private bool _async_mode;
  private SocketAsyncEventArgs _pending_receive;
  private SocketAsyncEventArgs _pending_send;

  private DxComSecurityContext _tls;
  private DxComSecurityContext _tls_prep;

  private DxComEndpoint.RxBuffer _inbuf_lowlevel;
  internal DxComEventHandler _evh;

  private Queue<byte[]> _outq;
  private Queue<byte[]> _outbuf_queue;
  protected int _outbuf_pos;

  /// <summary>
  /// unchecked is needed because the constant exceeds int.MaxValue.
  /// </summary>
  private const int SIO_KEEPALIVE_VALS = unchecked((int)0x98000004);

  /** <summary>TCP socket underlying this endpoint</summary> */
  public Socket Sock { get { return _socket; } }

  /** <summary>Event handler assigned to this endpoint.  Can be null.</summary> */
  public DxComEventHandler EventHandler { get { return _evh; } set { _evh = value; } }


  /** <summary>Returns true if TLS is enabled and active</summary> */
  public bool IsTlsEnabled 
  { 
    get 
    {
      DxComSecurityContext tls_context = _tls; 
      // _tls is read once so that a concurrent Stop clearing it cannot cause a null dereference
      // between the check and the use.
      return ((tls_context != null) && tls_context.IsValid);
    }
  }


  /** <summary>Local X509 client certificate, or null if not used/available.</summary> */
  public X509Certificate2 LocalCertificate
  {
    get
    {
      // Read once for the same reason as IsTlsEnabled.
      DxComSecurityContext tls_loc = _tls;
      if (tls_loc != null) return tls_loc.LocalCertificate;
      return null;
    }
  }

  /** <summary>Server X509 certificate, or null if not used/available</summary> */
  public X509Certificate2 RemoteCertificate
  {
    get
    {
      DxComSecurityContext tls_loc = _tls;
      if (tls_loc != null) return tls_loc.RemoteCertificate;
      return null;
    }
  }

  /** <summary>
   * Method required by the base class for checked exceptions.
   * </summary>
   */
  protected override IPEndPoint GetLocalEndPoint()
  {
    return (IPEndPoint)Sock.LocalEndPoint;
  }

  /** <summary>
   * Test for there being any data queued for transmission, including TCP
   * level buffers.
   * </summary>
   */
  internal override bool PendingOutbound()
  {
    lock (_sync) {
      // After Stop, nothing is reported as pending, even if data remains queued.
      return _active && (_outq.Any() || _outbuf_queue.Any());
    }
  }

  /** <summary>
   * Method required by the base class for checked exceptions.  Returns the
   * remote TCP addres and port of the connection.
   * </summary>
   */
  protected override IPEndPoint GetRemoteEndPoint()
  {
    return (IPEndPoint)Sock.RemoteEndPoint;
  }

  /** <summary>Validate remote TLS certificate. If not set, remote
   * certificates are rejected. Set this to provide application
   * specific validation. If set, the correct location is at
   * application initialization and before calling any of the
   * TLS related functions, like StartTlsClient().
   * </summary>
   */
  public delegate bool ValidateCertificateFunction
    (DxComSocketEndpoint ep, X509Certificate2 cert, X509Chain chain);
  public ValidateCertificateFunction ValidateCertificate;

  /**
   * <summary>
   * This constructor creates an endpoint object associated with an existing Socket object.  This
   * method is generally utilized when accepting a new connection from a listening server socket.
   *
   * Note: the socket object is switched to non-blocking mode.
   * </summary>
   *
   * <param name="sock">TCP socket object.  Must have been already connected on the wire.
   *                    (SocketType == Stream required)</param>
   *
   * <param name="cipher">CipherConfig object used to setup TLS authentication or encryption,
   *                    or null to disable these functions.</param>
   *
   * <param name="connectionid">Identifier for the end of the connection, normally left blank
   *                    as a random identifer will be generated.</param>
   */
  public DxComSocketEndpoint(Socket sock, DxComCipherConfig cipher = null, Guid connectionid = default(Guid))
    : base(true, cipher, connectionid)
  {
    // Only stream sockets are supported, because all framing relies on TCP byte streams.
    Trace.Assert(sock.SocketType == SocketType.Stream);
    ValidateCertificate = null;
    _outq = new Queue<byte[]>();
    _outbuf_queue = new Queue<byte[]>();
    _outbuf_pos = 0;
    _socket = sock;
    _pending_send = null;
    _pending_receive = null;
    _async_mode = false;

    // Every Send and Receive on this socket relies on WouldBlock instead of waiting.
    sock.Blocking = false;

    // Temporary inbound buffer for TLS handling
    int initial_buffer_size = 1024;
    AllocateBuffer(initial_buffer_size);
    SetDescription();
    // The low-level receive buffer is the one just allocated by AllocateBuffer.
    _inbuf_lowlevel = _inbuf;
  }

#pragma warning disable 0618
  /**
   * <summary>Close the connection by disposing of the underlying TCP socket.</summary>
   */
  public override void Close()
  {
    try {
      // Exceptions are ignored, so a repeated or concurrent Close does not throw.
      _socket.Dispose();
    }
    catch {}
  }
#pragma warning restore 0618

  
  /*
   * Internal.  See CloseAndStop()
   */
  public override void Stop()
  {
    // TCP level close

    // Socket.Shutdown() followed by dispose performs a graceful TCP drain.  This is the
    // pref way for breaking a connection, as opposed to just closing.
    if (_active) {
      // _tls is checked again under the lock because another thread may clear it between the two
      // checks.
      if (_tls != null) {
        lock(_sync) {
          if (_tls != null) {
            try { _tls.Disconnect(); } catch {}
          }
        }
      }
      // Shutdown before disposal lets queued data drain. Failures are ignored because the socket
      // may already be closed.
      try { _socket.Shutdown(System.Net.Sockets.SocketShutdown.Both); } catch {}
    }

    base.Stop();

    lock (_sync) {
      if (_tls != null) {
        // The credential is read before the context is disposed, then disposed after it.
        DxComSecurityContext.Credential sec_cred = _tls.LocalCredential;
        _tls.Dispose();
        _tls = null;
        if (sec_cred != null)
          sec_cred.Dispose();
      }
    }
  }

  // Called by KickManager has determined that we may have just lost a connection
  protected override void DoLostConnection()
  {
    lock (_sync) {
      // The queues and _outbuf_pos are reset together, so the position never points into a
      // different head buffer.
      _outq.Clear();
      _outbuf_queue.Clear();
      _outbuf_pos = 0;
    }

    // Close comes first, so pending asynchronous operations finish with errors before StopAsync
    // discards them.
    Close();
    StopAsync();

    var eh = _evh;
    if (eh != null) eh.KickEventThread(this);
  }


  DxComSecurityContext DoStartTlsLocked(bool server)
  {
    X509Certificate2 certificate = null;
    if (_cipher_config != null) {
      certificate = _cipher_config.Certificate;
    }

    // The certificate is null when there is no cipher config.
    var tls = new DxComSecurityContext(
        new DxComSecurityContext.Credential(certificate, server, false, null)) {
      SendData = TlsSubmitLocked,
      DataReceived = TlsProcessInbound
    };

    tls.StateChanged += TlsStateChanged;
    tls.ValidateRemoteCert = TlsValidateRemoteCert;
    return tls;
  }

  /**
   * <summary>Start TLS security for communication.  Server authentication is
   * performed, and if the local endpoint was configured with a CipherConfig object
   * then client authentication will also occur.
   * </summary>
   * <param name="timeout">Optional.  If non-zero, wait up to this long for the
   * TLS session to become active.
   * </param>
   */
  public void StartTlsClient(int timeout=0)
  {
    DxComSecurityContext tls_loc;
    lock (_sync) {
      if (_tls != null)
        throw new InvalidOperationException("TLS already configured");

      _tls = DoStartTlsLocked(false);
      AllocateBuffer(1024);
      _tls.Start();
      // The client starts the handshake, so its first bytes are pushed now unless a pending
      // asynchronous send will push them.
      if (_pending_send == null) PushOutboundLocked();
      tls_loc = _tls;
    }
    // The wait happens outside the lock, so TlsStateChanged, which takes _sync, can run and mark
    // the session active.
    if (timeout != 0) tls_loc.WaitForActive(timeout);
  }

  /**
   * <summary>Allow the server to establish a TLS connection later.</summary>
   */
  public void PrepareStartTlsServer()
  {
    lock (_sync) {
      if (_tls != null || _tls_prep != null)
        throw new InvalidOperationException("TLS already configured");

      _tls_prep = DoStartTlsLocked(true);
    }
  }

  /**
   * <summary>Start TLS on a server associated with this endpoint.  If the optional
   * client authentication is not required on not expected/accepted, pass a value of
   * false to the req_client_cert parameter.  The TLS session will not be established until
   * the client side has been configured to begin TLS communication, however, DxCom will
   * allow communication to begin immediately, inclusive of any data already received from
   * the client side that needed the security setup before it processes.
   * To start TLS on the client side, use StartTlsClient().
   * </summary>
   * <param name="req_client_cert">This setting controls whether the TLS layer should request the
   *    client - the other endpoint the the TLS session - authenticate itself with a valid certificate.
   *    Set to false to disable client side certificate authentication, or true to require it.  If true,
   *    the DxComSecurityException will be thrown in the event the client side fails to authenticate
   *    itself to the server side.</param>
   *
   * <exception cref="System.InvalidOperationException">Thrown if TLS has already been started, or
   *      the server has not be prepared yet for the operation.</exception>
   */
  public void StartTlsServer(bool req_client_cert = false)
  {
    lock (_sync) {
      if (_tls != null) {
        throw new InvalidOperationException("TLS already configured");
      }

      if (_tls_prep == null) {
        throw new InvalidOperationException("Server TLS not prepared");
      }
    
      // The prepared context is moved into _tls, so it can be started only once.
      _tls = _tls_prep;
      _tls_prep = null;
      AllocateBuffer(1024);

      _tls.RequestClientAuth = req_client_cert;
      // No push happens here, because the client sends first and replies go out from
      // ProcessInbound.
      _tls.Start();

      // not pushing all data out just yet.  The server has
      // not been locked in yet, so allow the remote to send data
      // at this point and we can respond properly during processing.

      // The client side is always the initiator for tls activation.
    }
  }

  // Inbound internally generated message.
  void TlsProcessInbound(DxComSecurityContext context, byte[] buf, int offset, int len)
  {
    SubmitReceivedData(buf, offset, len);
  }

  // Returns true if it finished, false if it needs to run again once we can write to the socket again.
  private bool PushOutboundLocked()
  {
    while (_outbuf_queue.Any()) {
      // Outbuffer queue contains an item
      var buf = _outbuf_queue.Peek();
      // Each send is capped at SendBufferSize. With a 65536-byte limit, a 100000-byte packet goes
      // out as 65536 and then 34464. _outbuf_pos carries the progress between calls.
      int sendlen = buf.Length - _outbuf_pos;
      if (sendlen > _socket.SendBufferSize)
        sendlen = _socket.SendBufferSize;

      // Send on non-blocking socket
      SocketError errcode;
      // The socket is non-blocking, so a full send buffer yields WouldBlock. The caller then
      // rearms instead of waiting.
      int rc = _socket.Send(buf, _outbuf_pos, sendlen, SocketFlags.None, out errcode);
      if (errcode != 0) {
        // Temporarily unable to send at this time; come back when we're woken up again.
        if (errcode == SocketError.WouldBlock) return false;

        // Real error... 
        throw new SocketException();
      }
      // WSA OS returns 0 only if socket has been shutdown, disable, or invalid, -OR- timeout limit
      // reached, however no timeout is set here.
      if (rc == 0) {
        return false;
      }

      // _outbuf_pos always refers to the head of _outbuf_queue. It is reset to 0 only when that
      // head is removed.
      _outbuf_pos += rc;
      if (_outbuf_pos >= buf.Length) {
        // Finished a packet; get rid of it and move on to the next one.
        _outbuf_queue.Dequeue();
        _outbuf_pos = 0;
      }
    }
    return true;
  }

  // Inbound internally generated event; TLS is trying to send us a message. Shove it into the queue
  void TlsSubmitLocked(DxComSecurityContext context, byte[] packet)
  {
    // Packets produced after the endpoint stops are dropped rather than queued.
    if (_active) {
      _outbuf_queue.Enqueue(packet);
    }
  }

  /**
   * <summary>
   * Called when TLS session is determining whether to accept or reject
   * the connection due to failing local authentication checks.
   * </summary>
   */
  bool TlsValidateRemoteCert(DxComSecurityContext context, X509Certificate2 cert, X509Chain chain)
  {
    // With no delegate set, every remote certificate is rejected.
    return ValidateCertificate != null && ValidateCertificate(this, cert, chain);
  }

  /** <summary>Internal function.  Called when TLS state changes</summary> */
  void TlsStateChanged(DxComSecurityContext context, bool was_active)
  {
    lock (_sync) {
      if (_active) {
        // An invalid context closes the socket. An active one raises the encryption event and
        // flushes data held in _outq until the handshake finished.
        if (!context.IsValid) Close();
        else if (context.IsActive) {
          EncryptionEnabledInvoke();
          PushQueueLocked();
        }
      }
    }
  }


  // Returns the buffer to start sending at, or false if there is nothing left to send
  bool GetNextOutboundBufferLocked(out byte[] buf, out int offset)
  {
    // _outq holds application data and _outbuf_queue holds bytes ready for the wire. Data moves
    // across only once the wire queue is empty.
    if (!_outbuf_queue.Any()) {
      // Out out of buffers.  Do we have more data to send?
      if (!_outq.Any()) {
        buf = null;
        offset = 0;
        return false;
      }

      if (_tls != null) {
        do {
          var p = _outq.Peek();
          // A false return leaves the packet at the head of _outq so it is retried later. With
          // TLS, wire bytes arrive in _outbuf_queue through TlsSubmitLocked rather than from this
          // call.
          if (!_tls.SubmitOutboundData(p, 0, p.Length)) {
            buf = null;
            offset = 0;
            return false;
          }
          _outq.Dequeue();
        } while (!_outbuf_queue.Any() && _outq.Any());
        // TLS may accept data without producing any wire bytes yet. In that case there is nothing
        // to send.
        if (!_outbuf_queue.Any()) {
          buf = null;
          offset = 0;
          return false;
        }
      }
      else {
        // We are no longer participating in TLS - dump these bytes directly into
        // the queue!
        _outbuf_queue.Enqueue(_outq.Dequeue());
      }
    }

    // Outbuffer queue contains an item
    buf = _outbuf_queue.Peek();
    offset = _outbuf_pos;
    return true;
  }


  // Writes to TCP directly.  Return true if the socket is full and we need to be restarted
  // when more socket space is available, or false if we ran out of data.
  // Called while holding the outq lock.
  private bool PushQueueInternalLocked()
  {
    try {
      byte[] buf;
      int offset;
      // Keep filling the wire queue until either the socket reports full or both queues are empty.
      while (GetNextOutboundBufferLocked(out buf, out offset)) {
        // Socket is full.  We're done here
        if (!PushOutboundLocked()) return true;
      }
    }
    catch (System.Net.Sockets.SocketException e) {
      // WouldBlock means the socket is full, which is a normal condition. Any other socket error
      // closes the endpoint and propagates.
      if (e.SocketErrorCode == System.Net.Sockets.SocketError.WouldBlock) {
        // Try again LATER (normal condition)
        return true;
      }
      Close();
      throw;
    }
    catch (System.ObjectDisposedException) {
      // Someone called close, but we don't hold the lock.
      DxComEndpoint.ThrowDisconnect();
    }
    // We ran out of data.
    return false;
  }


  // Called while holding outq lock
  /** <summary>Internal</summary> */
  protected override void SubmitLocked(byte[] buf, IPEndPoint target)
  {
    // In async-mode outbound queue can't get too large without getting the attention of the event thread.
    if (_outq.Count >= outq_max) {
      if (DxComEndpoint.UnhandledExceptionHandler != null) {
        DxComEndpoint.UnhandledExceptionHandler(new Exception(
              String.Format("Endpoint {0} has exceeded outbound queue size, closing", _description)));
      }
      Close();
      throw new SocketException((int)System.Net.Sockets.SocketError.NoBufferSpaceAvailable);
    }

    _outq.Enqueue(buf);
    PushQueueLocked();
  }


  // Queues packet data waiting at the TCP level to be transmitted to the client.
  // We either send data here right away, or we arm the socket to let us know
  // when it can take more data again.  Called while holding _outq lock
  void PushQueueLocked()
  {
    // Direct writes happen only when no asynchronous send is in flight, because its completion
    // handler advances the same queue position.
    if (_pending_send == null && PushQueueInternalLocked()) {
      // Socket is full; more data remains queued

      if (_async_mode) {
        // In async mode ask to have ourselves resaturated should the TCP level
        // buffers free up.
        RestartAsyncSend();
        return;
      }

      // In sync mode let the event thread continue pushing once the socket drains.
      var evh = _evh;
      // In sync mode the event thread is kicked so that ProcessOutbound resumes once the socket
      // drains.
      if (evh != null) evh.KickEventThread(this);
    }
  }


  /**
   * <summary>Called when building your own user event loop.  If the endpoint has
   * data ready to receive generate the appropriate events.</summary>
   */
  public void ProcessInbound()
  {
    int len;
    // Save TLS Context, because TearDown can blank it out from under us.
    // This will allow us to finish processing a packet.
    var tls = _tls;

    try {
      SocketError rc;
      // Received bytes are appended after the current end of the low-level buffer.
      len = _socket.Receive(_inbuf_lowlevel.data, _inbuf_lowlevel.end,
        _inbuf_lowlevel.data.Length - _inbuf_lowlevel.end, SocketFlags.None, out rc);

      if (len <= 0) {
        if (rc == SocketError.WouldBlock)
        {
          return; // Normal.  Non-blocking, nothing available, try again later.
        }

        DxComConnectionLostException ex = null;
        if (rc != SocketError.Success)
          ex = new DxComConnectionLostException(new System.Net.Sockets.SocketException((int)rc));

        LostConnection(ex);
        return;
      }
    }
    catch (System.ObjectDisposedException e) {
      // Abnormal, since this is happening on the thread managing the close algorithm
      LostConnection(e);
      return;
    }

    _inbuf_lowlevel.AdvanceEnd(len);


    // New handling for TLS based on the new security context object.  No
    // presumption as to how this function is being called, or whether
    // the thread is handling other tasks.  We end up being callback at
    // the appropriate time.

    if (tls != null)
    {
      // Determine the state of the SSL connect/handshake at this point (TLS library does all of the work)
      tls.SubmitReceivedData(_inbuf_lowlevel.data, _inbuf_lowlevel.start,
        _inbuf_lowlevel.end - _inbuf_lowlevel.start);
      // Everything buffered is handed to TLS, then the buffer is cleared for the next read.
      _inbuf_lowlevel.Clear();

      // Push out any outbound packets that arose as a result of the TLS handshake.
      lock (_sync) {
        // Handshake replies are flushed here unless an asynchronous send is pending, in which case
        // its completion sends them.
        if (_active && _pending_send == null) PushOutboundLocked();
      }

      return;
    }

    // Without TLS, the received bytes are parsed directly as the plain stream.
    LegacyProcessStreamBuffer(_inbuf_lowlevel, true);
  }


  /**
   * <summary>Called when building your own user event loop.  If the endpoint has
   * data ready to transmit send the data to the remote destination.
   * </summary>
   *
   * <returns>True if data is still waiting because the socket buffer is full,
   * false if there is nothing left to transmit.
   * </returns>
   */
  public bool ProcessOutbound()
  {
    bool pending = false;
    lock (_sync) {
      // Push more data, if asynchronous mode isn't handling this for us.
      if (_pending_send == null && _outbuf_queue.Any()) {
        // Skipped while an asynchronous send is pending. True is returned only while wire bytes
        // remain.
        PushQueueInternalLocked();

        // If there is any more left for this pass return a value to KickEventThread
        // so that we can continue to push data.
        pending = _outbuf_queue.Any();
      }
    }
    return pending;
  }


  /**
   * <summary>Called when building your own user event loop.  ReceiveLoop()
   * creates a event handler automatically and processes events from this endpoint.
   * </summary>
   */
  public override void SyncReceiveLoop()
  {
    DxComEventHandler eh = new DxComEventHandler();
    eh.AddEndpoint(this);

    try {
      eh.ProcessEvents();
    }
    finally {
      // The endpoint is stopped however the event loop ends, including by exception.
      Stop();
    }
  }


  // Async senders are killed off when the socket is full and we need
  // to be restarted at a later time.  Call this when that should occur
  private void RestartAsyncSend()
  {
    byte[] buf;
    int offset;

    while (GetNextOutboundBufferLocked(out buf, out offset)) {
      // Continue filling up the async pipeline.

      // asend is the desired length to asynchronously send
      int asend = buf.Length - offset;

      // Restrict to the WSA OS's queue size
      if (asend > _socket.SendBufferSize) {
        asend = _socket.SendBufferSize;
      }

      // Set up async send, one per socket
      var aea = new SocketAsyncEventArgs();
      aea.SetBuffer(buf, offset, asend);
      aea.Completed += DoAsyncSend;
      // A false return means the send finished synchronously and Completed will not fire.
      // _pending_send is still null, so the handler leaves the restart to this loop.
      if (!_socket.SendAsync(aea)) {
        // Upon false return, socket operation successfully completed and no
        // IO Complete event will be raised by Completed().  Manually add one
        // to occur
        //
        // Call back handler...
        DoAsyncSend(null, aea);
        continue;
      }
      // Wait for the buffer to send, then come back and continue.
      _pending_send = aea;
      break;
    }
  }


  // (We arrive here on an event thread)
  private void DoAsyncSend(Object sender, SocketAsyncEventArgs aea)
  {
    lock (_sync) {
      // If _pending_send is already null, this completion was either run inline by
      // RestartAsyncSend, whose loop keeps going, or cleared by StopAsync. Restarting here would
      // then start a second send chain.
      bool no_need_for_more_processing = ((_pending_send == null));

      try {
        // Cleared before pushing more, because PushQueueInternalLocked callers and PushQueueLocked
        // only write when no send is in flight.
        _pending_send = null;

        // Skip if the socket was closed during the operation
        if (_active) {
          _outbuf_pos += aea.BytesTransferred;
          // The completed send always came from the head of _outbuf_queue at _outbuf_pos. The head
          // is dequeued only once all its bytes are out.
          if (_outbuf_pos >= _outbuf_queue.Peek().Length) {
            // Complete buffer was just completely transmitted
            _outbuf_queue.Dequeue();
            _outbuf_pos = 0;
          }

          PushQueueInternalLocked();

          // See if there are more packets to send if there was something left in the
          // buffer and after each subsequent pass.
          if (_async_mode && !no_need_for_more_processing && _outbuf_queue.Any()) {
            /* Repeat the process of filling the async pipeline */
            RestartAsyncSend();
          }
        }
      }
      catch (SocketException) {
        Close();
      }
      catch (System.ObjectDisposedException) { 
        // Another thread called close.
        return; 
      }
      catch (Exception e) {
        if (DxComEndpoint.UnhandledExceptionHandler != null) {
          DxComEndpoint.UnhandledExceptionHandler(e);
        }
      }
    }
  }


  // Internal be it known:  ensures the async pipeline is always full
  private void RestartAsyncReceive()
  {
    try {
      // The loop runs until a receive is actually pending, processing synchronous completions
      // inline.
      while (_active && _async_mode) {
        // Receive buffer...
        var aea = new SocketAsyncEventArgs();

        aea.SetBuffer(_inbuf_lowlevel.data, _inbuf_lowlevel.end,
          _inbuf_lowlevel.data.Length - _inbuf_lowlevel.end);
        aea.Completed += DoAsyncReceive;

        if (!_socket.ReceiveAsync(aea)) {
          // Upon false return, socket operation successfully completed and no
          // IO Complete event will be raised by Completed().  Manually add one
          // to occur
          //
          // Call back handler...
          DoAsyncReceive(null, aea);
          continue;
        }
        _pending_receive = aea;
        break;
      }
    }
    catch (System.Net.Sockets.SocketException e) {
      // Socket failures reach the caller as a lost connection.
      throw new DxComConnectionLostException(e);
    }
  }


  // Called on an event thread... all locking must be the responsibility of this code.
  // We arrive here maintaining 1 stashed buffer.  _inbuf_lowlevel
  private void DoAsyncReceive(Object sender, SocketAsyncEventArgs aea)
  {
    bool stopped = false, no_longer_requested = false;
    int count = aea.BytesTransferred;
    SocketError error = aea.SocketError;

    lock (_sync) {
      // _pending_receive is null here in two cases. StopAsync may have cleared it, or this is a
      // synchronous completion called from RestartAsyncReceive before it stored the args. In the
      // second case that caller loops and issues the next receive itself, so this handler must not
      // rearm.
      if (_pending_receive == null) {
        // The readback at the top level that started this async chain has finished.

        // _pending_receive == null is our indication that we need to exit, as progress will
        // not flow further in the chain due to an issue - normally Close() was called.
        no_longer_requested = true;

        if (_active && _async_mode) {
          // The lock is released early. stopped records this so the lock is taken again before
          // every return.
          Monitor.Exit(_sync); // Exit the lock, because LostConnection() immediately locks.
          // Once we lost the connection we use this to prevent double unlocking
          stopped = true;
        }
      }

      _pending_receive = null;
    }
    aea.Dispose();

    // A count of 0 means the peer closed its send side or the socket has gone. A nonzero
    // SocketError is wrapped in the exception passed on, and an orderly close passes null.
    if (count <= 0 || !_socket.Connected) {
      // The remote end disconnected, or the socket no longer ready for reading

      System.Net.Sockets.SocketException e = null;
      if (error != 0) e = new System.Net.Sockets.SocketException((int)error);

      LostConnection(e);

      // Retake the lock released above, so the lock count matches what the caller expects.
      if (stopped) Monitor.Enter(_sync);
      return;
    }

    try {
      // we got data!
      if (_active) {
        // Push the buffer referenced above with the data just received. Maybe callbacks will occur
        // as a result of this; remember that someone else may call stop and invalidate our state!
        _inbuf_lowlevel.AdvanceEnd(count);

        if (_async_mode) {
          // Note that we pass non-power-of-2 packets to TLS too ... the data will just accumulate in
          // the queue until enough packets comes down the pipe.
          var tls_loc = _tls;
          if (tls_loc != null) {
            tls_loc.SubmitReceivedData(_inbuf_lowlevel.data, _inbuf_lowlevel.start,
              _inbuf_lowlevel.end - _inbuf_lowlevel.start);
            _inbuf_lowlevel.Clear();

            // Push out any packets the TLS layer produced.
            lock (_sync) {
              if (_active && _pending_send == null) PushOutboundLocked();
            }
          }
          else {
            LegacyProcessStreamBuffer(_inbuf_lowlevel, true);
          }
          // Processing can close the socket underneath, so this check stops the loop from rearming
          // a dead connection.
          if (!_socket.Connected) {
            throw new DxComConnectionLostException();
          }
        }
      }

      // After processing the buffer, restart ourselves by requesting new data receipt if nothing is
      // seriously wrong.
      bool return_to_receive;
      lock (_sync) {
        // Callbacks during processing may have stopped the endpoint or left async mode, so the
        // state is rechecked under the lock.
        return_to_receive = (_async_mode && !no_longer_requested && _active);
      }

      // callbacks to app generated here
      // Reinitiate the async call.
      if (return_to_receive) {
        // Drain any further data available without blocking before issuing the next asynchronous
        // receive.
        ProcessInbound();

        // ProcessInbound can trigger callbacks that stop the endpoint, so the state is checked
        // again before rearming.
        lock (_sync) {
          if (_async_mode && !no_longer_requested && _active) {
            RestartAsyncReceive();
          }
        }
      }
      return;
    }
    catch (DxComConnectionLostException e) { LostConnection(e); }
    catch (DxComProtocolError e) { LostConnection(e); }
    catch (System.ObjectDisposedException e) { LostConnection(e); }
    catch (Exception e) {
      if (DxComEndpoint.UnhandledExceptionHandler != null) {
        DxComEndpoint.UnhandledExceptionHandler(e);
      }
    }
    finally {
      // Every path out of the try retakes the lock released early when stopped is set, including
      // the exception paths.
      if (stopped) Monitor.Enter(_sync);
    }
  }


  /**
   * <summary>Start the socket operating in asynchronous mode.</summary>
   */
  public void StartAsync()
  {
    lock (_sync) {
      if (!_active) DxComEndpoint.ThrowDisconnect();
      if (!_async_mode) {
        _async_mode = true;
        RestartAsyncReceive();
        // The receive handler may release _sync, so the endpoint can have been stopped by now.
        if (!_active) DxComEndpoint.ThrowDisconnect();  // RestartAsyncReceive releases the lock

        // If there is anything in the buffers then enable the async push mechanism to get
        // the data onto the wire.

        if (_outbuf_queue.Any()) RestartAsyncSend();
      }
    }
  }


  /**
   * <summary>Stop a socket operating in asynchronous mode, and restart it in
   * blocking mode.</summary>
   */
  public void StopAsync()
  {
    SocketAsyncEventArgs aea_receive = null;
    SocketAsyncEventArgs aea_send = null;
    lock (_sync) {
      if (_async_mode) {
        _async_mode = false;
        // Both pending operations are detached under the lock and disposed outside it. Their
        // completion handlers then see null and do not restart.
        aea_receive = _pending_receive;
        _pending_receive = null;
        aea_send = _pending_send;
        _pending_send = null;
      }
    }
    if (aea_receive != null) aea_receive.Dispose();
    if (aea_send != null) aea_send.Dispose();
  }


  // Use marshalling so we have portable bytewise representation in-memory across the
  // variety of platforms DxCom supports.  Only covers the keep-alive structure normally
  private static byte[] GetBytes<T>(T str)
  {
    // Sequential layout copies the three uint fields in declared order, giving 12 bytes for
    // tcp_keepalive.
    int size = Marshal.SizeOf(typeof(T));
    byte[] arr = new byte[size];
    IntPtr ptr = Marshal.AllocHGlobal(size);
    Marshal.StructureToPtr(str, ptr, true);
    Marshal.Copy(ptr, arr, 0, size);
    Marshal.FreeHGlobal(ptr);
    return arr;
  }
  [StructLayout(LayoutKind.Sequential)]
    private class tcp_keepalive {
      public uint onoff;
      public uint keepalivetime;
      public uint keepaliveinterval;
    }

  /**
   * <summary>TCP Keep-Alive settings.  Currently has no effect.</summary>
   *
   * <param name="interval_sec">Number of seconds idle before a keep-alive packet is
   * transmitted to the peer.</param>
   *
   * <param name="noresponse_retransmit_interval_msec">In the event of no response to the probe at
   * the interval specified above, how frequently shoud we retransmit the probe until the
   * peer responds (or disconnects)?</param>
   */
  public void SetKeepalive(int interval_sec, int noresponse_retransmit_interval_msec=1000)
  {
  }
}
}
