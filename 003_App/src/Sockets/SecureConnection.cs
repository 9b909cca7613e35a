/*
 * Runs a non-blocking TCP stream connection that can switch to TLS. Outgoing messages enter
 * outboundQueue. TryGetNextChunk moves them, encrypted when TLS is on, into wireQueue. SendQueued
 * or StartAsyncSend writes the head of wireQueue, and OutboundOffset tracks the bytes already
 * taken. Incoming bytes land in receiveBuffer through ReceiveSync or the asynchronous loop begun
 * by StartReceiving, and go to ProcessBuffer directly or through the TLS helper first. SyncRoot
 * guards the queues, asyncIoActive picks the send path, and pendingSend and pendingReceive mark
 * operations in flight. Server TLS needs PrepareServerTls before StartServerTls; client TLS starts
 * in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using Cluster;

namespace Sockets
{
    /// <summary>
    /// Implements a socket connection (which may be or not TLS-supporting)
    /// </summary>
	public class SecureConnection : Channel, IConnectionListener
    {
		private Socket socket;
		/// <summary>
		/// True between StartReceiving and StopAsyncIo; it selects asynchronous sends and keeps the
		/// receive loop posting.
		/// </summary>
		private bool asyncIoActive;
		/// <summary>
		/// Receive that did not complete inline; OnReceiveCompleted reads null here as an inline
		/// completion.
		/// </summary>
		private SocketAsyncEventArgs pendingReceive;
		/// <summary>
		/// Send in flight on the socket; while it is set, the receive paths and BeginSend leave
		/// writing to OnSendCompleted.
		/// </summary>
		private SocketAsyncEventArgs pendingSend;
        /// <summary>
        /// Active TLS session, or null on a plain connection; set by StartClientTls or
        /// StartServerTls and disposed in CloseConnection.
        /// </summary>
        private CertificateHelper tls;
        /// <summary>
        /// Server-side helper built by PrepareServerTls and held until StartServerTls moves it into
        /// tls.
        /// </summary>
        private CertificateHelper preparedServerTls;
        private Channel.ReceiveBuffer receiveBuffer;
        internal SessionHandler Handler;
        /// <summary>
        /// Plaintext messages from SendData waiting to be wrapped by TLS or moved unchanged into
        /// wireQueue.
        /// </summary>
        private Queue<byte[]> outboundQueue;
        /// <summary>
        /// Bytes ready for the socket; only its head can be partly written.
        /// </summary>
        private Queue<byte[]> wireQueue;
        /// <summary>
        /// Bytes already written from the head of wireQueue, reset to zero when that head is
        /// dequeued. Example: a 3000-byte chunk after a 1000-byte send has offset 1000, and the
        /// next write starts there with 2000 bytes.
        /// </summary>
        protected int OutboundOffset;

        public Socket GetSocket() { return socket; }

        public SessionHandler GetHandler() { return Handler; }

        public void SetHandler(SessionHandler handler) { Handler = handler; }

        /// <summary>
        /// Copies tls into a local so the null check and the call use the same reference even if
        /// CloseConnection clears the field meanwhile.
        /// </summary>
        public bool IsTlsEstablished() { CertificateHelper helper = tls; return helper != null && helper.IsActive(); }

        public X509Certificate2 GetLocalCertificate() { CertificateHelper helper = tls; return (helper == null ? null : helper.GetLocalCertificate()); }

        public X509Certificate2 GetRemoteCertificate() { CertificateHelper helper = tls; return (helper == null ? null : helper.GetRemoteCertificate()); }
        
        /// <summary>
        /// Decides whether a peer certificate is accepted; with no handler set,
        /// OnTlsValidateCertificate rejects every certificate.
        /// </summary>
        public delegate bool CertificateValidationHandler(SecureConnection connection, X509Certificate2 certificate, X509Chain chain);

		public CertificateValidationHandler CertificateValidator;
        
        protected override IPEndPoint GetLocalEndPoint() { return (IPEndPoint)this.GetSocket().LocalEndPoint; }

        /// <summary>
        /// True only while open and while either queue still holds bytes, including TLS records not
        /// yet written.
        /// </summary>
        internal override bool HasPendingData() 
        {
            lock (SyncRoot)
                return (
                    IsOpen && 
                    (
                        outboundQueue.Any() ||
                        wireQueue.Any()
                        )
                    );
        }

        protected override IPEndPoint GetRemoteEndPoint() { return (IPEndPoint)this.GetSocket().RemoteEndPoint; }

        /// <summary>
        /// Only stream sockets are accepted. The socket is made non-blocking so Send and Receive
        /// report WouldBlock instead of waiting, which SendQueued and ReceiveSync rely on.
        /// </summary>
        public SecureConnection(Socket socket, EncryptionSettings settings = null, System.Guid id = default) : base(true, settings, id)
		{
			Trace.Assert(socket.SocketType == SocketType.Stream);
            CertificateValidator = null;
            outboundQueue = new Queue<byte[]>();
            wireQueue = new Queue<byte[]>();
            OutboundOffset = 0;
			this.socket = socket;
			pendingSend = null;
			pendingReceive = null;
			asyncIoActive = false;
			socket.Blocking = false;
			int size = 1024; // 最初のサイズは1KBにしておきます
			base.SetBufferSize(size);
            base.Initialize();
            // receiveBuffer is taken from InputBuffer only after SetBufferSize and Initialize have
            // run.
            receiveBuffer = InputBuffer;
        }

		/// <summary>
		/// Any exception from Dispose is swallowed, so error paths can call this more than once.
		/// </summary>
		public override void ReleaseSocket()
		{
			try
			{
				socket.Dispose();
			}
			catch (Exception)
			{
			}
        }

		/// <summary>
		/// While still open, sends a TLS close_notify and shuts down both directions, ignoring
		/// errors, before the base close runs.
		/// </summary>
		public override void CloseConnection()
		{
			if (IsOpen)
			{
				if (tls != null)
				{
					lock (SyncRoot)
					{
						// tls is checked again inside the lock because another thread may have
						// cleared it after the first check.
						if (tls != null)
						{
							try
							{
								tls.SendCloseNotify();
							}
							catch (Exception)
							{
							}
						}
					}
				}
				try
				{
					socket.Shutdown(SocketShutdown.Both);
				}
				catch (Exception)
				{
					// 握りつぶします
				}
			}
			base.CloseConnection();

            lock (SyncRoot)
            {
                if (tls != null)
                {
                    // The options are read before the helper is disposed and disposed after it,
                    // because CreateTls built the helper from them.
                    CertificateHelper.TlsSessionOptions options = tls.GetOptions();
                    tls.Dispose();
                    tls = null;
                    options?.Dispose();
                }
            }
        }

        /// <summary>
        /// The queues are cleared under the lock before the socket is released, and the handler is
        /// notified last.
        /// </summary>
        protected override void ResetState()
        {
            lock (SyncRoot)
            {
                outboundQueue.Clear();
                wireQueue.Clear();
                OutboundOffset = 0;
            }
            ReleaseSocket();
            StopAsyncIo();
            SessionHandler handler = Handler;
            handler?.Notify(this);
        }

        /// <summary>
        /// Builds a helper with the encryption settings' certificate, or null without settings. Its
        /// callbacks are wired back here: decrypted data goes to ProcessReceived, outgoing records
        /// go to wireQueue, and state changes and certificate checks go to the handlers below.
        /// </summary>
        private CertificateHelper CreateTls(bool server)
        {
            X509Certificate2 certificate = null;
            if (Encryption != null) certificate = Encryption.Certificate();
            CertificateHelper helper = new CertificateHelper(new CertificateHelper.TlsSessionOptions(certificate, server, false, null));
            helper.DataReceived = new CertificateHelper.TlsDataReceivedHandler(OnTlsDataReceived);
            helper.DataToSend = new CertificateHelper.TlsDataSendHandler(OnTlsDataToSend);
            helper.AddStateChangedHandler(new CertificateHelper.TlsStateChangedHandler(OnTlsStateChanged));
			helper.ValidateCertificate = new CertificateHelper.TlsCertificateValidator(OnTlsValidateCertificate);
            return helper;
        }

        /// <summary>
        /// Starting the helper lets it queue handshake records through OnTlsDataToSend. These are
        /// written at once unless an async send is pending, whose completion carries on. A non-zero
        /// timeout waits for the handshake outside the lock, so other threads can take SyncRoot in
        /// the meantime.
        /// </summary>
        public void StartClientTls(int timeout = 0)
        {
            CertificateHelper helper; lock (SyncRoot)
            {
                if (tls != null) throw new InvalidOperationException("TLS already configured");
                tls = CreateTls(false);
                base.SetBufferSize(1024);
                tls.Start();
                if (pendingSend == null) SendQueued();
                helper = tls;
            }
            if (timeout != 0) helper.WaitForHandshake(timeout);
        }


		/// <summary>
		/// Fails if TLS is already active or prepared; the helper is only created here and is
		/// started later by StartServerTls.
		/// </summary>
		public void PrepareServerTls()
        {
            lock (SyncRoot)
            {
                if (tls != null || preparedServerTls != null) throw new InvalidOperationException("TLS already configured");
                preparedServerTls = CreateTls(true);
            }
        }

        /// <summary>
        /// Requires a prior PrepareServerTls. Moves the prepared helper into tls, clears the
        /// prepared slot, and starts it with the client-certificate requirement applied.
        /// </summary>
        public void StartServerTls(bool requireClientCertificate = false)
        {
            lock (SyncRoot)
            {
                if (tls != null) throw new InvalidOperationException("TLS already configured");
                if (preparedServerTls == null) throw new InvalidOperationException("Server TLS not prepared");
                tls = preparedServerTls;
                preparedServerTls = null;
                base.SetBufferSize(1024);
                tls.SetRequireClientCertificate(requireClientCertificate);
                tls.Start();
            }
        }

        private void OnTlsDataReceived(CertificateHelper helper, byte[] data, int offset, int count)
        {
            // 受信したバイト列を処理します
            ProcessReceived(data, offset, count);
        }

        /// <summary>
        /// Writes wireQueue from its head, each call capped at the socket's send buffer size. It
        /// returns true when the queue is empty and false when the socket takes nothing more.
        /// WouldBlock or a zero-byte send keeps the partial position in OutboundOffset; any other
        /// error throws. Example: for a 20000-byte chunk with an 8192-byte send buffer and full
        /// sends, the writes are 8192, 8192 and 3616 bytes, then the chunk is dequeued.
        /// </summary>
        private bool SendQueued()
        {
            while (wireQueue.Any())
            {
                // 送信バッファから次を取り出します
                byte[] data = wireQueue.Peek();
                int count = data.Length - OutboundOffset;

                if (count > socket.SendBufferSize) count = (int)socket.SendBufferSize;
                
                // TCPでデータを送信します（このデバイスから出力するだけ、
                // INPUTは別スレッドでReceiveAsync関数を使用して処理します）
                SocketError error; int sent = socket.Send(data, OutboundOffset, count, SocketFlags.None, out error);
                if (error != SocketError.Success)
                {
                    if (error == SocketError.WouldBlock) return false;
                    throw new SocketException();
                }

                if (sent == 0) return false;

                OutboundOffset += sent;
                if (OutboundOffset >= data.Length)
                {
                    wireQueue.Dequeue(); OutboundOffset = 0;
                }
            }
            return true;
        }

        private void OnTlsDataToSend(CertificateHelper helper, byte[] data)
        {
            // Records produced by TLS are dropped once the connection is closed.
            if (IsOpen) wireQueue.Enqueue(data);
        }

        private bool OnTlsValidateCertificate(CertificateHelper helper, X509Certificate2 certificate, X509Chain chain)
        {
            // Without a CertificateValidator, every peer certificate is rejected.
            if (this.CertificateValidator != null) return this.CertificateValidator(this, certificate, chain);
            return false;
        }

        /// <summary>
        /// Changes after close are ignored. If the session stops being active, the socket is
        /// released. Once the handshake completes, OnTlsEstablished runs and BeginSend starts
        /// writing any queued outbound messages.
        /// </summary>
        private void OnTlsStateChanged(CertificateHelper helper, bool state)
        {
            lock (SyncRoot)
            {
                if (IsOpen)
                {
                    if (!helper.IsActive())
                    {
                        ReleaseSocket();
                    }
                    else
                        if (helper.IsHandshakeDone())
                    {
                        // handshake was done
                        OnTlsEstablished(); BeginSend();
                    }
                }
            }
        }

        // キューから次のパケットを取得します　それを送信するのは別途
        // 処理をする必要があります
        private bool TryGetNextChunk(out byte[] data, out int offset)
        {
            // 現在のメッセージをすべて送信してしまった（ないしは送信するメッセージが
            // 初めからなかった）場合
            if (!wireQueue.Any())
            {
                // Both queues are empty, so there is nothing to send.
                if (!outboundQueue.Any())
                {
                    data = null;
                    offset = 0;
                    return false;
                }

                // 送信バッファに入っていたメッセージはいったんTLSラッパーに
                // 流し込み、暗号化等の処理を行ってから送信用バッファに積み
                // 直します
                if (tls != null)
                {
                    // Messages go to TLS one by one until one produces wire records. When
                    // ProcessOutbound returns false, the message stays at the head of
                    // outboundQueue to be tried later. Without TLS, a message moves unchanged into
                    // wireQueue.
                    while (outboundQueue.Any())
                    {
                        // NOTE: we cannot pop out here since TLS would not be owned
                        byte[] chunk = outboundQueue.Peek();
                        if (!tls.ProcessOutbound(chunk, 0, chunk.Length)) { data = null; offset = 0; return false; }
                        outboundQueue.Dequeue();
                        // Stops once TLS output exists, so that output is sent before more
                        // plaintext is wrapped.
                        if (wireQueue.Any()) break;
                        if (!outboundQueue.Any()) { data = null; offset = 0; return false; }
                    }
                }
                else wireQueue.Enqueue(outboundQueue.Dequeue());
            }
        	
        	// offset is the part of the head chunk already sent, so callers resume a partial
        	// write.
        	data = wireQueue.Peek();
        	offset = OutboundOffset; return true;
        }

        /// <summary>
        /// Alternates TryGetNextChunk and SendQueued until the queues drain (false) or the socket
        /// would block (true). So true means bytes still wait for the socket, which BeginSend takes
        /// as the cue to continue asynchronously or to notify the handler. A disposed socket is
        /// reported as a closed channel; other socket errors release the socket and propagate.
        /// </summary>
        private bool PumpOutbound()
        {
            try
            {
                byte[] data;
                int offset;
                while (TryGetNextChunk(out data, out offset))
                {
                    if (!SendQueued()) return true;
                }
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.WouldBlock) return true;
                else { ReleaseSocket(); throw; }
            }
            catch (ObjectDisposedException)
            {
                Channel.ThrowClosed();
            }
            return false;
        }

        /// <summary>
        /// Once outboundQueue holds 16384 messages, the connection is torn down instead of queuing
        /// more. The error goes to the global handler, the socket is released, and the caller gets
        /// a SocketException.
        /// </summary>
        protected override void SendData(byte[] data, System.Net.IPEndPoint endPoint)
        {
            // 送信バッファが溢れたらエラーにします
            if (outboundQueue.Count >= 16384)
            {
                Channel.UnhandledError?.Invoke(new Exception("Endpoint " + EndpointName + " has exceeded outbound queue size, closing"));
                ReleaseSocket();
                throw new SocketException(10055);
            }

            // 送信用のパケットバッファに入れます
            outboundQueue.Enqueue(data);

            // 送信処理を開始します
            BeginSend();
        }

        private void BeginSend()
        {
            // Only if there's no other write op pending, PLUS we know we have something on the queue,
            // start writing -- else, we could have write operation already in progress
            if (pendingSend == null && PumpOutbound())
            {
                // Data is still waiting. With async I/O running it continues through SendAsync;
                // otherwise the session handler is notified.
                if (asyncIoActive) StartAsyncSend(); else { SessionHandler handler = Handler; handler?.Notify(this); }
            }
        }

        /// <summary>
        /// Reads whatever the non-blocking socket holds into the free tail of receiveBuffer.
        /// WouldBlock with no data just returns. Zero bytes with success is a peer close and is
        /// handled with no exception; any other error closes with that error wrapped.
        /// </summary>
        public void ReceiveSync()
        {
            // tls is captured before reading so the bytes go through one helper even if TLS is
            // torn down meanwhile.
            int received; CertificateHelper helper = tls;
            try
            {
                received = socket.Receive(receiveBuffer.Data, receiveBuffer.End, receiveBuffer.Data.Length - receiveBuffer.End, SocketFlags.None, out SocketError error);
                if (received <= 0)
                {
                    if (error == SocketError.WouldBlock) return;
                    SocketClosedException closed = null;
                    if (error != SocketError.Success)  closed = new SocketClosedException(new SocketException((int)error));
                    HandleClose(closed); return;
                }
            }
            catch (ObjectDisposedException ex)
            {
                HandleClose(ex); return;
            }

            // Process them – actually hand them over to the serving server object
            receiveBuffer.Commit(received);

            // With TLS, the committed span goes to the helper, which hands decrypted data back
            // through OnTlsDataReceived, and the buffer is emptied. Records queued in reply are
            // then written if no async send is in flight. Without TLS, ProcessBuffer parses the
            // raw bytes.
            if (helper != null)
            {
                helper.ProcessInbound(receiveBuffer.Data, receiveBuffer.Start, receiveBuffer.End - receiveBuffer.Start);
                receiveBuffer.Clear();

                // もし送信が止まっていたら送信を開始してみます
                lock (SyncRoot) {
                    if (IsOpen && pendingSend == null)
                        SendQueued();
                }
            }
            else ProcessBuffer(receiveBuffer, true);
        }

		/// <summary>
		/// Writes queued wire bytes when no async send owns the queue, and returns whether some
		/// remain unsent. It does nothing and returns false when wireQueue is empty, even if
		/// outboundQueue holds messages.
		/// </summary>
		public bool FlushPending()
		{
			bool pending = false;
			lock (SyncRoot)
			{
				if (pendingSend == null && wireQueue.Any())
                {
                    PumpOutbound();
					pending = wireQueue.Any();
                }
			}
			return pending;
		}

        /// <summary>
        /// Runs a new SessionHandler attached to this connection and closes the connection however
        /// the session ends.
        /// </summary>
        public override void RunSession()
        {
            SessionHandler session = new SessionHandler();
            session.Attach(this);
            try
            {
                session.Run();
            }
            finally
            {
                CloseConnection();
            }
        }

		/// <summary>
		/// Issues SendAsync for the head of wireQueue, capped at the send buffer size. An inline
		/// completion runs OnSendCompleted directly and the loop moves to the next chunk. A pending
		/// one is stored in pendingSend and ends the loop until its callback fires.
		/// </summary>
		private void StartAsyncSend()
		{
            // 送信用のデータをSend関数には一度に送信可能なサイズに制限して渡します
            byte[] data; int offset; while (TryGetNextChunk(out data, out offset))
            {
                int count = data.Length - offset;
                if (count > socket.SendBufferSize) count = (int)socket.SendBufferSize;

                // TCPでデータを送信します（このデバイスから出力するだけ、
                // INPUTは別スレッドでReceiveAsync関数を使用して処理します）
                SocketAsyncEventArgs args = new SocketAsyncEventArgs();
                args.SetBuffer(data, offset, count);
                args.Completed += OnSendCompleted;
                if (!socket.SendAsync(args)) OnSendCompleted(null, args);
                else
                {
                    pendingSend = args; return;
                }
            }
		}


		/// <summary>
		/// Advances OutboundOffset by the bytes sent, dequeues the head chunk when finished, then
		/// tries to write the rest synchronously. Only a completion that really went asynchronous
		/// restarts StartAsyncSend; an inline one returns to the StartAsyncSend loop, which
		/// continues by itself.
		/// </summary>
		private void OnSendCompleted(object sender, SocketAsyncEventArgs args)
		{
			lock (SyncRoot)
			{
				// pendingSend is still null when StartAsyncSend calls this inline, because it is
				// set only after SendAsync reports a pending operation.
				bool completedSynchronously = (pendingSend == null);
				try
				{
					pendingSend = null;
					if (IsOpen)
					{
                        // 送信したメッセージの順序位置を覚えます
                        OutboundOffset += args.BytesTransferred;
                        if (OutboundOffset >= wireQueue.Peek().Length)
                        {
                            wireQueue.Dequeue();
                            OutboundOffset = 0;
                        }
                        PumpOutbound();
						if (asyncIoActive && !completedSynchronously && wireQueue.Any()) StartAsyncSend();
					}
				}
				catch (SocketException)
				{
					// ソケットを殺します
					this.ReleaseSocket();
				}
				catch (ObjectDisposedException)
				{
				}
				catch (Exception ex)
				{
					Channel.UnhandledError?.Invoke(ex);
				}
			}
		}

		/// <summary>
		/// Posts receives into the free tail of receiveBuffer while the connection is open and
		/// async I/O is on. Inline completions are handled at once and the loop posts again; the
		/// first pending receive goes into pendingReceive and ends the loop. Socket errors surface
		/// as SocketClosedException.
		/// </summary>
		private void BeginReceive()
		{
			try
            {
                while (IsOpen && asyncIoActive)
                {
                    SocketAsyncEventArgs args = new SocketAsyncEventArgs();
                    args.SetBuffer(receiveBuffer.Data, receiveBuffer.End, receiveBuffer.Data.Length - receiveBuffer.End);
                    args.Completed += OnReceiveCompleted;
                    if (!socket.ReceiveAsync(args)) OnReceiveCompleted(null, args);
                    else
                    {
                        pendingReceive = args; break;
                    }
                }
			}
			catch (SocketException ex)
			{
                throw new SocketClosedException(ex);
			}
		}

        /// <summary>
        /// Handles a finished receive, whether it came inline from BeginReceive or from the socket
        /// callback. An inline completion arrives with SyncRoot held by BeginReceive's caller. The
        /// monitor is exited here during processing and re-entered before returning, so the
        /// caller's lock statement still owns it.
        /// </summary>
        private void OnReceiveCompleted(object sender, SocketAsyncEventArgs args)
        {
            bool lockReleased = false;
            bool completedSynchronously = false;

            int received = args.BytesTransferred;
            SocketError error = args.SocketError;
            lock (SyncRoot)
            {
                if (pendingReceive == null)
                {
                    completedSynchronously = true;
                    if (IsOpen && asyncIoActive)
                    {
                        Monitor.Exit(SyncRoot);
                        lockReleased = true;
                    }
                }
                pendingReceive = null;
            }
            args.Dispose();

            // Zero bytes or a disconnected socket ends the connection; an exception is passed only
            // when the socket reported an error.
            if (received <= 0 || !socket.Connected)
            {
                SocketException closed = null;
                if (error != SocketError.Success) closed = new SocketException((int)error);
                HandleClose(closed);
                if (lockReleased) Monitor.Enter(SyncRoot);
            }
            else
            {
                try
                {
                    if (IsOpen)
                    {
                        // Bytes are committed only while open and processed only while async I/O
                        // is active; TLS input goes through the helper as in ReceiveSync.
                        receiveBuffer.Commit(received);
                        if (asyncIoActive)
                        {
                            CertificateHelper helper = tls;
                            if (helper != null)
                            {
                                helper.ProcessInbound(receiveBuffer.Data, receiveBuffer.Start, receiveBuffer.End - receiveBuffer.Start);
                                receiveBuffer.Clear();

                                // もし送信が止まっていたら送信を開始してみます
                                lock (SyncRoot)
                                {
                                    if (IsOpen && pendingSend == null)
                                        SendQueued();
                                }
                            }
                            else ProcessBuffer(receiveBuffer, true);

                            if (!socket.Connected) throw new SocketClosedException();
                        }
                    }

                    bool continueReceiving;
                    lock (SyncRoot)
                    {
                        // Only a completion from the socket callback continues the loop. It drains
                        // what is already readable with ReceiveSync, then posts a new receive if
                        // still active; inline completions leave reposting to the BeginReceive
                        // loop.
                        continueReceiving = (asyncIoActive && !completedSynchronously && IsOpen);

                    }

                    if (continueReceiving)
                    {
                        ReceiveSync();
                        lock (SyncRoot)
                        {
                            if (asyncIoActive && !completedSynchronously && IsOpen)
                                BeginReceive();
                        }
                    }
                }
                catch (SocketClosedException ex)
                {
                    HandleClose(ex);
                }
                catch (ProtocolException ex)
                {
                    HandleClose(ex);
                }
                catch (ObjectDisposedException ex)
                {
                    HandleClose(ex);
                }
                catch (Exception ex)
                {
                    if (UnhandledError != null)
                        UnhandledError(ex);
                }
                finally
                {
                    // Restores the SyncRoot ownership released above for the inline caller.
                    if (lockReleased) Monitor.Enter(SyncRoot);
                }
            }
        }

        /// <summary>
        /// Switches to asynchronous mode once; later calls do nothing. Posting receives may close
        /// the connection, hence the second open check. Wire bytes queued before the switch are
        /// then sent asynchronously.
        /// </summary>
        public void StartReceiving()
        {
            lock (SyncRoot)
            {
                if (!IsOpen) Channel.ThrowClosed();
                if (!asyncIoActive)
                {
                    asyncIoActive = true;
                    BeginReceive();
                    if (!IsOpen) Channel.ThrowClosed();
                    if (wireQueue.Any()) StartAsyncSend();
                }
            }
        }

        /// <summary>
        /// Turns off asynchronous mode and detaches the pending operations under the lock,
        /// disposing their event args outside it; when already stopped, nothing happens.
        /// </summary>
        public void StopAsyncIo()
        {
            SocketAsyncEventArgs receiveArgs = null;
            SocketAsyncEventArgs sendArgs = null;
            lock (SyncRoot)
            {
                if (asyncIoActive)
                {
                    asyncIoActive = false;
                    receiveArgs = pendingReceive;
                    pendingReceive = null;
                    sendArgs = pendingSend;
                    pendingSend = null;
                }
            }

            receiveArgs?.Dispose();
			sendArgs?.Dispose();
        }
        
		public void SetTimeout(int timeout, int interval = 1000)
		{
		}
    }
}
