using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace ObtaLio
{
	// TLS (over TCP) and DTLS (over DxCom datagrams) security context on the OpenSSL bindings of
	// OpenSSL.cs.  The SSL object reads and writes through an in-memory BIO whose callbacks are
	// this class: ciphertext handed to SubmitReceivedData is queued and read by OpenSSL, and each
	// record OpenSSL writes goes out through SendData (one DTLS record per datagram).
	public class DxComSecurityContext : IDisposable
	{
		public class TlsOptions
		{
			string _options;
			public TlsOptions(string options) { _options = options; }
			public bool ContentEquals(TlsOptions other) { return other != null && _options == other._options; }
		}

		// An SSL_CTX for one role (client or server, TLS or DTLS) holding the local certificate and key.
		public class Credential : IDisposable
		{
			internal IntPtr _ctx;
			internal bool _dtls;
			X509Certificate2 _cert;
			bool _server;
			TlsOptions _options;

			public Credential(X509Certificate2 cert, bool server, bool dtls, TlsOptions options)
			{
				_cert = cert;
				_server = server;
				_dtls = dtls;
				_options = options ?? new TlsOptions(null);
				AsyncHandshake = true;
				IntPtr method = dtls
					? (server ? (OpenSSL.DTLS_server_method ?? OpenSSL.DTLSv1_server_method)() : (OpenSSL.DTLS_client_method ?? OpenSSL.DTLSv1_client_method)())
					: (server ? OpenSSL.TLS_server_method() : OpenSSL.TLSv1_2_client_method());
				_ctx = OpenSSL.SSL_CTX_new(method);
				if (_ctx == IntPtr.Zero)
					throw new DxComSecurityException("SSL_CTX_new failed: " + LastErrors());
				try {
					if (cert != null) UseCertificate(cert);
					OpenSSL.SSL_CTX_set_verify(_ctx, OpenSSL.SSL_VERIFY_PEER, null);
					OpenSSL.SSL_CTX_set_cert_verify_callback(_ctx, _verify_cb, IntPtr.Zero);
					if (dtls && server) {
						OpenSSL.SSL_CTX_set_options(_ctx, OpenSSL.SSL_OP_COOKIE_EXCHANGE);
						OpenSSL.SSL_CTX_set_cookie_generate_cb(_ctx, _cookie_gen_cb);
						OpenSSL.SSL_CTX_set_cookie_verify_cb(_ctx, _cookie_verify_cb);
					}
				}
				catch {
					Dispose();
					throw;
				}
			}

			void UseCertificate(X509Certificate2 cert)
			{
				byte[] der = cert.RawData;
				IntPtr p = Marshal.AllocHGlobal(der.Length);
				Marshal.Copy(der, 0, p, der.Length);
				int rc = OpenSSL.SSL_CTX_use_certificate_ASN1(_ctx, der.Length, p);
				Marshal.FreeHGlobal(p);
				if (rc != 1)
					throw new DxComSecurityException("Certificate not accepted: " + LastErrors());
				AsymmetricAlgorithm key = cert.GetRSAPrivateKey();
				if (key == null) key = cert.GetECDsaPrivateKey();
				if (key == null)
					throw new DxComSecurityException("Certificate has no private key");
				IntPtr pkey = LoadPrivateKey(key);
				rc = OpenSSL.SSL_CTX_use_PrivateKey(_ctx, pkey);
				OpenSSL.EVP_PKEY_free(pkey);
				if (rc != 1)
					throw new DxComSecurityException("Private key not accepted: " + LastErrors());
			}

			public X509Certificate2 Certificate { get { return _cert; } }
			public bool Server { get { return _server; } }
			// Kept for the callers that switch it off; the handshake always runs on the caller's thread.
			public bool AsyncHandshake { get; set; }
			public TlsOptions TlsOptions { get { return _options; } }

			// Contexts made from this credential hold their own reference to the SSL_CTX.
			public void Dispose()
			{
				IntPtr ctx = Interlocked.Exchange(ref _ctx, IntPtr.Zero);
				if (ctx != IntPtr.Zero) OpenSSL.SSL_CTX_free(ctx);
			}
		}

		public delegate void SendDataFunction(DxComSecurityContext context, byte[] data);
		public delegate byte[] SendDecoratorFunction(DxComSecurityContext context, IntPtr buf, int len);
		public delegate void DataReceivedFunction(DxComSecurityContext context, byte[] buf, int offset, int len);
		public delegate bool ValidateRemoteCertFunction(DxComSecurityContext context, X509Certificate2 cert, X509Chain chain);
		public delegate void StateChangedFunction(DxComSecurityContext context, bool was_active);
		public delegate void DtlsNewFlightFunction(DxComSecurityContext context);

		public SendDataFunction SendData;
		public SendDecoratorFunction SendDecorator;
		public DataReceivedFunction DataReceived;
		public ValidateRemoteCertFunction ValidateRemoteCert;
		public event StateChangedFunction StateChanged;
		public event DtlsNewFlightFunction DtlsNewFlight;
		public byte[] DtlsCookieData;
		public bool RequestClientAuth;

		// Largest DTLS record handed to one datagram (the DtlsMtu of a 1500 byte link).
		const int DtlsLinkMtu = 1372;
		const int BIO_CTRL_PENDING = 10;

		static readonly ConcurrentDictionary<IntPtr, DxComSecurityContext> _contexts = new ConcurrentDictionary<IntPtr, DxComSecurityContext>(); // by SSL* and BIO*
		static readonly byte[] _cookie_secret = RandomNumberGenerator.GetBytes(32);
		static readonly OpenSSL.brw_func _bio_write = BioWrite, _bio_read = BioRead;
		static readonly OpenSSL.bctrl_func _bio_ctrl = BioCtrl;
		static readonly OpenSSL.app_verify_callback _verify_cb = VerifyCertificate;
		static readonly OpenSSL.app_gen_cookie_callback _cookie_gen_cb = GenerateCookie;
		static readonly OpenSSL.app_verify_cookie_callback _cookie_verify_cb = VerifyCookie;
		static IntPtr _bio_method;

		readonly object _lock = new object();
		readonly Credential _cred;
		IntPtr _ssl, _bio;
		readonly Queue<byte[]> _rx = new Queue<byte[]>();
		int _rx_pos;
		readonly List<byte[]> _flight = new List<byte[]>();
		bool _flight_done;
		readonly byte[] _rbuf = new byte[16384];
		volatile bool _started, _active, _valid = true, _rejected, _cookie_ok;
		X509Certificate2 _remote_cert;
		string _error;

		public DxComSecurityContext(Credential cred)
		{
			_cred = cred;
			_ssl = OpenSSL.SSL_new(cred._ctx);
			if (_ssl == IntPtr.Zero)
				throw new DxComSecurityException("SSL_new failed: " + LastErrors());
			_bio = OpenSSL.BIO_new(BioMethod());
			OpenSSL.BIO_set_init(_bio, 1);
			OpenSSL.SSL_set_bio(_ssl, _bio, _bio);
			_contexts[_ssl] = this;
			_contexts[_bio] = this;
		}

		public bool IsActive { get { return _active && _valid; } }
		public bool IsValid { get { return _valid; } }
		public bool IsHandshaking { get { return _started && _valid && !_active; } }
		public bool IsServer { get { return _cred.Server; } }
		public bool IsServerCookieWaiting { get { return IsServer && _cred._dtls && IsHandshaking && !_cookie_ok; } }
		public bool IsRejected { get { return _rejected; } }
		public int MaximumMessageSize { get { return _cred._dtls ? DtlsLinkMtu - 100 : 16384; } }
		public X509Certificate2 LocalCertificate { get { return _cred.Certificate; } }
		public X509Certificate2 RemoteCertificate { get { return _remote_cert; } }
		public Credential LocalCredential { get { return _cred; } }
		public bool CompatibleOptions(TlsOptions options) { return _cred.TlsOptions.ContentEquals(options); }

		public string ConnectionDetails
		{
			get
			{
				lock (_lock) {
					if (!IsActive) return "Not connected";
					return Marshal.PtrToStringAnsi(OpenSSL.SSL_get_version(_ssl)) + " "
						+ Marshal.PtrToStringAnsi(OpenSSL.SSL_CIPHER_get_name(OpenSSL.SSL_get_current_cipher(_ssl)));
				}
			}
		}

		// A client sends its hello; a server waits for the client's.
		public void Start()
		{
			lock (_lock) {
				if (_started || _ssl == IntPtr.Zero) return;
				if (IsServer)
					OpenSSL.SSL_set_verify(_ssl, RequestClientAuth ? OpenSSL.SSL_VERIFY_PEER | OpenSSL.SSL_VERIFY_FAIL_IF_NO_PEER_CERT : OpenSSL.SSL_VERIFY_NONE, null);
				_started = true;
			}
			if (_cred._dtls) DtlsNewFlight?.Invoke(this);
			Run(null, 0, 0);
		}

		// Ciphertext from the network (for DTLS, one datagram).  Plaintext comes back through DataReceived.
		public void SubmitReceivedData(byte[] buf, int offset, int len)
		{
			// Whatever the handshake writes next answers this packet: a new flight.
			if (_cred._dtls && IsHandshaking) DtlsNewFlight?.Invoke(this);
			Run(buf, offset, len);
		}

		// Encrypts plaintext out through SendData.  False while the session is not active.
		public unsafe bool SubmitOutboundData(byte[] buf, int offset, int len)
		{
			bool failed = false;
			lock (_lock) {
				if (!IsActive) return false;
				if (len == 0) return true;
				int rc;
				fixed (byte* p = buf) rc = OpenSSL.SSL_write(_ssl, (IntPtr)(p + offset), len);
				if (rc != len) {
					Fail(OpenSSL.SSL_get_error(_ssl, rc));
					failed = true;
				}
			}
			if (failed) StateChanged?.Invoke(this, true);
			return !failed;
		}

		// Sends close_notify; the peer sees the session end.
		public void Disconnect()
		{
			lock (_lock) {
				if (_ssl != IntPtr.Zero && IsActive) OpenSSL.SSL_shutdown(_ssl);
			}
		}

		// Sends the last handshake flight again.
		public bool Retransmit()
		{
			lock (_lock) {
				if (!IsHandshaking || _flight.Count == 0) return false;
				foreach (var pkt in _flight) SendData?.Invoke(this, pkt);
				return true;
			}
		}

		public void WaitForActive(int timeout_msec)
		{
			lock (_lock) {
				long deadline = Environment.TickCount64 + timeout_msec;
				while (_valid && !_active) {
					long left = deadline - Environment.TickCount64;
					if (left <= 0) break;
					Monitor.Wait(_lock, (int)left);
				}
				if (!IsActive)
					throw new DxComSecurityException(_valid ? "TLS handshake timed out" : "TLS handshake failed: " + _error);
			}
		}

		public void Dispose()
		{
			bool was_active, was_valid;
			lock (_lock) {
				if (_ssl == IntPtr.Zero) return;
				was_active = IsActive;
				was_valid = _valid;
				_contexts.TryRemove(_ssl, out _);
				_contexts.TryRemove(_bio, out _);
				OpenSSL.SSL_free(_ssl); // frees the BIO too
				_ssl = _bio = IntPtr.Zero;
				_valid = false;
				Monitor.PulseAll(_lock);
			}
			if (was_valid) StateChanged?.Invoke(this, was_active);
		}

		// Queues received ciphertext, drives the handshake, reads out plaintext, then reports
		// state changes and data outside the lock.
		unsafe void Run(byte[] data, int offset, int len)
		{
			bool was_active, was_valid;
			var plain = new List<byte[]>();
			lock (_lock) {
				if (_ssl == IntPtr.Zero) return;
				if (data != null && len > 0) {
					var copy = new byte[len];
					Buffer.BlockCopy(data, offset, copy, 0, len);
					_rx.Enqueue(copy);
					_flight_done = true;
				}
				was_active = IsActive;
				was_valid = _valid;
				if (IsHandshaking) {
					int rc = IsServer ? OpenSSL.SSL_accept(_ssl) : OpenSSL.SSL_connect(_ssl);
					if (rc == 1) {
						_active = true;
						Monitor.PulseAll(_lock);
					}
					else {
						int err = OpenSSL.SSL_get_error(_ssl, rc);
						if (err != OpenSSL.SSL_ERROR_WANT_READ && err != OpenSSL.SSL_ERROR_WANT_WRITE) Fail(err);
					}
				}
				while (IsActive) {
					int n;
					fixed (byte* p = _rbuf) n = OpenSSL.SSL_read(_ssl, (IntPtr)p, _rbuf.Length);
					if (n > 0) {
						var chunk = new byte[n];
						Buffer.BlockCopy(_rbuf, 0, chunk, 0, n);
						plain.Add(chunk);
						continue;
					}
					int err = OpenSSL.SSL_get_error(_ssl, n);
					if (err != OpenSSL.SSL_ERROR_WANT_READ && err != OpenSSL.SSL_ERROR_WANT_WRITE) Fail(err);
					break;
				}
			}
			bool changed = was_active != IsActive || was_valid != _valid;
			if (changed && IsActive) StateChanged?.Invoke(this, was_active);
			foreach (var chunk in plain) DataReceived?.Invoke(this, chunk, 0, chunk.Length);
			if (changed && !IsActive) StateChanged?.Invoke(this, was_active);
		}

		// Called under _lock.
		void Fail(int ssl_error)
		{
			string errors = LastErrors();
			_error = _rejected ? "remote certificate rejected"
				: ssl_error == OpenSSL.SSL_ERROR_ZERO_RETURN ? "closed by peer"
				: String.Format("SSL error {0} {1}", ssl_error, errors);
			_valid = false;
			Monitor.PulseAll(_lock);
		}

		static string LastErrors()
		{
			var sb = new StringBuilder();
			int flags = 0;
			int e;
			while ((e = OpenSSL.ERR_get_error_line_data(out _, out _, out _, ref flags)) != 0) {
				var s = new StringBuilder(256);
				OpenSSL.ERR_error_string_n(e, s, s.Capacity);
				sb.Append(sb.Length > 0 ? "; " : "").Append(s);
			}
			return sb.ToString();
		}

		static IntPtr BioMethod()
		{
			lock (_contexts) {
				if (_bio_method == IntPtr.Zero) {
					IntPtr m = OpenSSL.BIO_meth_new(0x0400 | OpenSSL.ERR_LIB_OBTALIO, "dxcom"); // BIO_TYPE_SOURCE_SINK
					OpenSSL.BIO_meth_set_write(m, Marshal.GetFunctionPointerForDelegate(_bio_write));
					OpenSSL.BIO_meth_set_read(m, Marshal.GetFunctionPointerForDelegate(_bio_read));
					OpenSSL.BIO_meth_set_ctrl(m, Marshal.GetFunctionPointerForDelegate(_bio_ctrl));
					_bio_method = m;
				}
				return _bio_method;
			}
		}

		// OpenSSL writes a record: out through SendData (called under the context's lock).
		static int BioWrite(IntPtr bio, IntPtr buf, int len)
		{
			try {
				DxComSecurityContext cx;
				if (!_contexts.TryGetValue(bio, out cx)) return -1;
				byte[] pkt;
				if (cx.SendDecorator != null) pkt = cx.SendDecorator(cx, buf, len);
				else {
					pkt = new byte[len];
					Marshal.Copy(buf, pkt, 0, len);
				}
				if (cx._flight_done) {
					cx._flight.Clear();
					cx._flight_done = false;
				}
				if (cx.IsHandshaking) cx._flight.Add(pkt);
				cx.SendData?.Invoke(cx, pkt);
				return len;
			}
			catch {
				return -1;
			}
		}

		// OpenSSL reads: from the queue of received ciphertext; a DTLS read takes one whole datagram.
		static int BioRead(IntPtr bio, IntPtr buf, int len)
		{
			try {
				DxComSecurityContext cx;
				if (!_contexts.TryGetValue(bio, out cx)) return -1;
				OpenSSL.BIO_clear_flags(bio, OpenSSL.BIO_FLAGS_RWS | OpenSSL.BIO_FLAGS_SHOULD_RETRY);
				if (cx._rx.Count == 0) {
					OpenSSL.BIO_set_flags(bio, OpenSSL.BIO_FLAGS_READ | OpenSSL.BIO_FLAGS_SHOULD_RETRY);
					return -1;
				}
				byte[] c = cx._rx.Peek();
				int n = Math.Min(len, c.Length - cx._rx_pos);
				Marshal.Copy(c, cx._rx_pos, buf, n);
				cx._rx_pos += n;
				if (cx._cred._dtls || cx._rx_pos >= c.Length) {
					cx._rx.Dequeue();
					cx._rx_pos = 0;
				}
				return n;
			}
			catch {
				return -1;
			}
		}

		static IntPtr BioCtrl(IntPtr bio, int cmd, int larg, IntPtr parg)
		{
			switch (cmd) {
			case OpenSSL.BIO_CTRL_FLUSH:
				return (IntPtr)1;
			case OpenSSL.BIO_CTRL_DGRAM_QUERY_MTU:
			case OpenSSL.BIO_CTRL_DGRAM_GET_MTU:
			case OpenSSL.BIO_CTRL_DGRAM_GET_FALLBACK_MTU:
				return (IntPtr)DtlsLinkMtu;
			case OpenSSL.BIO_CTRL_DGRAM_SET_MTU:
				return (IntPtr)larg;
			case BIO_CTRL_PENDING:
				DxComSecurityContext cx;
				return (IntPtr)(_contexts.TryGetValue(bio, out cx) && cx._rx.Count > 0 ? cx._rx.Peek().Length - cx._rx_pos : 0);
			default:
				return IntPtr.Zero;
			}
		}

		// Replaces OpenSSL's chain check: the remote certificate goes to ValidateRemoteCert.
		static int VerifyCertificate(IntPtr store, IntPtr arg)
		{
			try {
				IntPtr ssl = OpenSSL.X509_STORE_CTX_get_ex_data(store, OpenSSL.SSL_get_ex_data_X509_STORE_CTX_idx());
				DxComSecurityContext cx;
				if (!_contexts.TryGetValue(ssl, out cx)) return 0;
				IntPtr x = OpenSSL.X509_STORE_CTX_get0_cert != null ? OpenSSL.X509_STORE_CTX_get0_cert(store) : OpenSSL.X509_STORE_CTX_get_cert(store);
				var cert = ToCertificate(x);
				bool ok;
				using (var chain = new X509Chain()) {
					chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
					chain.Build(cert);
					cx._remote_cert = cert;
					ok = cx.ValidateRemoteCert != null && cx.ValidateRemoteCert(cx, cert, chain);
				}
				cx._rejected = !ok;
				return ok ? 1 : 0;
			}
			catch {
				return 0;
			}
		}

		// DTLS cookie: HMAC of the association's addresses (DtlsCookieData) under a per-process secret.
		byte[] Cookie()
		{
			return HMACSHA256.HashData(_cookie_secret, DtlsCookieData ?? Array.Empty<byte>());
		}

		static int GenerateCookie(IntPtr ssl, IntPtr cookie_buf, ref int cookie_len)
		{
			DxComSecurityContext cx;
			if (!_contexts.TryGetValue(ssl, out cx)) return 0;
			byte[] c = cx.Cookie();
			Marshal.Copy(c, 0, cookie_buf, c.Length);
			cookie_len = c.Length;
			return 1;
		}

		static int VerifyCookie(IntPtr ssl, IntPtr cookie_buf, int cookie_len)
		{
			DxComSecurityContext cx;
			if (!_contexts.TryGetValue(ssl, out cx) || cookie_len != 32) return 0;
			var got = new byte[cookie_len];
			Marshal.Copy(cookie_buf, got, 0, cookie_len);
			if (!CryptographicOperations.FixedTimeEquals(got, cx.Cookie())) return 0;
			cx._cookie_ok = true;
			return 1;
		}

		static X509Certificate2 ToCertificate(IntPtr x509)
		{
			IntPtr p = IntPtr.Zero;
			int n = OpenSSL.i2d_X509(x509, ref p);
			if (n <= 0) throw new DxComSecurityException("i2d_X509 failed: " + LastErrors());
			var der = new byte[n];
			Marshal.Copy(p, der, 0, n);
			OpenSSL.CRYPTO_free(p);
			return X509CertificateLoader.LoadCertificate(der);
		}

		// An EVP_PKEY from a .NET key (through its PKCS#8 encoding).  Free with EVP_PKEY_free.
		static IntPtr LoadPrivateKey(AsymmetricAlgorithm key)
		{
			byte[] p8 = key.ExportPkcs8PrivateKey();
			IntPtr mem = Marshal.AllocHGlobal(p8.Length);
			Marshal.Copy(p8, 0, mem, p8.Length);
			Array.Clear(p8);
			IntPtr bio = OpenSSL.BIO_new_mem_buf(mem, p8.Length);
			IntPtr inf = OpenSSL.d2i_PKCS8_PRIV_KEY_INFO_bio(bio, IntPtr.Zero);
			IntPtr pkey = inf == IntPtr.Zero ? IntPtr.Zero : OpenSSL.EVP_PKCS82PKEY(inf);
			if (inf != IntPtr.Zero) OpenSSL.PKCS8_PRIV_KEY_INFO_free(inf);
			OpenSSL.BIO_free_all(bio);
			Marshal.Copy(p8, 0, mem, p8.Length); // p8 is cleared: wipes the native copy
			Marshal.FreeHGlobal(mem);
			if (pkey == IntPtr.Zero)
				throw new DxComSecurityException("Private key not readable: " + LastErrors());
			return pkey;
		}

		// Self-signed identity certificate (O=issuer, CN=name, SHA-256, ten years) for key.
		public static X509Certificate2 CreateSelfSignedCertificate(string issuer, string name, RSA key)
		{
			IntPtr pkey = LoadPrivateKey(key);
			IntPtr x = OpenSSL.X509_new();
			try {
				OpenSSL.X509_set_version(x, 2);
				OpenSSL.ASN1_INTEGER_set(OpenSSL.X509_get_serialNumber(x), RandomNumberGenerator.GetInt32(1, int.MaxValue));
				OpenSSL.X509_gmtime_adj(OpenSSL.X509_get_notBefore(x), 0);
				OpenSSL.X509_gmtime_adj(OpenSSL.X509_get_notAfter(x), 3650 * 86400);
				IntPtr subject = OpenSSL.X509_get_subject_name(x);
				OpenSSL.X509_NAME_add_entry_by_txt(subject, "O", OpenSSL.MBSTRING_UTF8, Encoding.UTF8.GetBytes(issuer + "\0"), -1, -1, 0);
				OpenSSL.X509_NAME_add_entry_by_txt(subject, "CN", OpenSSL.MBSTRING_UTF8, Encoding.UTF8.GetBytes(name + "\0"), -1, -1, 0);
				OpenSSL.X509_set_issuer_name(x, subject);
				OpenSSL.X509_set_pubkey(x, pkey);
				if (OpenSSL.X509_sign(x, pkey, OpenSSL.EVP_sha256()) <= 0)
					throw new DxComSecurityException("X509_sign failed: " + LastErrors());
				using (var cert = ToCertificate(x))
					return cert.CopyWithPrivateKey(key);
			}
			finally {
				OpenSSL.X509_free(x);
				OpenSSL.EVP_PKEY_free(pkey);
			}
		}

		// The pin of a certificate's key (the cluster configuration's pubkey_hash): SHA-256 of its SubjectPublicKeyInfo.
		public static byte[] GetPublicKeyHash(X509Certificate2 cert)
		{
			return SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo());
		}

		[System.Runtime.InteropServices.DllImport("libc.so.6")]
		internal static extern int setenv(string name, string value, int overwrite);
	}
}
