/*
 * Runs a UDP endpoint that sorts incoming DTLS datagrams into per-peer sessions, keyed by the
 * peer's address bytes plus a channel number. Incoming data enters through the Create override and
 * outgoing lookups go through GetSession. Both find or build a session via Factory under
 * sessionLock and add it to the dictionary under bbr. They then take the session's own bsg lock to
 * pick or build a per-session context from the shared serverContext or clientContext.
 * CreateContexts rebuilds those shared contexts when credentials change, and CloseSessions then
 * disposes per-session contexts that no longer match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Cluster;
using D;

namespace DtlsTransport
{
	public class DtlsServer : D.V
	{
		public IPAddress GetSubnetMask() => subnetMask;
		private void SetSubnetMask(IPAddress mask) => subnetMask = mask;
		public X509Certificate2 GetCertificate()
		{
			return clientContext?.A();
		}

		public bool IsShuttingDown() => shuttingDown;
		public void SetShuttingDown(bool value) => shuttingDown = value;
		public const int MaxRetries = 5;
		public const int BufferSize = 440;
		private object sessionLock;
		private IPEndPoint localEndPoint;
		/// <summary>
		/// serverContext seeds each session's bso, used for client-to-server traffic; clientContext
		/// seeds bss. Both stay null when a certificate is required but none is supplied.
		/// </summary>
		private CertificateHelper.nb serverContext, clientContext;
		/// <summary>
		/// Read and written only under bbr. Keys combine the peer address bytes with the channel
		/// number.
		/// </summary>
		private Dictionary<PooledResource.pb, PooledResource> sessions;
		private bool requireCertificate;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private IPAddress subnetMask;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool shuttingDown;
		/// <summary>
		/// Set by RequestRehandshake and cleared by the next incoming datagram, which raises
		/// HandshakeStarted once.
		/// </summary>
		private bool rehandshakeRequested;

		private string serverName;

		public string GetServerName()
		{
			return serverName;
		}

		public int GetPayloadSize()
		{
			return base.i() - 128;
		}

		public delegate PooledResource SessionFactory(DtlsServer server, IPEndPoint source, int channel);
		public SessionFactory Factory;
		public delegate void PacketHandler(IPEndPoint source, IPEndPoint destination, MessageFactory factory, byte[] data, int offset, int length);

		public bool VerifyPeer;
		/// <summary>
		/// With requireCertificate true and no certificate in settings, CreateContexts leaves both
		/// shared contexts null, so inbound client-to-server packets are dropped and SelectContext
		/// cannot build a client-side context.
		/// </summary>
		public DtlsServer(Socket socket, IPAddress subnetMask, EncryptionSettings settings = null, Guid id = default(Guid), bool verifyPeer = true, bool requireCertificate = true) : base(socket, settings, id)
		{
			sessionLock = new object();
			localEndPoint = (IPEndPoint)socket.LocalEndPoint;
			this.SetSubnetMask(subnetMask);
			sessions = new Dictionary<PooledResource.pb, PooledResource>();
			this.requireCertificate = requireCertificate;
			this.VerifyPeer = verifyPeer;
			HandshakeStarted = null;
			PacketReceived = null;
			serverName = settings?.KeyName();
			lock (bbr)
			{
				this.CreateContexts(settings?.Certificate(), new CertificateHelper.mz(serverName));
			}
		}

		/// <summary>
		/// The wildcard address is all zeros, so when used as the default mask, IsInSubnet accepts
		/// any address of the matching family. Families other than IPv4 and IPv6 throw.
		/// </summary>
		private static IPAddress GetAnyAddress(IPAddress address)
		{
			switch (address.AddressFamily)
			{
				case AddressFamily.InterNetwork: return IPAddress.Any;
				case AddressFamily.InterNetworkV6: return IPAddress.IPv6Any;
			}
			throw new ArgumentException("local_addr");
		}

		/// <summary>
		/// Passes verifyPeer and requireCertificate as false. If the extra Channel.A(socket) call
		/// or the constructor throws, the socket is disposed before rethrowing.
		/// </summary>
		public static DtlsServer Create(IPAddress address, int port, IPAddress subnetMask = null, EncryptionSettings settings = null)
		{
			if (subnetMask == null)
			{
				subnetMask = GetAnyAddress(address);
			}
			Socket socket
			= V.A(address, port, false);
			try
			{
				Channel.A(socket);
				return new DtlsServer(socket, subnetMask, settings, default(Guid), false, false);
			}
			catch
			{
				socket.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Unlike the other overload, this one requires a certificate, lets the caller choose peer
		/// verification, and forwards socketOption.
		/// </summary>
		public static DtlsServer Create(IPAddress address, int port, IPAddress subnetMask = null, bool socketOption = true, EncryptionSettings settings = null, bool verifyPeer = true)
		{
			if (subnetMask == null)
			{
				subnetMask = GetAnyAddress(address);
			}
			Socket socket = V.A(address, port, socketOption);
			try
			{
				return new DtlsServer(socket, subnetMask, settings, default(Guid), verifyPeer, true);
			}
			catch
			{
				socket.Dispose();
				throw;
			}
		}
		/// <summary>
		/// Compares thumbprints character by character with bbw as it stands. Two absent
		/// certificates count as the same; one absent and one present do not.
		/// </summary>
		private bool HasSameCertificate(EncryptionSettings settings)
		{
			bool hasCertificate = settings != null && settings.Certificate() != null;
			if (bbw == null || bbw.Certificate() == null)
			{
				return !hasCertificate;
			}
			return hasCertificate && bbw.Certificate().Thumbprint.SequenceEqual(settings.Certificate().Thumbprint);
		}

		public delegate void HandshakeHandler(DtlsServer connection);
		public HandshakeHandler HandshakeStarted;
		public PacketHandler PacketReceived;

		public static int RetryLimit = 5;

		protected override void RequestRehandshake()
		{
			rehandshakeRequested = true;
		}
		protected override void Create(IPEndPoint source, byte[] data, int offset, int length, byte flags)
		{
			// Bit 0 marks the direction and the remaining bits give the channel; for example,
			// flags 5 gives fromServer true on channel 2.
			bool fromServer = (flags & 1) != 0;
			byte channelId = (byte)(flags >> 1);
			if (rehandshakeRequested)
			{
				rehandshakeRequested = false;
				HandshakeStarted?.Invoke(this);
			}
			byte[] address = Channel.A(source);
			PooledResource.pb key = new PooledResource.pb(address, channelId);
			PooledResource session = null;
			CertificateHelper context;
			bool created;
			bool notify;
			// The loop repeats only when a found session has bsl set; the lookup then runs again
			// and picks up whatever is mapped under the key at that point.
			while (true)
			{
				lock (sessionLock)
				{
					bool found;
					lock (bbr)
					{
						found = sessions.TryGetValue(key, out session);
					}
					if (!found)
					{
						// Unknown peers outside the subnet, or any new peer during shutdown, are
						// dropped without creating a session.
						if (!IsInSubnet(source.Address) || IsShuttingDown())
						{
							return;
						}
						if (Factory != null)
						{
							try
							{
								// A throwing factory is reported through bbq and the datagram is
								// dropped, because session stays null.
								session = Factory.Invoke(this, source, flags >> 1);
							}
							catch (Exception ex)
							{
								Channel.bbq?.Invoke(ex);
							}
						}
						if (session == null)
						{
							return;
						}
						lock (bbr)
						{
							sessions.Add(key, session);
						}
					}
				}
				context = null;
				created = false;
				notify = false;
				lock (session.bsg)
				{
					if (session.bsl)
					{
						continue;
					}
					session.btb++;
					context = fromServer ? session.bss : session.bso;
					if (context == null)
					{
						// Only client-to-server traffic may build a context, and only while
						// serverContext exists and shutdown has not begun. A session left with no
						// context at all is removed so it does not linger in the dictionary.
						if (fromServer || serverContext == null || IsShuttingDown())
						{
							if (session.bss == null && session.bso == null)
							{
								RemoveSession(session);
							}
							return;
						}
						// created marks a context built for this datagram; it routes errors to
						// logging rather than bbq below.
						created = true;
						context = session.A(serverContext);
						context.L();
						session.bso = context;
						session.M();
						notify = true;
					}
				}
				break;
			}
			try
			{
				context.A(data, offset, length);
			}
			catch (Exception ex)
			{
				// Errors are forwarded to bbq unless the context was just created, or the error is
				// a Cluster.Q whose a() is true; those cases are logged instead.
				Cluster.Q error = ex as Cluster.Q;
				if (!created && (error == null || !error.a()) && Channel.bbq != null)
				{
					Channel.bbq.Invoke(ex);
				}
				else
				{
					A("Error processing {0}b DTLS message from {1} {2}: {3}",
						length, source, fromServer ? "srv->cli" : "cli->srv", ex);
				}
				// The context survives only a Cluster.Q error for which context.e() is true; any
				// other exception disposes it.
				if (error == null || !context.e())
				{
					context.Dispose();
					notify = true;
				}
			}
			if (notify)
			{
				PooledResource.m();
			}
		}
		/// <summary>
		/// Preference order is bsm, then bss, then a usable bso (d() false and bsq zero).
		/// Otherwise, when A() holds, a new client-side context is built from clientContext.
		/// </summary>
		internal CertificateHelper SelectContext(PooledResource session)
		{
			if (session.bsm != null)
			{
				return session.bsm;
			}
			if (session.bss != null)
			{
				return session.bss;
			}
			if (session.bso != null && !session.bso.d() && session.bsq == 0)
			{
				return session.bso;
			}
			if (A() && clientContext != null)
			{
				CertificateHelper context = session.A(clientContext);
				session.bss = context;
				try
				{
					context.L();
				}
				catch
				{
					// Detaches the half-initialised context so a failed L() does not leave bss
					// set.
					session.bss = null;
					throw;
				}
				return context;
			}
			return null;
		}
		/// <summary>
		/// Returns a <see cref="PooledResource"/> instance for a <paramref name="remote"/>.
		/// </summary>
		/// <param name="remote">
		/// An IPEndPoint to get a Connection for.
		/// </param>
		/// <param name="create">
		/// A bool to indicate whether to create a connection if one doesn't exist
		/// already.
		/// </param>
		/// <param name="channelId">
		/// The channel number of the connection.
		/// </param>
		/// <returns>
		/// A <see cref="PooledResource"/> instance that is associated with the remote connection referenced by
		/// <paramref name="remote"/> or a null reference if no such instance found and <paramref name="create"/> is false.
		/// </returns>
		public PooledResource GetSession(IPEndPoint remote, bool create = true, byte channelId = 0)
		{
			byte[] address = Channel.A(remote);
			PooledResource.pb key = new PooledResource.pb(address, channelId);
			PooledResource session = null;
			bool found;
			while (true)
			{
				lock (sessionLock)
				{
					lock (bbr)
					{
						// Once A() is false, lookups return null even for existing sessions.
						if (!A())
						{
							return null;
						}
						found = sessions.TryGetValue(key, out session);
					}
					if (!found)
					{
						if (!create)
						{
							return null;
						}
						if (!IsInSubnet(remote.Address))
						{
							return null;
						}
						if (Factory != null)
						{
							try
							{
								session = Factory.Invoke(this, remote, channelId);
							}
							catch (Exception ex)
							{
								Channel.bbq?.Invoke(ex);
							}
						}
						if (session == null)
						{
							return null;
						}
						lock (bbr)
						{
							sessions.Add(key, session);
						}
					}
				}
				lock (session.bsg)
				{
					if (session.bsl)
					{
						continue;
					}
					SelectContext(session);
					// If SelectContext could not supply any context, the new or stale session is
					// removed rather than handed out empty.
					if (session.bss == null && session.bso == null)
					{
						RemoveSession(session);
						return null;
					}
					return session;
				}
			}
		}

		/// <summary>
		/// Gets the number of active connections to this UDP socket.
		/// </summary>
		/// 
		/// <returns>The number of active connections.</returns>
		public int CountActiveContexts()
		{
			// Each session contributes zero, one or two, depending on how many of its contexts
			// report D(); a session with both active counts twice.
			int count = 0;
			List<PooledResource> snapshot;
			lock (bbr)
			{
				snapshot = new List<PooledResource>(sessions.Values);
			}
			foreach (PooledResource session in snapshot)
			{
				lock (session.bsg)
				{
					if (session.bss != null && session.bss.D())
					{
						count++;
					}
					if (session.bso != null && session.bso.D())
					{
						count++;
					}
				}
			}
			return count;
		}
		public void RenegotiateSessions()
		{
			List<PooledResource> snapshot;
			lock (bbr)
			{
				// The values are copied under bbr so the session calls below run without holding
				// the dictionary lock.
				snapshot = new List<PooledResource>(sessions.Values);
			}
			foreach (PooledResource session in snapshot)
			{
				session.A(true, true);
			}
		}

		public override void ApplyCredentials(EncryptionSettings settings)
		{
			bool recreated = false;
			CertificateHelper.mz name;
			lock (bbr)
			{
				// Checked before base.a(settings) runs, so it compares against the settings in
				// place until then.
				bool unchanged = HasSameCertificate(settings);
				serverName = settings?.KeyName();
				name = new CertificateHelper.mz(serverName);
				// A changed key name forces a rebuild even when the certificate is the same.
				if (clientContext != null && !name.A(clientContext.c()))
				{
					unchanged = false;
				}
				base.a(settings);
				if (!unchanged)
				{
					this.CreateContexts(settings?.Certificate(), name);
					recreated = true;
				}
			}
			// Sessions are pruned after bbr is released, keeping only contexts that match the new
			// contexts or name.
			if (recreated)
			{
				this.CloseSessions(false, name);
			}
		}
		public void RefreshContexts()
		{
			lock (bbr)
			{
				if (serverContext != null)
				{
					serverContext.A(false);
				}
				if (clientContext != null)
				{
					clientContext.A(false);
				}
			}
		}
		protected override void Dispose(bool disposing)
		{
			CertificateHelper.nb oldServerContext, oldClientContext;
			// The shared contexts are detached under bbr first, so new lookups see null while
			// sessions are closed on either side of the base disposal.
			lock (bbr)
			{
				oldServerContext = serverContext;
				oldClientContext = clientContext;
				serverContext = null;
				clientContext = null;
			}
			CloseSessions(true);
			base.Dispose(disposing);
			CloseSessions(true);
			ReleaseContexts();
			oldServerContext?.Dispose();
			oldClientContext?.Dispose();
		}
		private void ReleaseContexts()
		{
			if (serverContext != null)
			{
				serverContext.Dispose();
				serverContext = null;
			}
			if (clientContext != null)
			{
				clientContext.Dispose();
				clientContext = null;
			}
		}
		private void CreateContexts(X509Certificate2 certificate, CertificateHelper.mz name)
		{
			// Old contexts are always disposed; when a required certificate is missing, the method
			// returns with both fields null.
			ReleaseContexts();
			if (requireCertificate && certificate == null)
			{
				return;
			}
			serverContext = new CertificateHelper.nb(certificate, true, true, name);
			clientContext = new CertificateHelper.nb(certificate, false, true, name);
		}
		/// <summary>
		/// With all true, both contexts of every session are disposed. Otherwise a context is kept
		/// when its certificate thumbprint matches the current shared context or the session's F()
		/// certificate and, if a name is given, it matches that name.
		/// </summary>
		private void CloseSessions(bool all, CertificateHelper.mz name = null)
		{
			PooledResource[] snapshot;
			lock (bbr)
			{
				snapshot = sessions.Values.ToArray();
			}
			foreach (PooledResource session in snapshot)
			{
				CertificateHelper clientSide = null;
				CertificateHelper serverSide = null;
				lock (session.bsg)
				{
					X509Certificate2 certificate = session.F();
					clientSide = session.bss;
					serverSide = session.bso;
					if (clientSide != null && !all && ((clientContext != null && clientSide.B().Thumbprint == clientContext.A().Thumbprint) || (certificate != null && clientSide.B().Thumbprint == certificate.Thumbprint)) && (name == null || clientSide.A(name)))
					{
						clientSide = null;
					}
					if (serverSide != null && !all && ((clientContext != null && serverSide.B().Thumbprint == serverContext.A().Thumbprint) || (certificate != null && serverSide.B().Thumbprint == certificate.Thumbprint)) && (name == null || serverSide.A(name)))
					{
						serverSide = null;
					}
				}
				// Disposal happens after bsg is released, on references captured inside the lock.
				clientSide?.Dispose();
				serverSide?.Dispose();
			}
		}
		protected override void Close()
		{
			// Sessions are closed both before and after base.Close.
			b();
			CloseSessions(true);
			base.Close();
			CloseSessions(true);
		}
		internal void RemoveSession(PooledResource session)
		{
			lock (bbr)
			{
				// Removes the entry only if the key still maps to this exact instance, so a
				// replacement session under the same key is not dropped.
				if (sessions.TryGetValue(session.bsj, out PooledResource existing) && existing == session)
				{
					session.L();
					sessions.Remove(session.bsj);
				}
			}
		}
		private bool IsInSubnet(IPAddress address)
		{
			if (localEndPoint.Address.AddressFamily != address.AddressFamily)
			{
				return false;
			}
			if (GetSubnetMask() != null)
			{
				byte[] local = localEndPoint.Address.GetAddressBytes();
				byte[] remote = address.GetAddressBytes();
				byte[] mask = GetSubnetMask().GetAddressBytes();
				for (int index = 0; index < local.Length; index++)
				{
					if (((local[index] ^ remote[index]) & mask[index]) != 0)
					{
						return false;
					}
				}
			}
			return true;
		}
	}
}
