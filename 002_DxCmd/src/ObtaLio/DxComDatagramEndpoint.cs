/*
 * Sends and receives framed datagrams over a non-blocking UDP socket, calling the platform C
 * library's sendto and recvfrom directly with hand-built socket address bytes. Outbound datagrams
 * go into a queue under _sync; PushQueueLocked moves them one at a time into _outbuf and sends
 * them, and a send that would block stays in _outbuf until the event thread or an async send
 * completion retries it. Inbound datagrams arrive in one of two ways: ProcessInbound polls in
 * synchronous mode, or a chain of ReceiveFromAsync operations runs after StartAsync. Both paths
 * feed ProcessDatagramBuffer, which hands pipe and TLS-wrapper frames to virtual hooks and
 * dispatches status messages. Static factories build connected, listening and broadcast endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Xml;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ObtaLio {
	public class DxComDatagramEndpoint: DxComEndpoint, DxComSocketBase {
		private IPEndPoint _local_ep;
		private Socket _socket;
		private bool _async_mode;
		/// <summary>
		/// Bounded by outq_max in SubmitLocked; when full, the whole backlog is discarded rather
		/// than only the oldest entry.
		/// </summary>
		private Queue<SendRecord> _outq;
		/// <summary>
		/// Source of the latest datagram. It starts as the wildcard address of the socket's family,
		/// which lets it also serve as the RemoteEndPoint template for ReceiveFromAsync.
		/// </summary>
		private IPEndPoint _bufsrc;
		/// <summary>
		/// Cached capacity read back from the socket, because the OS may adjust the requested size.
		/// </summary>
		private int _rbs;
		private int _mtu;
		/// <summary>
		/// Set while an async operation is outstanding; completion handlers treat null as a sign
		/// that StopAsync ran or the operation completed inline.
		/// </summary>
		private SocketAsyncEventArgs _pending_receive, _pending_send;
		internal DxComEventHandler _evh;
		/// <summary>
		/// Datagram currently being sent: while non-null, PushQueueLocked dequeues nothing further;
		/// a null _outdest means the socket's connected peer.
		/// </summary>
		private byte[] _outbuf;
		private IPEndPoint _outdest;
		private struct SendRecord {
			public byte[] buf;
			public IPEndPoint target;
			public SendRecord(byte[] buf, IPEndPoint target) {
				this.buf = buf;
				this.target = target;
			}
		}
		public Socket Sock {
			get {
				return _socket;
			}
		}
		public DxComEventHandler EventHandler {
			get {
				return _evh;
			}
			set {
				_evh = value;
			}
		}
		/// <summary>
		/// The setter stores what the socket reports after the change, not the requested value; the
		/// getter returns 0 once there is no socket.
		/// </summary>
		public int RxBufferSize {
			get {
				if(_socket != null)
					return _rbs;
				else
					return 0;
			}
			set {
				lock(_sync) {
					_socket.ReceiveBufferSize = value;
					_rbs = _socket.ReceiveBufferSize;
				}
			}
		}
		/// <summary>
		/// Unlike RxBufferSize, this reads the live socket value on each call.
		/// </summary>
		public int TxBufferSize {
			get {
				if(_socket != null)
					return _socket.SendBufferSize;
				else
					return 0;
			}
			set {
				_socket.SendBufferSize = value;
			}
		}
		public int Mtu {
			get {
				return _mtu;
			}
		}
		public bool EnableBroadcast {
			get {
				return _socket.EnableBroadcast;
			}
			set {
				_socket.EnableBroadcast = value;
			}
		}
		public const int MtuMinimum = 568;
		public delegate void StatusPacketFunction(DxComMessage msg, DxComDatagramEndpoint ep, IPEndPoint source);
		public event StatusPacketFunction StatusPacketHandler;
		public delegate void ReceiveBufferOverrunFunction(DxComDatagramEndpoint ep, int size, int capacity);
		/// <summary>
		/// Raised by CheckReceiveOverrun when queued receive bytes come within one MTU of capacity.
		/// </summary>
		public event ReceiveBufferOverrunFunction ReceiveBufferOverrun;
		/// <summary>
		/// Hooks for pipe and DTLS frames; the base versions drop the data.
		/// </summary>
		protected virtual void PipePacketHandler(IPEndPoint source, byte[] buffer, int offset, int length, byte flags) {
		}
		protected virtual void DtlsPacketHandler(IPEndPoint source, byte[] buffer, int offset, int length, byte flags) {
		}
		protected override IPEndPoint GetLocalEndPoint() {
			return _local_ep;
		}
		protected override IPEndPoint GetRemoteEndPoint() {
			return (IPEndPoint) Sock.RemoteEndPoint;
		}
		/// <summary>
		/// True only while active with queued records or a datagram still stuck in _outbuf.
		/// </summary>
		internal override bool PendingOutbound() {
			lock(_sync) {
				return (_active && (_outq.Any() || _outbuf != null));
			}
		}
		/// <summary>
		/// The socket is made non-blocking because the raw sendto and recvfrom calls depend on
		/// EWouldBlock to stop. Families other than IPv4 and IPv6 throw. The receive buffer is 8192
		/// bytes, and the MTU is looked up from the bound local address.
		/// </summary>
		public DxComDatagramEndpoint(Socket sock, DxComCipherConfig cipher = null, Guid connectionid = new Guid()): base(false, cipher, connectionid) {
			_socket = sock;
			_pending_send = null;
			_pending_receive = null;
			_async_mode = false;
			_outq = new Queue<SendRecord>();
			_rbs = _socket.ReceiveBufferSize;
			sock.Blocking = false;
			int rxbuflen = 8192;
			switch(sock.LocalEndPoint.AddressFamily) {
			case AddressFamily.InterNetwork:
				_bufsrc = new IPEndPoint(IPAddress.Any, 0);
				break;
			case AddressFamily.InterNetworkV6:
				_bufsrc = new IPEndPoint(IPAddress.IPv6Any, 0);
				break;
			default:
				throw new Exception("Unknown address family for datagram socket");
			}
			_local_ep = (IPEndPoint) sock.LocalEndPoint;
			AllocateBuffer(rxbuflen);
			SetDescription();
			_mtu = Common.FindMtu(_local_ep.Address);
		}
		/// <summary>
		/// Dispose errors are swallowed, so Close may run more than once, for example from
		/// PushOutboundLocked and DoLostConnection.
		/// </summary>
		public override void Close() {
			try {
				_socket.Dispose();
			} catch {
				// Ignore errors on close
			}
		}
		public override void Stop() {
			if(_active) {
				try {
					_socket.Shutdown(SocketShutdown.Both);
				} catch {
					// Ignore failure to shut down socket
				}
			}
			base.Stop();
		}
		/// <summary>
		/// Drops pending output, closes the socket and disposes outstanding async operations, then
		/// wakes the event thread so it notices the loss.
		/// </summary>
		protected override void DoLostConnection() {
			_outq.Clear();
			Close();
			StopAsync();
			if(_evh != null)
				_evh.KickEventThread(this);
		}
		private struct SendErrorRecord {
			public IPEndPoint target;
			public SocketError error;
			public SendErrorRecord(IPEndPoint ep, SocketError error) {
				target = ep;
				this.error = error;
			}
		}
		/// <summary>
		/// Two null targets compare equal only to each other; the hash adds the error code to the
		/// endpoint hash.
		/// </summary>
		private struct SendErrorRecordComparer: IEqualityComparer<SendErrorRecord> {
			public bool Equals(SendErrorRecord x, SendErrorRecord y) {
				return (x.error.Equals(y.error) &&
					((x.target == null) ? (y.target == null) :
					x.target.Equals(y.target)));
			}
			public int GetHashCode(SendErrorRecord obj) {
				return ((obj.target == null) ? 0 : obj.target.GetHashCode()) + (int) obj.error;
			}
		}
		private Dictionary<SendErrorRecord,DateTime> _error_ratelimit;
		/// <summary>
		/// Returns true when a send error should be reported: on the first occurrence of an
		/// endpoint/error pair, after more than 600 s, or if the clock went backwards. A null
		/// endpoint is never reported. Suppressed repeats do not refresh the timestamp: reports at
		/// t=0 and t=601 go out, while one at t=300 does not.
		/// </summary>
		private bool SendErrorRateLimit(IPEndPoint ep, SocketError error) {
			SendErrorRecord sr = new SendErrorRecord(ep, error);
			DateTime lasterror;
			DateTime thistime = DateTime.Now;
			if(ep == null)
				return false;
			if(_error_ratelimit == null)
				_error_ratelimit = new Dictionary<SendErrorRecord,DateTime>(new SendErrorRecordComparer());
			if(!_error_ratelimit.TryGetValue(sr, out lasterror)) {
				// Once 128 pairs are tracked, a new pair first evicts the 64 with the oldest
				// report times.
				if(_error_ratelimit.Count >= 128) {
					List<KeyValuePair<SendErrorRecord,DateTime>> sortable = new List<KeyValuePair<SendErrorRecord,DateTime>>(_error_ratelimit);
					sortable.Sort(delegate(KeyValuePair<SendErrorRecord,DateTime> a,
							KeyValuePair<SendErrorRecord,DateTime> b) {
						return a.Value.CompareTo(b.Value);
					});
					for(int i = 0; i < 64; i++)
						_error_ratelimit.Remove(sortable[i].Key);
				}
				_error_ratelimit.Add(sr, thistime);
				return true;
			} else {
				double elapsedsec = (thistime - lasterror).TotalSeconds;
				if(elapsedsec > 600 || elapsedsec < 0) {
					_error_ratelimit[sr] = thistime;
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Errors come back through Marshal.GetLastWin32Error, because SetLastError is set; the
		/// address is passed as raw sockaddr bytes.
		/// </summary>
		[DllImport("libc.so.6", SetLastError=true)]
		internal static extern int sendto(
			[In] IntPtr socketHandle,
			[In] byte[] pinnedBuffer,
			[In] int len,
			[In] SocketFlags socketFlags,
			[In] byte[] socketAddress,
			[In] int socketAddressSize
		);
		[DllImport("libc.so.6", SetLastError=true)]
		internal static extern int recvfrom(
			[In] IntPtr socketHandle,
			[In] byte[] pinnedBuffer,
			[In] int len,
			[In] SocketFlags socketFlags,
			[In, Out] byte[] socketAddress,
			[In, Out] ref int socketAddressSize
		);
		/// <summary>
		/// Linux values; EWouldBlock is the errno shared by EAGAIN and EWOULDBLOCK.
		/// </summary>
		const int AF_INET = 2;
		const int AF_INET6 = 10;
		const int EWouldBlock = 11;
		const string libsource = "libc.so.6";
		const int SOL_IP = 0;
		const int SOL_SOCKET = 1;
		const int SO_REUSEADDR = 2;
		const int SO_BROADCAST = 6;
		const int IP_RECVERR = 11;
		[DllImport(libsource)]
		private static extern int setsockopt(int sock, int level, int optname, IntPtr optval, IntPtr optlen);
		/// <summary>
		/// Builds and parses Linux sockaddr bytes: the family is little-endian in bytes 0-1 and the
		/// port is big-endian in bytes 2-3.
		/// </summary>
		private class InternalSockaddr {
			public byte[] buffer;
			public int Size { get { return (buffer != null) ? buffer.Length : 0; } }
			/// <summary>
			/// Rounds the size down to whole pointers, then adds two: on 64-bit, 16 gives 32 bytes
			/// and 28 gives 40. The .NET IPv6 enum value differs from AF_INET6, so it is mapped;
			/// the IPv4 enum value already equals AF_INET.
			/// </summary>
			void Allocate(AddressFamily family, int size) {
				buffer = new byte[((size / IntPtr.Size) + 2) * IntPtr.Size];
				int fam = (family == AddressFamily.InterNetworkV6) ? AF_INET6 : (int) family;
				buffer[0] = (byte) fam;
				buffer[1] = (byte) (fam >> 8);
			}
			public InternalSockaddr(AddressFamily fam) {
				/* Use sizeof(struct sockaddr_in6) because that's the largest.
				   Slightly wasteful but our caller knows the address family. */
				Allocate(fam, 32);
			}
			/// <summary>
			/// A null endpoint, or a family other than IPv4 or IPv6, leaves buffer null, so Size is
			/// 0 and sendto is given no address (the connected peer).
			/// </summary>
			public InternalSockaddr(IPEndPoint ep) {
				if(ep != null) {
					byte[] rawaddr = ep.Address.GetAddressBytes();
					switch(ep.AddressFamily) {
					case AddressFamily.InterNetwork:
						Allocate(AddressFamily.InterNetwork, 16);
						buffer[2] = (byte)((ep.Port >> 8) & 0xff);
						buffer[3] = (byte)(ep.Port & 0xff);
						Array.Copy(rawaddr, 0, buffer, 4, rawaddr.Length);
						break;
					case AddressFamily.InterNetworkV6:
						Allocate(AddressFamily.InterNetworkV6, 28);
						buffer[2] = (byte)((ep.Port >> 8) & 0xff);
						buffer[3] = (byte)(ep.Port & 0xff);
						// The address sits at offset 8, after the zeroed flow info; the scope id
						// goes little-endian into bytes 24-27.
						Array.Copy(rawaddr, 0, buffer, 8, rawaddr.Length);
						buffer[24] = (byte)(ep.Address.ScopeId & 0xff);
						buffer[25] = (byte)((ep.Address.ScopeId >> 8) & 0xff);
						buffer[26] = (byte)((ep.Address.ScopeId >> 16) & 0xff);
						buffer[27] = (byte)((ep.Address.ScopeId >> 24) & 0xff);
						break;
					}
				}
			}
			public int Family {
				get {
					return (buffer[0] | (buffer[1] << 8));
				}
			}
			/// <summary>
			/// IPv4 octets are packed with the first octet lowest, as IPAddress(long) expects: c0
			/// a8 01 02 becomes 0x0201a8c0, which is 192.168.1.2. Port bytes 1f 90 give 8080. Any
			/// other family throws AddressFamilyNotSupported.
			/// </summary>
			public IPEndPoint GetEndpoint() {
				int port;
				switch(Family) {
				case AF_INET:
					port =  (buffer[2] << 8) & 0xff00 | buffer[3];
					return new IPEndPoint(new IPAddress(((buffer[4] & 0xff) | ((buffer[5] << 8) & 0xff00) | ((buffer[6] << 16) & 0xff0000) | (buffer[7] << 24)) & 0xffffffffL), port);
				case AF_INET6:
					port = (buffer[2] << 8) | buffer[3];
					byte[] b = new byte[16];
					Array.Copy(buffer, 8, b, 0, 16);
					return new IPEndPoint(new IPAddress(b, (long) ((buffer[27] << 24) + (buffer[26] << 16) + (buffer[25] << 8) + buffer[24])), port);
				default:
					throw new SocketException((int) SocketError.AddressFamilyNotSupported);
				}
			}
		}
		// Caller must hold _sync
		private bool PushOutboundLocked(byte[] buffer, IPEndPoint outdest) {
			// Returns false when the datagram should stay in _outbuf: on would-block, on Shutdown,
			// or on AddressNotAvailable (which also closes the socket). Otherwise it returns true
			// and the datagram counts as gone, including a broadcast to an unreachable network,
			// other errors reported at a limited rate, and a disposed socket.
			try {
				InternalSockaddr sa = new InternalSockaddr(outdest);
				if(sendto(_socket.Handle, buffer, buffer.Length, SocketFlags.None, sa.buffer, sa.Size) < 0) {
					int errcode = Marshal.GetLastWin32Error();
					if(errcode == EWouldBlock)
						return false;
					SocketException ex = new SocketException(errcode);
					if(ex.SocketErrorCode == SocketError.AddressNotAvailable) {
						Close();
						return false;
					} else if(ex.SocketErrorCode == SocketError.Shutdown) {
						return false;
					} else if(outdest != null && IPAddress.Broadcast.Equals(outdest.Address) && (ex.SocketErrorCode == SocketError.NetworkUnreachable)) {
						return true;
					} else {
						IPEndPoint ep = (outdest == null) ? (IPEndPoint) _socket.RemoteEndPoint : outdest;
						if(UnhandledExceptionHandler != null && SendErrorRateLimit(ep, ex.SocketErrorCode))
							UnhandledExceptionHandler(new Exception(string.Format("Error sending {0}b from {1} to {2}: {3}",
								buffer.Length, _socket.LocalEndPoint, ((outdest == null) ? (object) _socket.RemoteEndPoint : (object) outdest), ex.Message)));
					}
				}
			} catch(ObjectDisposedException) {
				// Closing
			} catch(Exception ex) {
				if(UnhandledExceptionHandler != null)
					UnhandledExceptionHandler(ex);
			}
			return true;
		}
		public delegate void DebugLogCallout(string message);
		public DebugLogCallout DebugLogger;
		internal void DebugLog(string format, params object[] args) {
		}
		/// <summary>
		/// Queued bytes plus the bytes just read are compared with capacity less one MTU. With _rbs
		/// 212992 and Mtu 1500, a total of 212000 exceeds 211492 and raises the event. Callers
		/// check the event for null first.
		/// </summary>
		private void CheckReceiveOverrun(int removed) {
			int rusage;
			rusage = GetReceiveUsage(_socket);
			rusage += removed;
			if(rusage > _rbs - Mtu) {
				ReceiveBufferOverrun(this, rusage, _rbs);
			}
		}
		/// <summary>
		/// Called just before a full queue is discarded.
		/// </summary>
		protected virtual void QueueOverrun() {
		}
		protected override void SubmitLocked(byte[] buf, IPEndPoint target) {
			if(_outq.Count >= outq_max) {
				QueueOverrun();
				_outq.Clear();
			}
			_outq.Enqueue(new SendRecord(buf, target));
			// An immediate attempt, so with nothing queued ahead a datagram leaves without waiting
			// for the event thread.
			PushQueueLocked(); // May fast-fail with network down
		}
		/// <summary>
		/// Sends queued datagrams in order until one blocks. An empty queue returns from inside the
		/// loop, so the code after the loop runs only after a blocked send: async mode posts it
		/// with SendAsync, and sync mode wakes the event thread to wait for writability and call
		/// ProcessOutbound.
		/// </summary>
		private void PushQueueLocked() {
			if(_async_mode && _outbuf != null) {
				/* lwIP can in some cases call the writable
				   event handler while we're still trying to
				   write to it, so we need to avoid doing that */
				return;
			}
			for(;;) {
				if(_outbuf == null) {
					if(!_outq.Any())
						return;
					SendRecord top = _outq.Dequeue();
					_outbuf = top.buf;
					_outdest = top.target;
				}
				if(!PushOutboundLocked(_outbuf, _outdest))
					break;
				_outbuf = null;
				_outdest = null;
			}
			if(_async_mode)
				RestartAsyncSend();
			else if(_evh != null)
				_evh.KickEventThread(this); // Overrun
		}
		/// <summary>
		/// Reads at most 16 datagrams per call so one busy socket cannot hold the event thread, and
		/// stops early on EWouldBlock. Other errors, or a disposed socket, become
		/// DxComConnectionLostException. The overrun check runs only on the first read, and empty
		/// datagrams are skipped.
		/// </summary>
		public void ProcessInbound() {
			int retcount;
			int iterations = 16;
			do {
				try {
					InternalSockaddr sa = new InternalSockaddr(_local_ep.AddressFamily);
					int samax = sa.buffer.Length;
					retcount = recvfrom(_socket.Handle, _inbuf.data, _inbuf.data.Length, SocketFlags.None, sa.buffer, ref samax);
					if(retcount < 0) {
						int errcode = Marshal.GetLastWin32Error();
						if(errcode == EWouldBlock)
							break;
						throw new DxComConnectionLostException(new SocketException(errcode));
					}
					_bufsrc = sa.GetEndpoint();
				} catch(ObjectDisposedException ex) {
					throw new DxComConnectionLostException(ex);
				}
				if(retcount != 0) {
					_inbuf.start = 0;
					_inbuf.end = retcount;
					if(iterations == 16 && ReceiveBufferOverrun != null)
						CheckReceiveOverrun(retcount);
					ProcessDatagramBuffer(_inbuf, _bufsrc);
				}
			} while(--iterations > 0);
		}
		/// <summary>
		/// Retries only a blocked datagram. Returns true if one is still blocked afterwards, false
		/// if nothing was pending or everything went out.
		/// </summary>
		public bool ProcessOutbound() {
			bool success = false;
			lock(_sync) {
				if(_outbuf != null) {
					PushQueueLocked();
					success = (_outbuf != null);
				}
			}
			return success;
		}
		/// <summary>
		/// Decodes one frame, and the finally block advances start by framelen even when decoding
		/// throws. Pipe frames consume the whole buffer by zeroing it and framelen. Decode, crypto,
		/// protocol and socket errors drop the datagram without ending the endpoint, and only
		/// Status messages go further.
		/// </summary>
		protected void ProcessDatagramBuffer(RxBuffer buf, IPEndPoint bufsrc) {
			DxComMessage msg = null;
			int framelen = 0;
			try {
				DxComMessage.DecodeInfo mi = DxComMessage.DatagramDecodeUnwrap(buf.data, buf.end - buf.start, buf.start, _cipher, out framelen);
				switch((DxComMessageType) mi.msgtype) {
				case DxComMessageType.Pipe:
					PipePacketHandler(bufsrc, mi.data, mi.offset, mi.length, (byte) mi.flags);
					framelen = 0;
					buf.start = buf.end = 0;
					break;
				case DxComMessageType.TlsWrapper:
					DtlsPacketHandler(bufsrc, mi.data, mi.offset, mi.length, (byte) mi.flags);
					break;
				default:
					if(framelen > 0)
						msg = new DxComMessage(mi);
					break;
				}
			} catch(XmlException) {
				// Ignore
			} catch(DxComMissingCryptographicKeyError) {
				// Ignore
			} catch(System.Security.Cryptography.CryptographicException) {
				// Ignore
			} catch(DxComProtocolError) {
				// Ignore
			} catch(SocketException) {
				// Ignore
			} catch(ObjectDisposedException) {
				// Ignore
			} finally {
				buf.start += framelen;
			}
			if(msg != null && msg.Type == DxComMessageType.Status) {
				DispatchStatusMessage(msg);
				if(StatusPacketHandler != null)
					StatusPacketHandler(msg, this, bufsrc);
			}
		}
		/// <summary>
		/// A private event handler serves just this endpoint and blocks in ProcessEvents; Stop runs
		/// however the loop ends.
		/// </summary>
		public override void SyncReceiveLoop() {
			DxComEventHandler evh = new DxComEventHandler();
			evh.AddEndpoint(this);
			try {
				evh.ProcessEvents();
			} finally {
				Stop();
			}
		}
		/// <summary>
		/// Callers hold _sync. An inline completion runs DoAsyncSend right here, which may load the
		/// next datagram, so the loop continues. A pending one is recorded and ends the loop.
		/// </summary>
		private void RestartAsyncSend() {
			while(_outbuf != null) {
				SocketAsyncEventArgs aea = new SocketAsyncEventArgs();
				aea.SetBuffer(_outbuf, 0, _outbuf.Length);
				aea.Completed += this.DoAsyncSend;
				if(_outdest != null)
					aea.RemoteEndPoint = _outdest;
				if(!_socket.SendAsync(aea)) {
					DoAsyncSend(null, aea);
				} else {
					_pending_send = aea;
					break;
				}
			}
		}
		/// <summary>
		/// Treats _outbuf as sent, then pushes the rest of the queue. The just_stopped check keeps
		/// an inline completion from restarting a send that RestartAsyncSend's own loop will
		/// restart.
		/// </summary>
		private void DoAsyncSend(object sender, SocketAsyncEventArgs aea) {
			lock(_sync) {
				bool just_stopped = (_pending_send == null);
				try {
					_pending_send = null;
					if(!_active)
						return;
					_outbuf = null;
					PushQueueLocked();
					if(_async_mode && !just_stopped && _outbuf != null && _pending_send == null) {
						RestartAsyncSend();
					}
				} catch(SocketException) {
					_outq.Clear();
					/* Async receive will shortly generate LostConnection */
				} catch(ObjectDisposedException) {
					// Closing
				} catch(Exception ex) {
					if(UnhandledExceptionHandler != null)
						UnhandledExceptionHandler(ex);
				} finally {
					aea.Dispose();
				}
			}
		}
		// Assumes _sync comes in
		private void RestartAsyncReceive() {
			try {
				while(_active && _async_mode) {
					SocketAsyncEventArgs aea = new SocketAsyncEventArgs();
					aea.SetBuffer(_inbuf.data, 0, _inbuf.data.Length);
					aea.RemoteEndPoint = _bufsrc;
					aea.Completed += this.DoAsyncReceive;
					if(!_socket.ReceiveFromAsync(aea)) {
						DoAsyncReceive(null, aea);
					} else {
						_pending_receive = aea;
						break;
					}
				}
			} catch(SocketException) {
				throw new DxComConnectionLostException();
			}
		}
		/// <summary>
		/// A null _pending_receive means either StopAsync ran or the completion came inline from
		/// RestartAsyncReceive, which already holds _sync. In the inline case the extra
		/// Monitor.Exit, together with leaving the lock block, fully releases _sync while the
		/// datagram is processed, and the finally block reacquires it for the caller.
		/// </summary>
		private void DoAsyncReceive(object sender, SocketAsyncEventArgs aea) {
			bool unlock = false;
			bool just_stopped = false;
			int iterations = 0;
			lock(_sync) {
				if(_pending_receive == null) {
					just_stopped = true;
					if(_active && _async_mode) {
						Monitor.Exit(_sync);
						unlock = true;
					}
				}
				_pending_receive = null;
			}
			try {
				_bufsrc = (IPEndPoint) aea.RemoteEndPoint; // Always written here without lock
				if(_active) {
					_inbuf.start = 0;
					_inbuf.end = aea.BytesTransferred;
					if(ReceiveBufferOverrun != null)
						CheckReceiveOverrun(iterations);
					ProcessDatagramBuffer(_inbuf, _bufsrc);
				}
				// Only genuine async completions repost; inline ones leave that to
				// RestartAsyncReceive's loop.
				lock(_sync) {
					if(_async_mode && !just_stopped && _active)
						RestartAsyncReceive();
				}
			} catch(DxComConnectionLostException) {
				LostConnection(null);
			} catch(DxComProtocolError) {
				LostConnection(null);
			} catch(ObjectDisposedException) {
				LostConnection(null);
			} catch(Exception ex) {
				if(UnhandledExceptionHandler != null)
					UnhandledExceptionHandler(ex);
			} finally {
				aea.Dispose();
				if(unlock)
					Monitor.Enter(_sync);
			}
		}
		/// <summary>
		/// Posting the first receive can process inline datagrams that lose the connection, so
		/// _active is checked again; a datagram left blocked in sync mode is then resumed
		/// asynchronously. Calling it again does nothing.
		/// </summary>
		public void StartAsync() {
			lock(_sync) {
				if(!_active)
					ThrowDisconnect();
				if(!_async_mode) {
					_async_mode = true;
					RestartAsyncReceive();
					if(!_active)
						ThrowDisconnect();
					if(_outbuf != null)
						RestartAsyncSend();
				}
			}
		}
		/// <summary>
		/// The pending operations are detached under the lock and disposed outside it; later
		/// completions then see null and skip their restart.
		/// </summary>
		public void StopAsync() {
			SocketAsyncEventArgs s1 = null, s2 = null;
			lock(_sync) {
				if(_async_mode) {
					_async_mode = false;
					s1 = _pending_receive;
					_pending_receive = null;
					s2 = _pending_send;
					_pending_send = null;
				}
			}
			if(s1 != null)
				s1.Dispose();
			if(s2 != null)
				s2.Dispose();
		}
		// Sends a DTLS record; xbuf starts with 4 bytes reserved for the short header.
		internal void SubmitDtlsPacket(byte[] xbuf, byte flags, IPEndPoint dest) {
			DxComMessage.WriteShortFrameHeader(xbuf, 0, DxComMessageType.TlsWrapper, xbuf.Length - 4, flags);
			lock(_sync) {
				if(!_active)
					ThrowDisconnect();
				SubmitLocked(xbuf, dest);
			}
		}
		/// <summary>
		/// The group's scope id is used as the interface index.
		/// </summary>
		public void SetIPv6Multicast(IPAddress group, bool join) {
			IPv6MulticastOption mcopt = new IPv6MulticastOption(group, group.ScopeId);
			_socket.SetSocketOption(SocketOptionLevel.IPv6, join ? SocketOptionName.AddMembership : SocketOptionName.DropMembership, mcopt);
		}
		/// <summary>
		/// The socket is disposed if setup fails, so the caller owns it only once an endpoint is
		/// returned.
		/// </summary>
		public static DxComDatagramEndpoint CreateUdp(IPAddress addr, int port, DxComCipherConfig cipher = null) {
			Socket sock = new Socket(addr.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			try {
				SetUninheritable(sock);
				sock.EnableBroadcast = true;
				sock.Connect(new IPEndPoint(addr, port));
				return new DxComDatagramEndpoint(sock, cipher);
			} catch {
				sock.Dispose();
				throw;
			}
		}
		public static DxComDatagramEndpoint CreateUdpListener(IPAddress local_addr, int local_port, bool reuse_address = true, DxComCipherConfig cipher = null) {
			Socket sock = CreateUdpListenerSocket(local_addr, local_port, reuse_address);
			try {
				return new DxComDatagramEndpoint(sock, cipher);
			} catch {
				sock.Dispose();
				throw;
			}
		}
		/// <summary>
		/// A null local throws; a null destination, a family mismatch or an IPv6 wildcard
		/// destination returns null. Receivers bind the port (IPv6 on the wildcard address) and
		/// join the IPv6 group; senders bind an ephemeral port and connect to the destination, and
		/// a link-local IPv6 sender takes the destination's scope id.
		/// </summary>
		public static DxComDatagramEndpoint CreateUdpBroadcaster(IPAddress local, IPAddress dest, int port, bool receive, DxComCipherConfig cipher = null) {
			if(local == null)
				throw new ArgumentException("local");
			if(dest == null || dest.AddressFamily != local.AddressFamily) return null;
			if(dest.AddressFamily == AddressFamily.InterNetworkV6) {
				if(RemoveAddressScope(dest).Equals(IPAddress.IPv6Any)) return null;
				local = receive ? IPAddress.IPv6Any :
					local.IsIPv6LinkLocal ? new IPAddress(local.GetAddressBytes(), dest.ScopeId) : local;
			}
			DxComDatagramEndpoint udp = DxComDatagramEndpoint.CreateUdpListener(local, receive ? port : 0, true, cipher);
			try {
				if(dest.AddressFamily == AddressFamily.InterNetwork)
					udp.EnableBroadcast = true;
				else if(dest.AddressFamily == AddressFamily.InterNetworkV6 && receive)
					udp.SetIPv6Multicast(dest, true);
				if(!receive)
					udp.Sock.Connect(dest, port);
			} catch {
				udp.Dispose();
				throw;
			}
			return udp;
		}
	}
}
