/*
 * Manages one DTLS peer association, keyed by remote address and channel, on a DxComDtlsEndpoint.
 * It holds up to one client and one server security context, picks one of them as the primary
 * context that carries outbound messages, and paces and retransmits handshake flights for both.
 * Outbound data goes from Submit, SubmitPipePacket or SubmitEncapPacket to
 * primary.SubmitOutboundData. The context then hands records to the SendDecorator and SendData
 * delegates wired in CreateContext, which end at ep.SubmitDtlsPacket. Context events (new flight,
 * state change, certificate check, decrypted data) come back through those delegates.
 * Per-association state is guarded by sync, handshake flights by a static lock, and a static LRU
 * list of server-side associations by _lru_sync; subclass callbacks run outside sync.
 */
using ObtaLio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ObtaLio
{
	public class DxComDtlsAssociation
	{
		/// <summary>
        /// This object is used to serialize access to the object.
        /// </summary>
		internal object sync;
		/// <summary>
		/// The endpoint that contains this association.
		/// </summary>
		protected DxComDtlsEndpoint ep;
		/// <summary>
		/// The alternative private certificates to the ones assigned to the endpoint, if any.
		/// </summary>
		AltCertState alt_cert;
		/// <summary>
		/// Secondary private certificates, if configured.
		/// </summary>
		class AltCertState
		{
			/// <summary>
			/// Used by CreateContext in place of the endpoint's client credential when set;
			/// srv_cred plays the same role for server contexts.
			/// </summary>
			public DxComSecurityContext.Credential cli_cred;
			public DxComSecurityContext.Credential srv_cred;
		}
		/// <summary>
		/// Remote connection identifier.
		/// </summary>
		internal AssocKey remote;
		/// <summary>
		/// Dictionary key for an association: equality requires both an equal IPEndPoint and the
		/// same channel byte.
		/// </summary>
		internal struct AssocKey
		{
			public IPEndPoint ep;
			public byte channel;
			public AssocKey(IPEndPoint ep, int channel)
			{
				this.ep = ep;
				// The channel is truncated to a byte, and Channel documents it as 0 to 3, so it
				// fits in the flag bits built in ContextRawSendData.
				this.channel = (byte)channel;
			}
			public override bool Equals(Object obj)
			{
				return (obj is AssocKey && ((AssocKey)obj).ep.Equals(ep) && ((AssocKey)obj).channel == channel);
			}
			public override int GetHashCode()
			{
				// Channel values 0 to 3 only flip the low two bits of the endpoint hash, so the
				// same address on different channels usually lands in different buckets.
				return ep.GetHashCode() ^ channel;
			}
			public override string ToString()
			{
				return String.Format("{0}|{1}", ep, channel);
			}
		}
		/// <summary>
		/// The maximum packet payload size accepted by both endpoints.
		/// </summary>
		int mtu;
		/// <summary>
		/// True if removed from the endpoint list.
		/// </summary>
		internal bool removed = false;
		/// <summary>
		/// The primary security context, either client or server, or null if unconnected.
		/// </summary>
		internal DxComSecurityContext primary;
		/// <summary>
		/// Counter incremented each time we send messages via the primary context, but
		/// reset to zero if we receive any response.
		/// </summary>
		internal int primary_responses_lost = 0;
		/// <summary>
		/// The temporary server security context, in nonactive state, or null if not active.
		/// </summary>
		internal DxComSecurityContext srv;
		/// <summary>
		/// The retransmission timer for the active server handshake.
		/// </summary>
		internal DxComEventHandler.TimerEntry srv_retransmit_timer;
		/// <summary>
		/// Retransmission count and handshake flight count for the server context; both are reset
		/// to zero by SrvStopRetransmit.
		/// </summary>
		internal int srv_retransmissions;
		internal int srv_flight_number;
		/// <summary>
		/// The temporary client security context, in nonactive state, or null if not active.
		/// </summary>
		internal DxComSecurityContext cli;
		/// <summary>
		/// The retransmission timer for the active client handshake.
		/// </summary>
		internal DxComEventHandler.TimerEntry cli_retransmit_timer;
		internal int cli_retransmissions;
		internal int cli_flight_number;
		/// <summary>
		/// The client flight number seen by the last Submit call, which lets Submit tell a fresh
		/// flight from one it should retransmit when ClientAutoRetransmit is false.
		/// </summary>
		internal int cli_flight_last_retransmit;
		/// <summary>
		/// The base retransmit timeout, in milliseconds.  Doubles with each attempt.
		/// </summary>
		const int retransmit_base_ms = 500;
		/// <summary>
		/// The maximum number of handshake retransmit attempts.
		/// </summary>
		const int retransmit_max = 5;
		/// <summary>
		/// The next association in the LRU chain.
		/// </summary>
		DxComDtlsAssociation lru_next;
		/// <summary>
		/// The previous association in the LRU chain.
		/// </summary>
		DxComDtlsAssociation lru_prev;
		/// <summary>
		/// The number of non-retransmission packets that have been received by this
		/// association.  May not be accurate.
		/// </summary>
		public uint PacketsReceived = 0;
		/// <summary>
		/// True if the remote certificate of a connection attempt was rejected.
		/// </summary>
		public bool CertificateRejected = false;
		/// <summary>
		/// True if the client context should automatically retransmit data.
		/// </summary>
		public bool ClientAutoRetransmit;

		/// <summary>
        /// The datagram endpoint that contains this association.
        /// </summary>
		public DxComDtlsEndpoint Endpoint
		{
			get
			{
				return this.ep;
			}
		}

		/// <summary>
		/// The remote IP address and port number for the association.
		/// </summary>
		public IPEndPoint RemoteAddress
		{
			get
			{
				return remote.ep;
			}
		}

		/// <summary>
        /// A text description of the security protocol and algorithms being used for the
        /// association.
        /// </summary>
		public string ProtocolDetails
		{
			get
			{
				var sec = primary;
				return sec == null ? "Not Associated" : sec.ConnectionDetails;
			}
		}

		/// <summary>
        /// The channel number assigned to this association, 0 to 3.  Set by the DtlsEndpoint
        /// class.
        /// </summary>
		public byte Channel
		{
			get
			{
				return remote.channel;
			}
		}

		/// <summary>
		/// The remote endpoint's certificate.
		/// </summary>
		public X509Certificate2 RemoteCertificate
		{
			get
			{
				lock (sync)
				{
					if (primary != null)
					{
						return primary.RemoteCertificate;
					}
				}
				return null;
			}
		}

		/// <summary>
        /// True if the association has been established and is sending/receiving data.
        /// </summary>
		public bool IsActive
		{
			get
			{
				lock (sync)
				{
					return (primary != null && primary.IsActive);
				}
			}
		}

		/// <summary>
		/// True if this association has been removed from its endpoint's association list and
		/// cannot be used for sending any more.
		/// </summary>
		public bool IsRemoved
		{
			get
			{
				return removed;
			}
		}

		/// <summary>
		/// The SSL security context for the association.
		/// </summary>
		public DxComSecurityContext Context
		{
			get
			{
				lock (sync)
				{
					return primary;
				}
			}
		}

		/// <summary>
		/// The maximum packet payload size accepted by both endpoints.
		/// </summary>
		public int Mtu
		{
			get
			{
				return mtu;
			}
		}

		/// <summary>
		/// The secondary client certificate being used for the security context, or null if the
		/// endpoint default is being used.
		/// </summary>
		public X509Certificate2 PrivateCert
		{
			get
			{
				lock (sync)
				{
					if (alt_cert != null && alt_cert.cli_cred != null)
					{
						return alt_cert.cli_cred.Certificate;
					}
				}
				return null;
			}
		}

		/// <summary>
        /// An overridable callback function triggered when the object has been removed from
        /// the endpoint's state dictionary.
        /// </summary>
		protected virtual void Removed()
		{
		}

		/// <summary>
        /// An overridable callback function triggered during the DTLS handshake to decide
        /// whether to accept a remote certificate.
        /// </summary>
		protected virtual bool ValidateCertificate(X509Certificate2 cert, X509Chain chain, bool client)
        {
            return false;
        }

		/// <summary>
        /// An overridable callback function triggered when the association's state has
        /// changed.
        /// </summary>
		protected virtual void StateChanged(bool deactivated_context)
		{
		}

		/// <summary>
        /// An overridable callback function triggered when a Status() packet is received.
        /// </summary>
		protected virtual void StatusHandler(DxComMessage msg, bool from_server_assoc)
		{
		}

		/// <summary>
        /// An overridable callback function triggered when Pipe packet data is received.
        /// </summary>
		protected virtual void PipeDataHandler(byte[] buf, int offset, int len)
		{
		}

		protected virtual void Pipe2DataHandler(byte[] buf, int offset, int len)
		{
		}

		/// <summary>
		/// Sends msg over the primary context and returns true only when the primary is active and
		/// SubmitOutboundData accepts it. Otherwise it drives the client handshake and returns
		/// false. The loop repeats only when a context was picked for reset and has been disposed,
		/// so the next pass sees the cleared slot.
		/// </summary>
		public bool Submit(DxComMessage msg, bool create_client = true, int max_unresponded = 0)
		{
            while (true)
            {
                DxComSecurityContext to_kill = null;
                DxComSecurityContext to_reset = null;
                lock (sync)
                {
                    if (removed)
                    {
                        return false;
                    }
                    if (primary != null && primary.IsActive)
                    {
                        // With max_unresponded at 3, a fourth send without any reply raises
                        // primary_responses_lost to 4 and skips the send. ContextDataReceived
                        // resets the counter when data arrives on the primary.
                        if (max_unresponded <= 0 ||
                            ++primary_responses_lost <= max_unresponded)
                        {
                            /* Intercept callback. */
                            byte[] encapdata = msg.EncodeEncapsulatedDatagram();
                            DxComDtlsEndpoint.EncapPacketInterceptDelegate encap_intercept = ep.EncapPacketIntercept;
                            if (encap_intercept != null)
                            {
                                try
                                {
                                    // The intercept sees the datagram without its two header
                                    // bytes, starting at index 2.
                                    encap_intercept(ep.LocalEndPoint, RemoteAddress, msg.Type, encapdata, 2, encapdata.Length - 2);
                                }
                                catch (Exception e)
                                {
                                    if (DxComEndpoint.UnhandledExceptionHandler != null)
                                    {
                                        DxComEndpoint.UnhandledExceptionHandler(e);
                                    }
                                }
                            }
                            return primary.SubmitOutboundData(encapdata, 0, encapdata.Length);
                        }
                        // The primary is disposed after the lock is released, and the client
                        // handshake steps below still run on this pass.
                        to_kill = primary;
                    }
                    if (cli != null)
                    {
                        // Without auto retransmit, each Submit call acts as the retransmit tick.
                        // The first call after a new flight only records the flight number. Later
                        // calls for the same flight resend it, and once more than five resends
                        // have failed past the first flight, the client context is reset.
                        if (cli.IsHandshaking && !ClientAutoRetransmit)
                        {
                            if (cli_flight_number != cli_flight_last_retransmit)
                            {
                                cli_flight_last_retransmit = cli_flight_number;
                            }
                            else if (cli_retransmissions > retransmit_max && cli_flight_number > 1)
                            {
                                to_reset = cli;
                            }
                            else
                            {
                                cli_retransmissions += 1;
                                if (_cli_df != null)
                                {
                                    _cli_df.Retransmit();
                                }
                                else
                                {
                                    cli.Retransmit();
                                }
                            }
                        }
                    }
                    else if (create_client)
                    {
                        // With no client context, the endpoint finds or creates one. A server
                        // context that is still waiting for its cookie is disposed so that the
                        // next pass can start over.
                        var tmpcli = this.ep.FindCreateContextLocked(this);
                        if (tmpcli.IsServer && tmpcli.IsServerCookieWaiting)
                        {
                            to_reset = tmpcli;
                        }
                    }
                }
                // Disposal happens outside sync, matching Invalidate and the other teardown
                // methods.
                if (to_kill != null)
                {
                    to_kill.Dispose();
                }
                if (to_reset == null)
                {
                    break;
                }
                // After the reset, the loop runs again, so Submit can create or drive a fresh
                // client context in the same call.
                to_reset.Dispose();
            }
            return false;
        }

		/// <summary>
		/// Sends raw Pipe payload bytes over an active primary context, adding the two-byte
		/// encapsulation header. Returns false when removed, when not active, or when
		/// SubmitOutboundData throws.
		/// </summary>
		public bool SubmitPipePacket(byte[] buffer, int offset, int length, byte flags)
		{
			lock (sync)
			{
				if (removed)
				{
					return false;
				}
				if (primary == null || !primary.IsActive)
				{
					return false;
				}
				// With at least two bytes before the payload, the header is written in place into
				// the caller's buffer. With offset 5, for example, the header goes to bytes 3 and
				// 4 and no copy is made.
				if (offset >= 2)
				{
					offset -= 2;
				}
				else
				{
					// Otherwise the payload is copied into a new buffer two bytes longer, so the
					// header fits at index 0.
					byte[] newbuf = new byte[length + 2];
					Array.Copy(buffer, offset, newbuf, 2, length);
					buffer = newbuf;
					offset = 0;
				}
				DxComMessage.EncodeEncapsulatedDatagramHeader(buffer, offset, DxComMessageType.Pipe, length, flags);
				try
				{
					return primary.SubmitOutboundData(buffer, offset, length + 2);
				}
				catch { }
				return false;
			}
		}

		/// <summary>
		/// Sends an already encapsulated packet whose header starts at index 0 of buffer, under the
		/// same checks as SubmitPipePacket.
		/// </summary>
		public bool SubmitEncapPacket(byte[] buffer, int length)
		{
			lock (sync)
			{
				if (removed)
				{
					return false;
				}
				if (primary == null || !primary.IsActive)
				{
					return false;
				}

				/* Intercept callback. */
				DxComDtlsEndpoint.EncapPacketInterceptDelegate encap_intercept = ep.EncapPacketIntercept;
				if (encap_intercept != null)
				{
					try
					{
						// The first header byte is read as the message type, and the intercept
						// again skips the two header bytes.
						encap_intercept(ep.LocalEndPoint, RemoteAddress, (DxComMessageType)buffer[0], buffer, 2, length - 2);
					}
					catch (Exception e)
					{
						if (DxComEndpoint.UnhandledExceptionHandler != null)
						{
							DxComEndpoint.UnhandledExceptionHandler(e);
						}
					}
				}
				try
				{
					return primary.SubmitOutboundData(buffer, 0, length);
				}
				catch { }
				return false;
			}
		}

		/// <summary>
		/// The MTU starts at the endpoint's DTLS MTU and is changed later by SetPrimaryLocked.
		/// </summary>
		public DxComDtlsAssociation(DxComDtlsEndpoint mgr, IPEndPoint remote_endpoint, int channel)
		{
			this.sync = new Object();
			this.ep = mgr;
			this.remote = new AssocKey(remote_endpoint, (byte)channel);
			this.mtu = mgr.DtlsMtu;
			this.ClientAutoRetransmit = false;
		}

		/// <summary>
        /// Adds a private credential to the endpoint and association for establishing security
        /// contexts and destroys security contexts created with the current default.  If null
        /// it uses the endpoint defaults.  If the association does not have a primary context,
        /// then no secuity contexts will be destroyed.
        /// </summary>
		public void SetPrivateCertificate(X509Certificate2 cli_cert, X509Certificate2 srv_cert, string tls_options = null)
		{
			// Replaces the per-association client and server certificates. Only contexts whose
			// role's certificate changes are disposed, and passing both as null restores the
			// endpoint defaults.
			List<IDisposable> deferred_dispose;
			lock (sync)
			{

				X509Certificate2 cli_check = null;
				X509Certificate2 srv_check = null;
				if (alt_cert != null)
				{
					cli_check = alt_cert.cli_cred == null ? null : alt_cert.cli_cred.Certificate;
					srv_check = alt_cert.srv_cred == null ? null : alt_cert.srv_cred.Certificate;
				}
				// Calling again with the certificates already in use does nothing and leaves the
				// contexts untouched.
				if (cli_check == cli_cert && srv_check == srv_cert)
				{
					return;
				}
				deferred_dispose = new List<IDisposable>();
				if (alt_cert != null)
				{
					// A changed client certificate retires both the client context and its
					// credential; the server side is handled in the same way.
					if (cli_check != cli_cert)
					{
						deferred_dispose.Add(cli);
						deferred_dispose.Add(alt_cert.cli_cred);
						alt_cert.cli_cred = null;
					}
					if (srv_check != srv_cert)
					{
						deferred_dispose.Add(srv);
						deferred_dispose.Add(alt_cert.srv_cred);
						alt_cert.srv_cred = null;
					}
				}
				else
				{
					// With no alternate state yet, contexts built from the endpoint default are
					// disposed only for the roles that now get their own certificate.
					if (cli_cert != null)
					{
						deferred_dispose.Add(cli);
					}
					if (srv_cert != null)
					{
						deferred_dispose.Add(srv);
					}
				}
				if (tls_options == null)
				{
					tls_options = ep.TlsOptions;
				}
				if (cli_cert != null || srv_cert != null)
				{
					if (alt_cert == null)
					{
						alt_cert = new AltCertState();
					}
					if (cli_cert != null)
					{
						alt_cert.cli_cred = new DxComSecurityContext.Credential(cli_cert, false, true, new DxComSecurityContext.TlsOptions(tls_options));
					}
					if (srv_cert != null)
					{
						alt_cert.srv_cred = new DxComSecurityContext.Credential(srv_cert, true, true, new DxComSecurityContext.TlsOptions(tls_options));
					}
				}
				else
				{
					// With both certificates null, the alternate state is dropped, so
					// CreateContext falls back to the credential it is given.
					alt_cert = null;
				}
			}
			// Slots may hold null, such as an absent cli or srv context or a missing credential;
			// those entries are skipped.
			foreach (var dispose_me in deferred_dispose)
			{
				if (dispose_me != null)
				{
					dispose_me.Dispose();
				}
			}
		}

		/// <summary>
        /// Terminates all security contexts.
        /// </summary>
		public void Invalidate()
		{
			// Takes the client and server contexts under the lock and disposes them outside it.
			// The primary is always one of these two, so it goes as well.
			DxComSecurityContext n1, n2;
			lock (sync)
			{
				n1 = cli;
				n2 = srv;
			}
			if (n1 != null)
			{
				n1.Dispose();
			}
			if (n2 != null)
			{
				n2.Dispose();
			}
		}

		/// <summary>
		/// Gracefully disconnect security sessions for this association.
		/// This sends a shutdown notification to the remote peer,
		/// before tearing down the session.
		/// </summary>
		public void Disconnect()
		{
			DxComSecurityContext n1, n2;
			lock (sync)
			{
				n1 = cli;
				n2 = srv;
			}
			if (n1 != null)
			{
				n1.Disconnect();
			}
			if (n2 != null)
			{
				n2.Disconnect();
			}
		}

		/// <summary>
        /// Destroys the client or server security context.
        /// </summary>
		public void InvalidatePartial(bool server)
		{
			DxComSecurityContext n;
			lock (sync)
			{
				n = server ? srv : cli;
			}
			if (n != null)
			{
				n.Dispose();
			}
		}

		/// <summary>
        /// Destroys the primary security context.  If there is no primary context but there
        /// is an active client context, it destroys the client context.
        /// </summary>
		public void InvalidatePrimary(bool keep_unresponded_client = true)
		{
			DxComSecurityContext n = null;
			lock (sync)
			{
				n = (primary == null) ? cli : primary;
				// A client that is still handshaking with cli_flight_number at zero is spared when
				// keep_unresponded_client is set. CliStopRetransmit also resets that number to
				// zero.
				if (keep_unresponded_client && n != null && !n.IsServer && n.IsHandshaking && cli_flight_number == 0)
				{
					n = null;
				}
			}
			if (n != null)
			{
				n.Dispose();
			}
		}

		/// <summary>
		/// Runs when a context begins a new handshake flight, from its DtlsNewFlight event or from
		/// ContextStateChanged while sync is already held; the reentrant Monitor allows that nested
		/// lock. It routes the context's sends into a fresh delayed flight and arms retransmission.
		/// </summary>
		void ContextNewFlight(DxComSecurityContext context)
		{
			lock (sync)
			{
				if (removed || !context.IsHandshaking)
				{
					return;
				}
				if (context == srv)
				{
					ServerDelayedFlightSetup();
					// On the server's first flight, srv_retransmissions is set to retransmit_max,
					// so the timer's next increment passes the limit and RetransmitTimeout
					// disposes the server context. 500 times 32 is 16000 ms.
					if (srv_flight_number == 0)
					{
						srv_retransmissions = retransmit_max;
						SrvSetRetransmitTimer(retransmit_base_ms * 32);	/* Enough to completely destroy the server on the first retransmit */
					}
					else
					{
						// Later server flights restart the backoff from zero with a 500 ms first
						// timeout.
						srv_retransmissions = 0;
						SrvSetRetransmitTimer(retransmit_base_ms);
					}
					srv_flight_number += 1;
				}
				else if (context == cli)
				{
					// The client flight number always advances here, but the timer is armed only
					// with ClientAutoRetransmit; otherwise Submit calls act as the retransmit
					// ticks.
					ClientDelayedFlightSetup();
					if (ClientAutoRetransmit)
					{
						CliSetRetransmitTimer(retransmit_base_ms);
					}
					cli_flight_number += 1;
				}
			}
		}

		/// <summary>
		/// Orders byte by byte and then by length: [1,2] sorts before [1,3], and [1,2] sorts before
		/// [1,2,0].
		/// </summary>
		static int CompareByteArrays(byte[] a, byte[] b)
		{
			int min_len = a.Length;
			if (b.Length < min_len) min_len = b.Length;
			for (int offset = 0; offset < min_len; ++ offset)
			{
				int cmp = a[offset].CompareTo(b[offset]);
				if (cmp != 0) return cmp;
			}
			return a.Length.CompareTo(b.Length);
		}

		/// <summary>
		/// Asks the overridable ValidateCertificate first, outside the lock. On acceptance it stops
		/// client retransmission and, when the client and server contexts now hold different remote
		/// certificates, disposes the other one.
		/// </summary>
		bool ContextValidateCert(DxComSecurityContext context, X509Certificate2 cert, X509Chain chain)
		{
			var rv = ValidateCertificate(cert, chain, context.IsServer);
			if (rv)
			{
				DxComSecurityContext to_disconnect = null;
				lock (sync)
				{
					if (removed)
					{
						return false;
					}
					if (context == cli)
					{
						CliStopRetransmit();
					}
					else if (context == srv)
					{
					}
					else
					{
						// A context that is neither cli nor srv has been replaced, so it is
						// refused.
						return false;
					}
					// Thumbprints are compared as character sequences; a mismatch means the two
					// directions reached different peers.
					if (cli != null && srv != null && cli.RemoteCertificate != null && srv.RemoteCertificate != null && !cli.RemoteCertificate.Thumbprint.SequenceEqual(srv.RemoteCertificate.Thumbprint))
					{
						if (context == cli)
						{
							to_disconnect = srv;
						}
						else
						{
							to_disconnect = cli;
						}
					}
				}
				if (context == srv)
				{
					// An accepted server-side peer leaves the LRU list, so PruneLru no longer
					// considers this association.
					RemoveLru();
				}
				if (to_disconnect != null)
				{
					to_disconnect.Dispose();
				}
			}
			return rv;
		}

		/// <summary>
		/// Must be called with sync held. It resets the unanswered-send counter and recomputes the
		/// MTU.
		/// </summary>
		void SetPrimaryLocked(DxComSecurityContext context)
		{
			if (context != null)
			{
				ep.DebugLog("Setting {0} as primary context for {1}", context.IsServer ? "server" : "client", this);
			} else if (!IsRemoved)
			{
				ep.DebugLog("Removing primary context for {0}", this);
			}
			primary = context;
			primary_responses_lost = 0;
			int maxMsgSize = (context == null) ? -1 : context.MaximumMessageSize;
			// A context limit below 440, or no context (-1), falls back to the endpoint MTU; a
			// limit of 1200 would become the MTU.
			mtu = (maxMsgSize < 440) ? ep.DtlsMtu : maxMsgSize;
			// Wakes any thread waiting on sync, so waiters can recheck primary.
			Monitor.PulseAll(sync);
		}

		/// <summary>
		/// Handles every context state change in three cases: the context became invalid, became
		/// active, or is still handshaking. The Removed or StateChanged subclass callback runs
		/// after the lock is released.
		/// </summary>
		void ContextStateChanged(DxComSecurityContext context, bool was_active)
		{
			bool trigger_removed = false;
			bool trigger_state_changed = false;
			bool deactivated = false;
			lock (sync)
			{
                /* If we're dead, do nothing. */
                if (removed)
                {
                    return;
                }
				if (!context.IsValid)
				{
					deactivated = was_active;
					DxComSecurityContext other_context;
					if (context == srv)
					{
						ep.DebugLog("Invalidated server context for {0}", this);
						srv = null;
						SrvStopRetransmit();
						ServerDelayedFlightCleanup();
						RemoveLru();
						other_context = cli;
					}
					else if (context == cli)
					{
						ep.DebugLog("Invalidated client context for {0}", this);
						cli = null;
						CliStopRetransmit();
						ClientDelayedFlightCleanup();
						other_context = srv;
					}
					else
					{
                        return;  /* stale callback */
					}
					// Losing the last remaining context removes the whole association from the
					// endpoint, and Removed fires instead of StateChanged.
					if (other_context == null)
					{
						ep._DeleteAssociation(this);
						trigger_removed = true;
					}
					else if (context == primary)
					{
						trigger_state_changed = true;
						SetPrimaryLocked(other_context.IsActive ? other_context : null);
					}
                    // Rejection is sticky: once any context reports a rejected certificate, the
                    // flag stays true.
                    CertificateRejected |= context.IsRejected;
				}
				else if (context.IsActive)
				{
					if (context == cli)
					{
						CliStopRetransmit();
						// Marks the active context's flight as final, so later handshake records
						// go to its overflow list or are sent directly.
						ClientDelayedFlightLast();
					}
					else if (context == srv)
					{
						ServerDelayedFlightLast();
					}
					else
					{
                        return;  /* stale callback */
					}
					bool is_primary = false;
					// With only one context, or only one active, the newly active context takes
					// priority.
					if (cli == null || srv == null)
					{
						is_primary = true;
					}
					else if (!cli.IsActive || !srv.IsActive)
					{
						is_primary = (context == cli && !srv.IsActive) || (context == srv && !cli.IsActive);
					}
					else
					{
						/* If both sides are active, keep whichever one has the greater public key.  If
						 * the two sides have the same key, that means someone's trying to loopback
						 * connect the association, in which case it doesn't matter anyway. */
						int cmp = CompareByteArrays(context.RemoteCertificate.GetPublicKey(), context.LocalCertificate.GetPublicKey());
						// Both peers run this rule and pick the same connection. If our local key
						// is the greater one, cmp is below zero and our client wins. The peer sees
						// cmp above zero and keeps its server side, which is the other end of that
						// same connection.
						is_primary = ((context == cli && cmp < 0) || (context == srv && cmp > 0));
					}
					// An existing primary is replaced only when the new context wins; the first
					// active context always becomes primary.
					if (primary == null || (is_primary && primary != context))
					{
						trigger_state_changed = true;
						SetPrimaryLocked(context);
					}
					if (context == srv)
					{
						RemoveLru();
					}
				}
				else
				{
					deactivated = was_active;
                    // A context that is neither invalid nor active is handshaking again, so a new
                    // flight starts. If it was the primary, the other context takes over only if
                    // that one is active.
                    ContextNewFlight(context);
					if (context == srv)
					{
						if (context == primary)
						{
							trigger_state_changed = true;
							SetPrimaryLocked((cli != null && cli.IsActive) ? cli : null);
						}
					}
					else if (context == cli && context == primary)
					{
						trigger_state_changed = true;
						SetPrimaryLocked((srv != null && srv.IsActive) ? srv : null);
					}
				}
			}
			// Subclass callbacks run outside sync, and their exceptions go to the endpoint's
			// unhandled-exception handler.
			try
			{
				if (trigger_removed)
				{
					Removed();
				}
				else if (trigger_state_changed)
				{
					StateChanged(deactivated);
				}
			}
			catch (System.Exception e)
			{
				if (DxComEndpoint.UnhandledExceptionHandler != null)
				{
					DxComEndpoint.UnhandledExceptionHandler(e);
				}
			}
		}

		/// <summary>
		/// Copies the native record into a managed array starting at index 4, leaving four zeroed
		/// bytes in front of it.
		/// </summary>
		static byte[] ContextSendDecorator(DxComSecurityContext context, IntPtr buf, int len)
		{
			var xbuf = new byte[len + 4];
			Marshal.Copy(buf, xbuf, 4, len);
			return xbuf;
		}

		void ContextRawSendData(DxComSecurityContext context, byte[] xbuf)
		{
			try
			{
				// Flag byte: bit 0 is set for the server side, and the channel sits above it. A
				// server context on channel 3 gives 1 | 6 = 7. Socket errors are ignored.
				ep.SubmitDtlsPacket(xbuf, (byte)((context.IsServer ? 1 : 0) | (remote.channel << 1)), remote.ep);
			}
			catch (System.Net.Sockets.SocketException)
			{
			}
		}

		void DebugLogBadPacket(byte[] buf, int offset, int len)
		{
		}

		/// <summary>
		/// Receives decrypted records from a context, updates the retransmission state, decodes the
		/// encapsulated message and passes it to the matching virtual handler. Protocol errors are
		/// dropped, and other exceptions go to the unhandled-exception handler.
		/// </summary>
		void ContextDataReceived(DxComSecurityContext context, byte[] buf, int offset, int len)
		{
			try
			{
				lock (sync)
				{
					if (context == primary)
					{
						primary_responses_lost = 0;
					}
					// Data on the server side after a flight counts as the handshake's reply:
					// retransmission stops, and the retained server flight may then be discarded.
					if (context == srv && srv_flight_number > 0)
					{
						SrvStopRetransmit();
						ServerDelayedFlightDrop();
					}
				}
				DxComMessage.DecodeInfo msginfo;
				try
				{
					int mtype;
					// The buffer end is given as offset plus length, which is an absolute position
					// in buf.
					msginfo = DxComMessage.DatagramEncapDecodeUnwrap(buf, len + offset, offset, null, out mtype);
				}
				catch (DxComMissingCryptographicKeyError)
				{
					// Records that need a key not available here are dropped without any callback.
					return;
				}
				/* Intercept callback. */
				DxComDtlsEndpoint.EncapPacketInterceptDelegate encap_intercept = ep.EncapPacketIntercept;
				if (encap_intercept != null)
				{
					try
					{
						// For inbound data, the remote address is passed as the source and the
						// local endpoint as the destination.
						encap_intercept(RemoteAddress, ep.LocalEndPoint, (DxComMessageType)msginfo.msgtype, msginfo.data, msginfo.offset, msginfo.length);
					}
					catch (Exception e)
					{
						if (DxComEndpoint.UnhandledExceptionHandler != null)
						{
							DxComEndpoint.UnhandledExceptionHandler(e);
						}
					}
				}
				// Message types other than these three are ignored after the intercept.
				switch ((DxComMessageType)msginfo.msgtype)
				{
					case DxComMessageType.Pipe:
						PipeDataHandler(msginfo.data, msginfo.offset, msginfo.length);
						break;
					case DxComMessageType.SpokeAddressPipe:
						Pipe2DataHandler(msginfo.data, msginfo.offset, msginfo.length);
						break;
					case DxComMessageType.Status:
						DxComMessage msg = new DxComMessage(msginfo);
						msg._encrypted = true;
						StatusHandler(msg, context.IsServer);
						break;
				}
			}
			catch (DxComProtocolError)
			{
				DebugLogBadPacket(buf, offset, len);
			}
			catch (Exception e)
			{
				if (DxComEndpoint.UnhandledExceptionHandler != null)
				{
					DxComEndpoint.UnhandledExceptionHandler(e);
				}
			}
		}

		/// <summary>
		/// Builds the DTLS cookie input as remote address, remote port (big-endian), local address,
		/// local port. For IPv4 that is 4+2+4+2 = 12 bytes.
		/// </summary>
		static byte[] GetAssociationCookieData(IPEndPoint remote, IPEndPoint local)
		{
			byte[] raddr = remote.Address.GetAddressBytes();
			byte[] laddr = local.Address.GetAddressBytes();
			byte[] cookie_data = new byte[raddr.Length + laddr.Length + 4];
			raddr.CopyTo(cookie_data, 0);
			int total_count = raddr.Length;
			cookie_data[total_count] = (byte)((remote.Port >> 8) & 0xff);
			cookie_data[total_count + 1] = (byte)(remote.Port & 0xff);
			laddr.CopyTo(cookie_data, total_count + 2);
			total_count += laddr.Length + 2;
			cookie_data[total_count] = (byte)((local.Port >> 8) & 0xff);
			cookie_data[total_count + 1] = (byte)(local.Port & 0xff);
			return cookie_data;
		}

		/// <summary>
		/// Guards every DelayedFlight and the group map across all associations.
		/// </summary>
		static object _delayed_flight_lock = new Object();
		static Dictionary<DxComEventHandler, DelayedFlightGroup> _delayed_flight_map = new Dictionary<DxComEventHandler, DelayedFlightGroup>();

		/// <summary>
		/// Buffers one handshake flight as (datagram, flags) pairs. When a per-message delay is
		/// configured, the packets are paced out one per timer tick, and the flight is kept so it
		/// can be retransmitted.
		/// </summary>
		class DelayedFlight
		{
			public DxComDtlsEndpoint ep;
			public IPEndPoint dest;
			public List<Tuple<byte[], byte>> packets;
			public List<Tuple<byte[], byte>> overflow = null;
			public bool queued = false;
			/// <summary>
			/// Index of the next packet to send; packets below it have already gone out.
			/// </summary>
			public int packet_next = 0;
			public DelayedFlight(DxComDtlsAssociation assoc)
			{
				this.ep = assoc.ep;
				this.dest = assoc.remote.ep;
				this.packets = new List<Tuple<byte[], byte>>();
			}
			/// <summary>
			/// Swaps the packet list for an empty one under the lock, then sends the old list
			/// outside the lock.
			/// </summary>
			public void SendAll()
			{
                List<Tuple<byte[], byte>> to_send;
                lock (_delayed_flight_lock)
                {
                    to_send = packets;
                    packets = new List<Tuple<byte[], byte>>();
                    packet_next = 0;
                }
				foreach (var this_packet in to_send)
				{
					try
					{
						ep.SubmitDtlsPacket(this_packet.Item1, this_packet.Item2, dest);
					}
					catch (System.Net.Sockets.SocketException)
					{
					}
				}
			}
			public void Clear()
			{
				lock (_delayed_flight_lock)
				{
					packets.Clear();
					packet_next = 0;
					if (overflow != null)
					{
						overflow.Clear();
						overflow = null;
					}
				}
			}
			/// <summary>
			/// Returns false only when there is nothing buffered.
			/// </summary>
			public bool Retransmit()
			{
				/* Just send the first packet in the flight if we haven't come back around to do it already. */
				List<Tuple<byte[], byte>> bytes_to_send = null;
				lock (_delayed_flight_lock)
				{
                    if (packets.Count == 0)
                    {
                        return false;
                    }
                    // Without pacing, the whole flight is resent at once.
                    if (DxComDtlsEndpoint.HandshakePerMessageDelayMs == 0)
                    {
                        bytes_to_send = new List<Tuple<byte[], byte>>(packets);
                        packet_next = packets.Count;
                    }
                    else if (packet_next >= packets.Count && packets.Count > 0)
                    {
                        // Once pacing has finished, the first packet is sent now and pacing
                        // resumes from index 1. If pacing is still running, nothing extra is sent.
                        bytes_to_send = new List<Tuple<byte[], byte>>() { packets[0] };
                        if (packets.Count > 1)
                        {
                            packet_next = 1;
                            if (!queued)
                            {
                                DelayedFlightGroup.QueueDelayedFlightLocked(this);
                            }
                        }
                    }
				}
				if (bytes_to_send != null)
				{
					foreach (var this_packet in bytes_to_send)
					{
						try
						{
							ep.SubmitDtlsPacket(this_packet.Item1, this_packet.Item2, dest);
						}
						catch (System.Net.Sockets.SocketException)
						{
						}
					}
				}
				return true;
			}
			/// <summary>
			/// Marks the flight as final. From then on, Queue puts new packets on the overflow
			/// list, or sends them directly once the flight has gone out.
			/// </summary>
			public void SetLast()
			{
				lock (_delayed_flight_lock)
				{
					if (overflow == null)
					{
						overflow = new List<Tuple<byte[], byte>>();
					}
				}
			}
			/// <summary>
			/// Buffers or sends one outbound handshake record. A false return tells the caller to
			/// stop using this flight and send directly.
			/// </summary>
			public bool Queue(byte[] pkt, byte flags)
			{
				bool send_immediately = false;
				lock (_delayed_flight_lock)
				{
					if (overflow != null)
					{
						// On a final flight whose packets have all gone out, with nothing left in
						// overflow, the record is refused, so the caller sends it directly.
						if (overflow.Count == 0 && packets.Count <= packet_next)
						{
							return false;
						}
						overflow.Add(new Tuple<byte[], byte>(pkt, flags));
					}
					else
					{
						packets.Add(new Tuple<byte[], byte>(pkt, flags));
						// The first packet of a flight, or any packet when pacing is off, is sent
						// at once; later ones wait for the group timer.
						if (DxComDtlsEndpoint.HandshakePerMessageDelayMs == 0 || packets.Count == 1)
						{
							packet_next = packets.Count;
							send_immediately = true;
						}
						else if (!queued)
						{
							DelayedFlightGroup.QueueDelayedFlightLocked(this);
						}
					}
				}
				if (send_immediately)
				{
					try
					{
						ep.SubmitDtlsPacket(pkt, flags, dest);
					}
					catch (System.Net.Sockets.SocketException)
					{
					}
				}
				return true;
			}
		}

		/// <summary>
		/// One group per event handler, kept in the static map, with a single timer shared by every
		/// flight queued on that handler.
		/// </summary>
		class DelayedFlightGroup
		{
			public DxComEventHandler evh;
			public DxComEventHandler.TimerEntry timer;
			public List<DelayedFlight> flights;
			public DelayedFlightGroup(DxComEventHandler evh)
			{
				this.evh = evh;
				this.timer = new DxComEventHandler.TimerEntry(this.RunDelayedFlights);
				this.flights = new List<DelayedFlight>();
			}
			public void AddDelayedFlightLocked(DelayedFlight flight)
			{
				flights.Add(flight);
				// The timer is armed only by the first flight added; RunDelayedFlights re-arms it
				// while flights remain.
				if (flights.Count == 1)
				{
					evh.AddTimer(timer, DxComDtlsEndpoint.HandshakePerMessageDelayMs);
				}
			}
			public static void QueueDelayedFlightLocked(DelayedFlight dfl)
			{
				DelayedFlightGroup group;
				if (!_delayed_flight_map.TryGetValue(dfl.ep.EventHandler, out group))
				{
					group = new DelayedFlightGroup(dfl.ep.EventHandler);
					_delayed_flight_map.Add(group.evh, group);
				}
				group.AddDelayedFlightLocked(dfl);
				dfl.queued = true;
			}
			/// <summary>
			/// Sends one pending packet from each queued flight per tick. A flight with nothing
			/// left flushes its overflow and leaves the group. The datagrams are collected under
			/// the lock and sent after it.
			/// </summary>
			public void RunDelayedFlights(DxComEventHandler evh, DxComEventHandler.TimerEntry timer)
			{
				List<Tuple<byte[], byte, DxComDtlsEndpoint, IPEndPoint>> bytes_to_send = new List<Tuple<byte[], byte, DxComDtlsEndpoint, IPEndPoint>>();
				lock (_delayed_flight_lock)
				{
					var next_flights = new List<DelayedFlight>();
					foreach (var flight in flights)
					{
						int initial_items = flight.packets.Count;
						int total_items = flight.packet_next;
						// A flight with 3 packets and packet_next at 1 sends packet 1 on this tick
						// and stays in the group.
						if (initial_items > total_items)
						{
							var sender = flight.packets[flight.packet_next++];
							bytes_to_send.Add(new Tuple<byte[], byte, DxComDtlsEndpoint, IPEndPoint>(sender.Item1, sender.Item2, flight.ep, flight.dest));
							next_flights.Add(flight);
						}
						else
						{
							if (flight.overflow != null)
							{
								foreach (var packet_item in flight.overflow)
								{
									bytes_to_send.Add(new Tuple<byte[], byte, DxComDtlsEndpoint, IPEndPoint>(packet_item.Item1, packet_item.Item2, flight.ep, flight.dest));
								}
								flight.overflow.Clear();
							}
							flight.queued = false;
						}
					}
					flights = next_flights;
					// An empty group is dropped from the map, so the next queued flight creates a
					// new group and arms its timer again.
					if (flights.Count > 0)
					{
						evh.AddTimer(timer, DxComDtlsEndpoint.HandshakePerMessageDelayMs);
					}
					else
					{
						_delayed_flight_map.Remove(evh);
					}
				}
				foreach (var sender in bytes_to_send)
				{
					try
					{
						sender.Item3.SubmitDtlsPacket(sender.Item1, sender.Item2, sender.Item4);
					}
					catch (System.Net.Sockets.SocketException)
					{
					}
				}
			}
		}

		/// <summary>
		/// Timer callback shared by the server and client retransmit timers. It tells them apart by
		/// reference. A stopped timer's field is null, so a late fire matches neither and does
		/// nothing.
		/// </summary>
		void RetransmitTimeout(DxComEventHandler evh, DxComEventHandler.TimerEntry timer)
		{
			DxComSecurityContext context;
			DelayedFlight flight;
			int retransmits = -1;
			lock (sync)
			{
				if (removed)
					return;
				if (timer == srv_retransmit_timer)
				{
					context = srv;
					flight = _srv_df;
					if (flight == null) return;
					retransmits = ++ srv_retransmissions;
				}
				else if (timer == cli_retransmit_timer)
				{
					context = cli;
					flight = _cli_df;
					if (flight == null) return;
					retransmits = ++ cli_retransmissions;
				}
				else
				{
					return;
				}
				if (retransmits <= retransmit_max)
				{
					// Exponential backoff: retransmission 1 waits 1000 ms, 2 waits 2000 ms, and so
					// on up to 16000 ms at 5. The sixth timeout disposes the context instead of
					// resending.
					int delay = retransmit_base_ms << retransmits;
					if (context == srv && timer == srv_retransmit_timer)
					{
						SrvSetRetransmitTimer(delay);
					}
					else if (context == cli && timer == cli_retransmit_timer && ClientAutoRetransmit)
					{
						CliSetRetransmitTimer(delay);
					}
				}
			}
			if (retransmits > retransmit_max)
			{
				context.Dispose();
				return;
			}
			ep.DebugLog("Retransmitting to {0} {1}", context.IsServer ? "Client" : "Server", this);
			flight.Retransmit();
		}

		/// <summary>
		/// Resend the last handshake flight.
		/// </summary>
		public void Retransmit(bool server = true, bool client = true)
		{
			// Resends the stored server and client flights without touching the retransmission
			// counters or timers.
			DelayedFlight s, c;
			lock (sync)
			{
				s = _srv_df;
				c = _cli_df;
			}
			if (s != null) s.Retransmit();
			if (c != null) c.Retransmit();
		}

		/// <summary>
		/// Must be called with sync held. The timer entry is created lazily and reused by later
		/// calls.
		/// </summary>
		void SrvSetRetransmitTimer(int milliseconds)
		{
			DxComEventHandler evh = ep.EventHandler;
			if (srv_retransmit_timer == null)
			{
				srv_retransmit_timer = new DxComEventHandler.TimerEntry(RetransmitTimeout);
			}
			evh.AddTimer(srv_retransmit_timer, milliseconds);
		}

		/// <summary>
		/// Also resets the flight and retransmission counters, so ContextNewFlight treats the next
		/// server flight as the first one.
		/// </summary>
		void SrvStopRetransmit()
		{
			if (srv_retransmit_timer != null)
			{
				DxComEventHandler evh = ep.EventHandler;
				if (evh != null)
				{
					evh.RemoveTimer(srv_retransmit_timer);
				}
				srv_retransmit_timer = null;
			}
			srv_flight_number = 0;
			srv_retransmissions = 0;
		}

        void CliSetRetransmitTimer(int milliseconds)
		{
			DxComEventHandler evh = ep.EventHandler;
			if (cli_retransmit_timer == null)
			{
				cli_retransmit_timer = new DxComEventHandler.TimerEntry(RetransmitTimeout);
			}
			evh.AddTimer(cli_retransmit_timer, milliseconds);
		}

		/// <summary>
		/// Clears the client counters in the same way, including the flight number that
		/// InvalidatePrimary and Submit read.
		/// </summary>
		void CliStopRetransmit()
		{
			if (cli_retransmit_timer != null)
			{
				DxComEventHandler evh = ep.EventHandler;
				if (evh != null)
				{
					evh.RemoveTimer(cli_retransmit_timer);
				}
				cli_retransmit_timer = null;
			}
			cli_retransmissions = 0;
			cli_flight_number = 0;
			cli_flight_last_retransmit = 0;
		}

		/// <summary>
		/// Delayed flight for the client context, created on its first send of a flight and cleared
		/// when a new flight starts.
		/// </summary>
		DxComDtlsAssociation.DelayedFlight _cli_df = null;
		void ClientDelayedFlightSetup()
		{
			if (_cli_df != null)
			{
				_cli_df.Clear();
			}
			// Reroutes the client context's sends through the delayed flight until the flight
			// refuses a packet or the context is cleaned up.
			cli.SendData = ClientDelayedFlightSendData;
		}
		void ClientDelayedFlightLast()
		{
			if (_cli_df != null)
			{
				_cli_df.SetLast();
			}
		}
		void ClientDelayedFlightCleanup()
		{
			if (cli != null)
			{
				cli.SendData = ContextRawSendData;
			}
			if (_cli_df != null)
			{
				_cli_df.Clear();
			}
			_cli_df = null;
		}
		/// <summary>
		/// Client-side records carry flags with bit 0 clear. A refused packet reverts the context
		/// to direct sending and drops the flight, then sends the packet directly.
		/// </summary>
		void ClientDelayedFlightSendData(DxComSecurityContext context, byte[] xbuf)
		{
			if (_cli_df == null)
			{
				_cli_df = new DelayedFlight(this);
			}
			if (!_cli_df.Queue(xbuf, (byte)(remote.channel << 1)))
			{
				cli.SendData = ContextRawSendData;
				_cli_df = null;
				ContextRawSendData(context, xbuf);
			}
		}

		DxComDtlsAssociation.DelayedFlight _srv_df = null;
		/// <summary>
		/// Set while the server flight must be kept for retransmission; cleared by
		/// ServerDelayedFlightDrop once the client has sent data.
		/// </summary>
		bool _srv_df_retain = false;
		void ServerDelayedFlightSetup()
		{
			if (_srv_df != null)
			{
				_srv_df.Clear();
			}
			srv.SendData = ServerDelayedFlightSendData;
		}
		void ServerDelayedFlightLast()
		{
			if (_srv_df != null)
			{
				_srv_df.SetLast();
			}
		}
		void ServerDelayedFlightDrop()
		{
			_srv_df_retain = false;
		}
		void ServerDelayedFlightCleanup()
		{
			if (srv != null)
			{
				srv.SendData = ContextRawSendData;
			}
			if (_srv_df != null)
			{
				_srv_df.Clear();
			}
			_srv_df = null;
			_srv_df_retain = false;
		}
		/// <summary>
		/// Sends a server record through the delayed flight, or directly when the flight refuses
		/// it. After the fallback, the flight is discarded only if no client reply has yet required
		/// it to be kept.
		/// </summary>
		void ServerDelayedFlightSendData(DxComSecurityContext context, byte[] xbuf)
		{
			if (_srv_df == null)
			{
				_srv_df = new DelayedFlight(this);
				_srv_df_retain = true;
			}
			if (!_srv_df.Queue(xbuf, (byte)(1 | (remote.channel << 1))))
			{
				srv.SendData = ContextRawSendData;
				ContextRawSendData(context, xbuf);
				if (!_srv_df_retain && _srv_df != null)
				{
					_srv_df.Clear();
					_srv_df = null;
				}
			}
		}

		/// <summary>
		/// Builds a security context and wires all of its callbacks back into this association. An
		/// alternate credential of the matching role, if set, replaces the one passed in.
		/// </summary>
		internal DxComSecurityContext CreateContext(DxComSecurityContext.Credential cred)
		{
			ep.DebugLog("Creating {0} context for {1}", cred.Server ? "server" : "client", this);
			if (alt_cert != null)
			{
				if (cred.Server)
				{
					if (alt_cert.srv_cred != null) cred = alt_cert.srv_cred;
				}
				else
				{
					if (alt_cert.cli_cred != null) cred = alt_cert.cli_cred;
				}
			}
			var context = new DxComSecurityContext(cred);
			context.DtlsNewFlight += this.ContextNewFlight;
			context.ValidateRemoteCert = this.ContextValidateCert;
			context.StateChanged += this.ContextStateChanged;
			context.SendDecorator = ContextSendDecorator;
			context.SendData = ContextRawSendData;
			context.DataReceived = ContextDataReceived;
			if (cred.Server)
			{
				context.RequestClientAuth = ep.RequestClientAuth;
				// Server contexts get the endpoint's client-auth setting and cookie input bound to
				// both addresses and ports.
				context.DtlsCookieData = GetAssociationCookieData(remote.ep, ep.LocalEndPoint);
			}
			return context;
		}

		/// <summary>
		/// Marks the association as removed, which makes the send methods and callbacks return
		/// early, and takes it off the LRU list.
		/// </summary>
		internal void Deindex()
		{
			removed = true;
			RemoveLru();
		}

		public override string ToString()
		{
			return String.Format("L:{0}:{1} R:{2}:{3}", ep.LocalEndPoint.Address, ep.LocalEndPoint.Port, remote.ep.Address, remote.ep.Port);
		}

		void RemoveLru()
		{
			RemoveLru(this);
		}
		/// <summary>
		/// The pruning threshold: PruneLru starts above 1000 entries and trims down to 750.
		/// </summary>
		const int _lru_max = 1000;
		static object _lru_sync = new object();
		/// <summary>
		/// Static doubly linked list shared by all associations and guarded by _lru_sync; the head
		/// holds the oldest inserted entry.
		/// </summary>
		static DxComDtlsAssociation _lru_head = null;
		static DxComDtlsAssociation _lru_tail = null;
		static int _lru_count = 0;

		static void RemoveLru(DxComDtlsAssociation assoc)
		{
			lock (_lru_sync)
			{
				// An unlinked node is either the only element, which empties the list, or not in
				// the list at all, in which case nothing changes.
				if (assoc.lru_next == null && assoc.lru_prev == null)
				{
					if (_lru_head == assoc)
					{
						_lru_head = null;
						_lru_tail = null;
						_lru_count = 0;
					}
					return;
				}
				if (assoc.lru_prev == null)
				{
					if (_lru_head == assoc)
					{
						_lru_head = assoc.lru_next;
					}
				}
				else
				{
					assoc.lru_prev.lru_next = assoc.lru_next;
				}
				if (assoc.lru_next == null)
				{
					if (_lru_tail == assoc)
					{
						_lru_tail = assoc.lru_prev;
					}
				}
				else
				{
					assoc.lru_next.lru_prev = assoc.lru_prev;
				}
				assoc.lru_prev = null;
				assoc.lru_next = null;
				-- _lru_count;
			}
		}

		internal void InsertTailLru()
		{
			InsertTailLru(this);
		}

		/// <summary>
		/// Appends at the tail; pruning starts from the head.
		/// </summary>
		static void InsertTailLru(DxComDtlsAssociation assoc)
		{
			lock (_lru_sync)
			{
				if (_lru_tail == null)
				{
					_lru_head = _lru_tail = assoc;
				}
				else
				{
					_lru_tail.lru_next = assoc;
					assoc.lru_prev = _lru_tail;
					_lru_tail = assoc;
				}
				++ _lru_count;
			}
		}

		static bool _lru_purging = false;

		/// <summary>
		/// Disposes server contexts that are not active, starting at the LRU head, until the list
		/// shrinks to three quarters of _lru_max. The _lru_purging flag lets only one caller prune
		/// at a time.
		/// </summary>
		public static void PruneLru()
		{
			int lower_size = (_lru_max * 3) / 4;
			lock (_lru_sync)
			{
				if (_lru_count <= _lru_max || _lru_purging)
				{
					return;
				}
				_lru_purging = true;
			}
			while (true)
			{
				DxComDtlsAssociation assoc;
				lock (_lru_sync)
				{
					if (_lru_count <= lower_size)
					{
						break;
					}
					assoc = _lru_head;
					if (assoc == null)
					{
						break;
					}
				}
				DxComSecurityContext srv_context = null;
				// The head's server context is read under that association's own lock, and only an
				// inactive one is chosen.
				lock (assoc.sync)
				{
					srv_context = assoc.srv;
					if (srv_context == null || srv_context.IsActive)
					{
						continue;
					}
				}
				// Disposal runs outside both locks; the invalid-server branch of
				// ContextStateChanged is what calls RemoveLru for the association.
				srv_context.Dispose();
			}
			lock (_lru_sync)
			{
				_lru_purging = false;
			}
		}
	}
}
