/*
 * Runs DTLS over a shared UDP socket, keeping one association per remote address and channel in a
 * dictionary and sending each inbound datagram to that association's client or server security
 * context. Associations come from the CreateAssociation callout, either when a packet arrives
 * (DtlsPacketHandler) or when local code asks for one (GetAssociation). Both paths take
 * _sync_create first and then _sync for the dictionary, and lock each association's own sync while
 * choosing or creating a context. Server and client credentials are rebuilt when the cipher
 * configuration changes, and contexts built on stale credentials are disposed. The file also has a
 * libc/libcap error and capability helper and a small NAT test result holder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace ObtaLio {
	/// <summary>
	/// Endpoint that owns the server and client credentials and the association table for one bound
	/// UDP socket.
	/// </summary>
	public class DxComDtlsEndpoint : DxComDatagramEndpoint {
// peer callout
		public delegate DxComDtlsAssociation CreateAssociationCallout(DxComDtlsEndpoint ep, IPEndPoint remote_address, int channel);
		public CreateAssociationCallout CreateAssociation;
		public bool RequestClientAuth;
		public delegate void OutboundQueueOverrunCallout(DxComDtlsEndpoint ep);
		public OutboundQueueOverrunCallout OutboundQueueOverrun;
		public delegate void EncapPacketInterceptDelegate(IPEndPoint src, IPEndPoint dest, DxComMessageType type, byte[] buffer, int offset, int len);
		public EncapPacketInterceptDelegate EncapPacketIntercept;

		/// <summary>
		/// Static, so changing it affects every endpoint in the process.
		/// </summary>
		public static int HandshakePerMessageDelayMs = DefaultHandshakePerMessageDelayMs;
		public const int DefaultHandshakePerMessageDelayMs = 5;

		/// <summary>
		/// Serializes lookup-then-create so two threads cannot both add an association for the same
		/// key; Dictionary.Add would throw on the second.
		/// </summary>
		private object _sync_create;
		/// <summary>
		/// Both credentials stay null in listener mode when no certificate is configured.
		/// </summary>
		private DxComSecurityContext.Credential _cred_server;
		private DxComSecurityContext.Credential _cred_client;
		private IPEndPoint _local_addr;
		/// <summary>
		/// Keyed by remote address with scope removed plus channel.
		/// </summary>
		private Dictionary<DxComDtlsAssociation.AssocKey, DxComDtlsAssociation> _assoc;
		private bool _listener_mode;
		/// <summary>
		/// Set by QueueOverrun and reported through OutboundQueueOverrun on the next inbound
		/// packet.
		/// </summary>
		private bool _outq_overrun;
		private string _tls_options;
		public X509Certificate2 Certificate {
			get {
				return this._cred_client?.Certificate;
			}
		}
		public IPAddress Netmask {
			get;
			private set;
		}
		public bool ContextCreationBlocked {
			get;
			set;
		}
		public string TlsOptions {
			get {
				return _tls_options;
			}
		}

		public DxComDtlsEndpoint(Socket sock, IPAddress netmask, DxComCipherConfig cipher = null, Guid connectionid = default, bool request_client_auth = true, bool listener_mode = true)
		: base(sock, cipher, connectionid) {
			_sync_create = new object();
			_local_addr = (IPEndPoint)sock.LocalEndPoint;
			Netmask = netmask;
			_assoc = new Dictionary<DxComDtlsAssociation.AssocKey, DxComDtlsAssociation>();
			_listener_mode = listener_mode;
			RequestClientAuth = request_client_auth;
			OutboundQueueOverrun = null;
			EncapPacketIntercept = null;
			_tls_options = cipher == null ? null : cipher.TlsOptions;
			// Credentials are built under the base _sync so they are not published half-built.
			lock(this._sync) {
				SetCertificateLocked(cipher == null ? null : cipher.Certificate, new DxComSecurityContext.TlsOptions(_tls_options));
			}
		}

		/// <summary>
		/// Gives an all-zero mask of the same family, so ContainsAddress then accepts any address
		/// of that family; other families throw.
		/// </summary>
		static private IPAddress DefaultNetmask(IPAddress local_addr) {
			switch(local_addr.AddressFamily) {
			case AddressFamily.InterNetwork:  return IPAddress.Any;
			case AddressFamily.InterNetworkV6:  return IPAddress.IPv6Any;
			default:  throw new ArgumentException("local_addr");
			}
		}

// public factory methods
		public static DxComDtlsEndpoint CreateClient(IPAddress local_addr, int local_port, IPAddress netmask = null, DxComCipherConfig cipher = null) {
			if(netmask == null) {
				netmask = DefaultNetmask(local_addr);
			}
			Socket sock = CreateUdpListenerSocket(local_addr, local_port, false);
			try {
				// Only the client socket is made uninheritable here.
				DxComEndpoint.SetUninheritable(sock);
				// Client endpoints are not in listener mode, so credentials are built even without
				// a certificate.
				return new DxComDtlsEndpoint(sock, netmask, cipher, default, false, false);
			}catch {
				// Disposes the socket if construction fails, so it does not leak, then rethrows.
				sock.Dispose();
				throw;
			}
		}

		public static DxComDtlsEndpoint CreateListener(IPAddress local_addr, int local_port, IPAddress netmask = null, bool reuse_address = true, DxComCipherConfig cipher = null, bool require_client_auth = true) {
			if(netmask == null) {
				netmask = DefaultNetmask(local_addr);
			}
			Socket sock = CreateUdpListenerSocket(local_addr, local_port, reuse_address);
			try {
				return new DxComDtlsEndpoint(sock, netmask, cipher, default, require_client_auth);
			}catch {
				sock.Dispose();
				throw;
			}
		}

// private internal implementation methods
		private bool CertificatesMatch(DxComCipherConfig cipher) {
			bool have_cert = cipher != null && cipher.Certificate != null;
			if(this._cipher_config == null || this._cipher_config.Certificate == null) {
				return !have_cert;
			}else{
				return have_cert && this._cipher_config.Certificate.Thumbprint.SequenceEqual(cipher.Certificate.Thumbprint);
			}
		}

		private void ReleaseCredentials() {
			if(_cred_server != null) {
				_cred_server.Dispose();
				_cred_server = null;
			}
			if(_cred_client != null) {
				_cred_client.Dispose();
				_cred_client = null;
			}
		}

		/// <summary>
		/// Releases old credentials first. In listener mode with no certificate nothing is created,
		/// so inbound handshakes are dropped and no client contexts can start.
		/// </summary>
		private void SetCertificateLocked(X509Certificate2 cert, DxComSecurityContext.TlsOptions options) {
			ReleaseCredentials();
			if(_listener_mode && cert == null) {
			}else{
				this._cred_server = new DxComSecurityContext.Credential(cert, true, true, options);
				this._cred_client = new DxComSecurityContext.Credential(cert, false, true, options);
			}
		}

		/// <summary>
		/// Rebuilds credentials only when the certificate differs or the TLS options differ from
		/// the current client credential's. Example: same certificate, new options gives
		/// request_wipe false, so credentials are rebuilt and mismatched association contexts are
		/// disposed.
		/// </summary>
		public override void SetCipherConfig(DxComCipherConfig cipher) {
			bool wipe = false;
			DxComSecurityContext.TlsOptions options;
			lock(this._sync) {
				bool request_wipe = CertificatesMatch(cipher);
				_tls_options = cipher != null ? cipher.TlsOptions : null;
				options = new DxComSecurityContext.TlsOptions(_tls_options);
				// With no client credential, only the certificate comparison decides.
				if(this._cred_client != null && !options.ContentEquals(this._cred_client.TlsOptions)) {
					request_wipe = false;
				}
				SetCipherConfigLocked(cipher);
				if(!request_wipe) {
					SetCertificateLocked(cipher == null ? null : cipher.Certificate, options);
					wipe = true;
				}
			}
			// Runs after releasing _sync because the packet handler takes _sync (via
			// _DeleteAssociation) while holding an association's sync, so nesting the other way
			// could deadlock.
			if(wipe) {
				ResetAssociationCredentials(false, options);
			}
		}

		/// <summary>
		/// Affects only the credential objects present now; a later rebuild replaces them.
		/// </summary>
		public void DisableAsyncHandshake() {
			lock(this._sync) {
				if(this._cred_server != null) {
					this._cred_server.AsyncHandshake = false;
				}
				if(this._cred_client != null) {
					this._cred_client.AsyncHandshake = false;
				}
			}
		}

		/// <summary>
		/// Credentials are detached under the lock first, so concurrent handlers see null and stop
		/// creating contexts, then disposed last.
		/// </summary>
		protected override void Dispose(bool disposing) {
// make sure any active callout calls re-verify the inactive state and abort
			DxComSecurityContext.Credential cred_server;
			DxComSecurityContext.Credential cred_client;
			lock(this._sync) {
				cred_server = _cred_server;
				cred_client = _cred_client;
				_cred_server = null;
				_cred_client = null;
			}
			ResetAssociationCredentials(true);
			base.Dispose(disposing);
// the keep alives in our association threads could have put their associations back into the queue after they have terminated.  Unlikely but we must check for and destroy any stray associations
			ResetAssociationCredentials(true);
			ReleaseCredentials();
			if(cred_server != null) {
				cred_server.Dispose();
			}
			if(cred_client != null) {
				cred_client.Dispose();
			}
		}

		/// <summary>
		/// Works on a snapshot taken under _sync. A context is kept only if wipe_all is false, its
		/// local certificate matches the current credential or the association's PrivateCert, and
		/// it is compatible with opt when opt is given. Disposal happens outside the association
		/// lock.
		/// </summary>
		private void ResetAssociationCredentials(bool wipe_all, DxComSecurityContext.TlsOptions opt = null) {
			DxComDtlsAssociation[] alist;
			lock(this._sync) {
				alist = this._assoc.Values.ToArray();
			}
			foreach(var a in alist) {
				DxComSecurityContext cli = null;
				DxComSecurityContext srv = null;
				lock(a.sync) {
					var priv_cert = a.PrivateCert;
					cli = a.cli;
					srv = a.srv;
					// Setting cli to null here means keep it; only non-null leftovers are disposed
					// below.
					if(cli != null && !wipe_all && (this._cred_client != null && cli.LocalCertificate?.Thumbprint == this._cred_client.Certificate?.Thumbprint || priv_cert != null && cli.LocalCertificate.Thumbprint == priv_cert.Thumbprint) && (opt == null || cli.CompatibleOptions(opt))) {
						cli = null;
					}
					if(srv != null && !wipe_all && (this._cred_server != null && srv.LocalCertificate?.Thumbprint == this._cred_server.Certificate?.Thumbprint || priv_cert != null && srv.LocalCertificate.Thumbprint == priv_cert.Thumbprint) && (opt == null || srv.CompatibleOptions(opt))) {
						srv = null;
					}
				}
				if(cli != null) {
					cli.Dispose();
				}
				if(srv != null) {
					srv.Dispose();
				}
			}
		}

		/// <summary>
		/// Wipes contexts before and after the base handling, for the same stray-association reason
		/// as in Dispose.
		/// </summary>
		protected override void DoLostConnection() {
			Close();
			ResetAssociationCredentials(true);
			base.DoLostConnection();
// the keep alives in our association threads could have put their associations back into the queue after they have terminated.  Unlikely but we must check for and destroy any stray associations
			ResetAssociationCredentials(true);
		}

		/// <summary>
		/// Removes the entry only if the key still maps to this exact instance, so a stale
		/// association cannot evict a newer one for the same key.
		/// </summary>
		internal void _DeleteAssociation(DxComDtlsAssociation assoc) {
			lock(this._sync) {
				DxComDtlsAssociation aa;
				if(this._assoc.TryGetValue(assoc.remote, out aa) && aa == assoc) {
					assoc.Deindex();
					this._assoc.Remove(assoc.remote);
				}
			}
		}

		private bool ContainsAddress(IPAddress raddr) {
			if(this._local_addr.Address.AddressFamily != raddr.AddressFamily) {
				return false;
			}
			if(Netmask != null) {
				byte[] lb = this._local_addr.Address.GetAddressBytes();
				byte[] rb = raddr.GetAddressBytes();
				byte[] nb = Netmask.GetAddressBytes();
				for(int i = 0; i < lb.Length; ++i) {
					if(((lb[i] ^ rb[i]) & nb[i]) != 0) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Only records the overrun; the callout is raised later from the receive path.
		/// </summary>
		protected override void QueueOverrun() {
			this._outq_overrun = true;
		}

		/// <summary>
		/// Bit 0 of flags selects the direction and the remaining bits give the channel. Example:
		/// flags 5 gives cli2srv true, channel 2. The loop repeats only when the association found
		/// was removed before its lock was taken.
		/// </summary>
		protected override void DtlsPacketHandler(IPEndPoint remote, byte[] buffer, int offset, int len, byte flags) {
			bool cli2srv = (flags & 1) != 0;
			byte channel = (byte)(flags >> 1);
			if(this._outq_overrun) {
				this._outq_overrun = false;
				if(this.OutboundQueueOverrun != null) {
					this.OutboundQueueOverrun(this);
				}
			}
			// Scope is stripped so scope IDs on the same address do not split one peer into
			// several keys.
			var key = new DxComDtlsAssociation.AssocKey(DxComEndpoint.RemoveEndPointScope(remote), channel);
			DxComDtlsAssociation assoc = null;
			while(true) {
				lock(this._sync_create) {
					bool newassoc;
					lock(this._sync) {
						newassoc = !this._assoc.TryGetValue(key, out assoc);
					}
					if(newassoc) {
						if(!ContainsAddress(remote.Address) || ContextCreationBlocked) {
							return;
						}
						if(this.CreateAssociation != null) {
							try {
								assoc = this.CreateAssociation(this, remote, flags >> 1);
							}catch(Exception ex) {
								var unh_ex = DxComEndpoint.UnhandledExceptionHandler;
								if(unh_ex != null) {
									unh_ex(ex);
								}
							}
						}
						if(assoc == null) {
							return;
						}else{
							lock(this._sync) {
								this._assoc.Add(key, assoc);
							}
						}
					}
				}
				DxComSecurityContext cx = null;
				bool db = false;
				bool dtls_db = false;
				lock(assoc.sync) {
					// Removed after lookup; looping looks up again and may create a fresh
					// association.
					if(assoc.removed) {
						continue;
					}else{
						++assoc.PacketsReceived;
						// A set direction bit feeds the client context; the log text calls this
						// srv->cli.
						cx = cli2srv ? assoc.cli : assoc.srv;
						if(cx == null) {
							// Only server contexts are created from inbound data. If the needed
							// context is missing and cannot be made, an association with no
							// contexts at all is dropped.
							if(cli2srv || this._cred_server == null || ContextCreationBlocked) {
								if(assoc.srv == null && assoc.cli == null) {
									_DeleteAssociation(assoc);
								}
								return;
							}else{
								db = true;
								// A new server context is started, stored and put at the LRU tail;
								// dtls_db triggers PruneLru below.
								cx = assoc.CreateContext(this._cred_server);
								cx.Start();
								assoc.srv = cx;
								assoc.InsertTailLru();
								dtls_db = true;
							}
						}
					}
				}
				try {
					// Data is submitted outside the association lock.
					cx.SubmitReceivedData(buffer, offset, len);
				}catch(Exception ex) {
					var dex = ex as DxComSecurityException;
					// Failures on a just-created server context, or security exceptions marked
					// DtlsExpected, are only logged; others go to the unhandled-exception handler
					// if one is set.
					if(!db && (dex == null || !dex.DtlsExpected)) {
						var unh_ex = DxComEndpoint.UnhandledExceptionHandler;
						if(unh_ex != null) {
							unh_ex(ex);
						}else{
							DebugLog("Error processing {0}b DTLS message from {1} {2}: {3}", len, remote, cli2srv ? "srv->cli":"cli->srv", ex);
						}
					}else{
						DebugLog("Error processing {0}b DTLS message from {1} {2}: {3}", len, remote, cli2srv ? "srv->cli":"cli->srv", ex);
					}
					// Keeps the context only for a security exception that leaves it valid.
					if(dex == null || !cx.IsValid) {
						cx.Dispose();
						dtls_db = true;
					}
				}
				if(dtls_db) {
					DxComDtlsAssociation.PruneLru();
				}
				return;
			}
		}
	
		/// <summary>
		/// Prefers the primary context, then the client, then a server context that is not waiting
		/// on a cookie and has not retransmitted. Otherwise it starts a client context if the
		/// endpoint is active and has a client credential. A failed Start clears assoc.cli before
		/// rethrowing.
		/// </summary>
		internal DxComSecurityContext FindCreateContextLocked(DxComDtlsAssociation assoc) {				// call under lock(assoc.sync)
			if(assoc.primary != null) {
				return assoc.primary;
			}else if(assoc.cli != null) {
				return assoc.cli;
			}else if(assoc.srv != null && !assoc.srv.IsServerCookieWaiting && assoc.srv_retransmissions == 0) {
				return assoc.srv;
			}else if(IsActive && this._cred_client != null) {
				var cli = assoc.CreateContext(this._cred_client);
				assoc.cli = cli;
				try {
					cli.Start();
				}catch {
					assoc.cli = null;
					throw;
				}
				return cli;
			}else{
				return null;
			}
		}

		/// <summary>
		/// Same find-or-create flow as the packet handler. With create_client false it only looks
		/// up. Each break returns null, and an association left with no context is deleted and null
		/// returned.
		/// </summary>
		public DxComDtlsAssociation GetAssociation(IPEndPoint remote, bool create_client = true, byte channel = 0) {
			var key = new DxComDtlsAssociation.AssocKey(DxComEndpoint.RemoveEndPointScope(remote), channel);
			DxComDtlsAssociation assoc = null;
			while(true) {
				lock(this._sync_create) {
					bool newassoc;
					lock(this._sync) {
						if(!IsActive) {
							break;
						}
						newassoc = !this._assoc.TryGetValue(key, out assoc);
					}
					if(newassoc) {
						if(!create_client) {
							break;
						}else if(!ContainsAddress(remote.Address)) {
							break;
						}else{
							if(this.CreateAssociation != null) {
								try {
									assoc = this.CreateAssociation(this, remote, channel);
								}catch(Exception ex) {
									var unh_ex = DxComEndpoint.UnhandledExceptionHandler;
									if(unh_ex != null) {
										unh_ex(ex);
									}
								}
							}
							if(assoc == null) {
								break;
							}else{
								lock(this._sync) {
									this._assoc.Add(key, assoc);
								}
							}
						}
					}
				}
				lock(assoc.sync) {
					if(assoc.removed) {
						continue;
					}else{
						FindCreateContextLocked(assoc);
						if(assoc.cli == null && assoc.srv == null) {
							_DeleteAssociation(assoc);
							assoc = null;
						}
						return assoc;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Counts contexts rather than associations, so one association can add two.
		/// </summary>
		public int CountHandshaking() {
			int cnt = 0;
			List<DxComDtlsAssociation> alist;
			lock(this._sync) {
				alist = new List<DxComDtlsAssociation>(this._assoc.Values);
			}
			foreach(var a in alist) {
				lock(a.sync) {
					if(a.cli != null && a.cli.IsHandshaking) {
						++cnt;
					}
					if(a.srv != null && a.srv.IsHandshaking) {
						++cnt;
					}
				}
			}
			return cnt;
		}

		/// <summary>
		/// Retransmits on a snapshot, outside _sync.
		/// </summary>
		public void RetransmitAll() {				//for unit test purposes
			List<DxComDtlsAssociation> alist;
			lock(this._sync) {
				alist = new List<DxComDtlsAssociation>(this._assoc.Values);
			}
			foreach(var a in alist) {
				a.Retransmit(true, true);
			}
		}

		public const int DtlsMtuMinimum = 440;
		/// <summary>
		/// Example: Mtu 1500 gives 1372.
		/// </summary>
		public int DtlsMtu {
			get {
				return Mtu - 128;
			}
		}
	}

	partial class ApiException : Exception {
		public int ErrorCode;
		const string libc_so_6 = "libc.so.6";
		[System.Runtime.InteropServices.DllImport(libc_so_6, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		private static extern IntPtr strerror(int errno);
		public ApiException(int errorcode) : base(StrError(errorcode)) {
			this.ErrorCode = errorcode;
		}
		public ApiException() : this(System.Runtime.InteropServices.Marshal.GetLastWin32Error()) {
		}
	}

	public static class PosixCapabilities {
		private const string libcap_so = "libcap.so.2";

		[System.Runtime.InteropServices.DllImport(libcap_so, SetLastError = true)]
		public static extern int cap_free(IntPtr cap);
		[System.Runtime.InteropServices.DllImport(libcap_so, SetLastError = true)]
		public static extern IntPtr cap_get_proc();
		[System.Runtime.InteropServices.DllImport(libcap_so, SetLastError = true)]
		public static extern int cap_set_proc(IntPtr cap);
		[System.Runtime.InteropServices.DllImport(libcap_so, CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
		public static extern IntPtr cap_from_text(string text);

		/// <summary>
		/// Parses the capability text and applies it to the current process. The exception is built
		/// before cap_free so the errno from cap_set_proc is read before another call can replace
		/// it.
		/// </summary>
		public static void ApplyToProcess(string capstr) {
			var v = cap_from_text(capstr);
			if(v == IntPtr.Zero) {
				throw new ApiException();
			}
			if(cap_set_proc(v) != 0) {
				var ex = new ApiException();
				cap_free(v);
				throw ex;
			}
			cap_free(v);
		}
	}

	/// <summary>
	/// Plain holder for a NAT test result: failure state, detected NAT type and local address.
	/// </summary>
	public class DxNatTesterState {
		public DxNatTesterFailureState fault;
		public DxNatTesterNatType state;
		public IPEndPoint local_addr;
		public DxNatTesterState(DxNatTesterFailureState fault, DxNatTesterNatType state, IPEndPoint local_addr) {
			this.fault = fault;
			this.state = state;
			this.local_addr = local_addr;
		}
	}
}
