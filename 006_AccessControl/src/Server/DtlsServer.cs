namespace Server {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using AccessControl;

    /// <summary>DTLS server</summary>
    public class DtlsServer : Transport.DatagramServer {
        /// <summary>Maximum retry count.</summary>
        public const int MaxRetries = 5;

        /// <summary>DTLS-server create <see cref="DtlsSession"/>-session request handler.</summary>
        /// <param name="server">sender.</param>
        /// <param name="remote">remote client address.</param>
        /// <param name="index">session index taken from the channel.</param>
        /// <returns>
        /// New instance of <see cref="DtlsSession"/> <b>O</b>r
        /// null to ignore packet.
        /// </returns>
        public delegate DtlsSession ConnectionFactory(DtlsServer server, IPEndPoint remote, int index);

        /// <summary>Handler for the first datagram after a pending receive.</summary>
        /// <param name="server">sender.</param>
        public delegate void ConnectedHandler(DtlsServer server);

        /// <summary>Sets DTLS-server log raw packets data handler.</summary>
        /// <param name="local">local address.</param>
        /// <param name="remote">remote client address.</param>
        /// <param name="level">log level.</param>
        /// <param name="buffer">the message buffer.</param>
        /// <param name="offset">offset in the buffer.</param>
        /// <param name="count">length of the message.</param>
        public delegate void DatagramHandler(IPEndPoint local, IPEndPoint remote, SyslogLevel level, byte[] buffer, int offset, int count);

        /// <summary>Synchronizes creation of sessions.</summary>
        private object sessionsLock;

        /// <summary>TLS context used for sessions started by clients.</summary>
        private TlsSession.ServerContext serverContext;

        /// <summary>TLS context used for sessions started by the server.</summary>
        private TlsSession.ServerContext clientContext;

        /// <summary>Local UDP point.</summary>
        private IPEndPoint localEndPoint;

        /// <summary><see cref="DtlsSession.SessionKey"/> to session list.</summary>
        private Dictionary<DtlsSession.SessionKey, DtlsSession> sessions;

        /// <summary>Flag: True - no TLS contexts are created without a certificate.</summary>
        private bool requireCertificate;

        /// <summary>Flag, raise <see cref="OnConnected"/> on the next datagram.</summary>
        private bool receivePending;

        /// <summary>Server name from the configuration.</summary>
        private string serverName;

        /// <summary>Creates a session for a new client.</summary>
        public DtlsServer.ConnectionFactory NewConnection;

        /// <summary>Address mask used to filter clients.</summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private IPAddress addressMask;

        /// <summary>True, request a client certificate.</summary>
        public bool RequestClientCertificate;

        /// <summary>True - the server accepts no new sessions.</summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool isShutdown;

        /// <summary>Default MTU.</summary>
        public const int DefaultMtu = 440;

        /// <summary>Sets DTLS-server <see cref="DtlsServer.ConnectedHandler"/> handler.</summary>
        public DtlsServer.ConnectedHandler OnConnected;

        /// <summary>Sets DTLS-server log raw packets data handler.</summary>
        public DtlsServer.DatagramHandler OnDatagram;

        /// <summary>Initializes a new instance.</summary>
        /// <param name="socket">client channel.</param>
        /// <param name="mask">address mask used to filter clients.</param>
        /// <param name="configuration">DTLS + X.509 context. Server key-pair and certificates.</param>
        /// <param name="id">server identifier.</param>
        /// <param name="requestClientCertificate">if true then a client certificate is requested;otherwise not. Default: true.</param>
        /// <param name="requireCertificate">if true then no TLS contexts are created without a certificate. Default: true.</param>
        public DtlsServer(Socket socket, IPAddress mask, DtlsConfiguration configuration = null, Guid id = default(Guid), bool requestClientCertificate = true, bool requireCertificate = true)
            : base(
                  socket,
                  configuration,
                  id) {
            // Held around the lookup and creation of a session so two datagrams for one key cannot
            // both call NewConnection; order is always sessionsLock, then SyncRoot.
            this.sessionsLock = new object();
            // The socket must already be bound to an IP endpoint; the address is used for client
            // filtering.
            this.localEndPoint = (IPEndPoint)socket.LocalEndPoint;
            this.addressMask = mask;
            this.sessions = new Dictionary<DtlsSession.SessionKey, DtlsSession>();
            this.requireCertificate = requireCertificate;
            this.RequestClientCertificate = requestClientCertificate;
            this.OnConnected = null;
            this.OnDatagram = null;
            this.serverName = configuration == null ? null : configuration.GetServerName();
            lock (this.SyncRoot) {
                // Contexts are always built under SyncRoot, as in ApplyConfiguration and
                // ReleaseResources.
                this.CreateContexts(configuration == null ? null : configuration.GetCertificate(), new TlsSession.ServerIdentity(this.serverName));
            }
        }

        /// <summary>Current X.509 server certificate.</summary>
        /// <value><see cref="X509Certificate2"/>.</value>
        public X509Certificate2 GetLocalCertificate() {
            // Null when no contexts exist, e.g. a certificate is required and none was configured.
            return this.clientContext?.GetCertificate();
        }

        /// <summary>Gets the address mask used to filter clients.</summary>
        public IPAddress GetAddressMask() => this.addressMask;

        /// <summary>Sets the address mask used to filter clients.</summary>
        private void SetAddressMask(IPAddress mask) => this.addressMask = mask;

        /// <summary>
        /// Gets a value indicating if the server accepts no new sessions.
        /// </summary>
        public bool IsShutdown() => this.isShutdown;

        /// <summary>
        /// Sets a value indicating if the server accepts no new sessions.
        /// </summary>
        public void SetShutdown(bool shutdown) => this.isShutdown = shutdown;

        /// <summary>Gets the server name.</summary>
        public string GetServerName() {
            return this.serverName;
        }

        /// <summary>Gets the payload capacity of a datagram.</summary>
        public int GetPayloadCapacity() {
            // 128 bytes of each datagram are kept back; with DefaultMtu 440 the payload capacity
            // is 312.
            return base.GetMtu() - 128;
        }

        /// <summary>Gets the mask that accepts any address of the family.</summary>
        /// <param name="address">local address.</param>
        /// <returns><see cref="IPAddress"/>.</returns>
        /// <exception cref="T:System.ArgumentException">IP version invalid.</exception>
        private static IPAddress GetDefaultMask(IPAddress address) {
            // The any-address mask has all bytes zero, so IsAddressAllowed accepts every address
            // of that family.
            switch (address.AddressFamily) {
                case AddressFamily.InterNetwork:
                    return IPAddress.Any;
                case AddressFamily.InterNetworkV6:
                    return IPAddress.IPv6Any;
                default:
                    throw new ArgumentException("local_addr");
            }
        }

        /// <summary>Creates <see cref="DtlsServer"/> and starts listening.</summary>
        /// <param name="address">valid IPvNN (0.0.0.0, ::0 - all IPv4/IPv6 origins)'.</param>
        /// <param name="port">DTLS server port number.</param>
        /// <param name="mask">address mask; null accepts any address.</param>
        /// <param name="configuration">server DLTS context.</param>
        /// <returns><see cref="DtlsServer"/>.</returns>
        /// <exception cref="T:System.ArgumentException">IP version invalid.</exception>
        public static DtlsServer Listen(IPAddress address, int port, IPAddress mask = null, DtlsConfiguration configuration = null) {
            if (mask == null) {
                mask = GetDefaultMask(address);
            }

            Socket socket = Transport.DatagramServer.CreateSocket(address, port, false);
            try {
                NetHelper.PrepareSocket(socket);
                // Neither a client certificate nor a server certificate is required here, so
                // contexts are created even without a certificate.
                return new DtlsServer(socket, mask, configuration, default(Guid), false, false);
            } catch {
                // The server does not own the socket yet, so it is disposed here; on success the
                // server owns it.
                socket.Dispose();
                throw;
            }
        }

        /// <summary>Creates <see cref="DtlsServer"/> and starts listening.</summary>
        /// <param name="address">valid IPvNN (0.0.0.0, ::0 - all IPv4/IPv6 origins)'.</param>
        /// <param name="port">DTLS server port number.</param>
        /// <param name="mask">address mask; null accepts any address.</param>
        /// <param name="dualMode">true: IPv4/IPv6 (udp/tcp), false: IPv4 (udp/tcp)</param>
        /// <param name="configuration">server DLTS context.</param>
        /// <param name="requestClientCertificate">True, request a client certificate.</param>
        /// <returns><see cref="DtlsServer"/>.</returns>
        /// <exception cref="T:System.ArgumentException">IP version invalid.</exception>
        public static DtlsServer ListenWithOptions(IPAddress address, int port, IPAddress mask = null, bool dualMode = true, DtlsConfiguration configuration = null, bool requestClientCertificate = true) {
            if (mask == null) {
                mask = GetDefaultMask(address);
            }

            Socket socket = Transport.DatagramServer.CreateSocket(address, port, dualMode);
            try {
                return new DtlsServer(socket, mask, configuration, default(Guid), requestClientCertificate, true);
            } catch {
                socket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Checks whether the configuration holds the same certificate as the current one.
        /// </summary>
        /// <param name="configuration">TLS context.</param>
        /// <returns>true - ok;otherwise  false.</returns>
        private bool HasSameCertificate(DtlsConfiguration configuration) {
            // Two configurations without a certificate count as the same.
            bool hasCertificate = configuration != null && configuration.GetCertificate() != null;
            if (this.Configuration == null || this.Configuration.GetCertificate() == null) {
                return !hasCertificate;
            }
            // Thumbprint strings are compared character by character.
            return hasCertificate && this.Configuration.GetCertificate().Thumbprint.SequenceEqual(configuration.GetCertificate().Thumbprint);
        }

        /// <summary>Disposes the TLS contexts.</summary>
        private void DisposeContexts() {
            if (this.serverContext != null) {
                this.serverContext.Dispose();
                this.serverContext = null;
            }

            if (this.clientContext != null) {
                this.clientContext.Dispose();
                this.clientContext = null;
            }
        }

        /// <summary>
        /// Creates the server and client TLS contexts for the certificate.
        /// </summary>
        private void CreateContexts(X509Certificate2 certificate, TlsSession.ServerIdentity identity) {
            // Old contexts are always disposed first; if a certificate is required but missing,
            // the server is left without contexts, so no new TLS sessions start.
            this.DisposeContexts();
            if (this.requireCertificate && certificate == null) return;
            this.serverContext = new TlsSession.ServerContext(certificate, true, true, identity);
            this.clientContext = new TlsSession.ServerContext(certificate, false, true, identity);
        }

        /// <summary>
        /// DTLS server set server key-pair and certificates - force close sessions.
        /// </summary>
        public override void ApplyConfiguration(DtlsConfiguration configuration) {
            bool changed = false;
            TlsSession.ServerIdentity identity;
            lock (this.SyncRoot) {
                // Must run before SetConfiguration, because it compares against the configuration
                // still in place.
                bool same = HasSameCertificate(configuration);
                this.serverName = configuration != null
                    ? configuration.GetServerName()
                    : null;
                identity = new TlsSession.ServerIdentity(this.serverName);
                // A changed server name forces new contexts even when the certificate is
                // unchanged.
                if (this.clientContext != null && !identity.Matches(this.clientContext.GetIdentity())) same = false;
                base.SetConfiguration(configuration);
                if (!same) {
                    this.CreateContexts(configuration == null ? null : configuration.GetCertificate(), identity);
                    changed = true;
                }
            }

            // Runs outside SyncRoot because CloseSessions takes SyncRoot and each session's lock
            // itself; only TLS not matching the new certificate or identity is disposed.
            if (changed) this.CloseSessions(false, identity);
        }

        /// <summary>
        /// DTLS server force to close ALL session - destroy the X.509 server certificates.
        /// </summary>
        public void StopSessions() {
            // Only asks the contexts to close their sessions; the session dictionary is left as
            // is.
            lock (this.SyncRoot) {
                if (this.serverContext != null) {
                    this.serverContext.CloseSessions(false);
                }

                if (this.clientContext != null) {
                    this.clientContext.CloseSessions(false);
                }
            }
        }

        /// <summary>
        /// Release DTLS server resources - destroy server and client X.509 contexts.
        /// </summary>
        protected override void ReleaseResources(bool disposing) {
            TlsSession.ServerContext oldServerContext;
            TlsSession.ServerContext oldClientContext;
            lock (this.SyncRoot) {
                // Detaching the contexts under the lock makes HandleDatagram stop creating server
                // TLS from here on.
                oldServerContext = this.serverContext;
                oldClientContext = this.clientContext;
                this.serverContext = null;
                this.clientContext = null;
            }

            // Closed before and after the base release so sessions added while the base stops are
            // closed too.
            this.CloseSessions(true);
            base.ReleaseResources(disposing);
            this.CloseSessions(true);
            this.DisposeContexts();
            // Contexts are disposed only after every session's TLS has been closed.
            if (oldServerContext != null) oldServerContext.Dispose();
            if (oldClientContext != null) oldClientContext.Dispose();
        }

        /// <summary>Close DTLS server session.</summary>
        /// <param name="all">true - all sessions and certificates.</param>
        /// <param name="identity">sessions matching this identity are kept;otherwise terminate all session.</param>
        private void CloseSessions(bool all, TlsSession.ServerIdentity identity = null) {
            DtlsSession[] connections;
            lock (this.SyncRoot) {
                // Snapshot under SyncRoot so disposal below runs without holding the server lock.
                connections = this.sessions.Values.ToArray();
            }

            foreach (DtlsSession connection in connections) {
                TlsSession clientTls = null;
                TlsSession serverTls = null;
                lock (connection.SyncRoot) {
                    X509Certificate2 certificate = connection.GetCertificate();
                    clientTls = connection.ClientTls;
                    serverTls = connection.ServerTls;
                    // A TLS still on the current context's certificate or the session's own
                    // certificate, and matching the identity, is kept by clearing the local
                    // reference.
                    if (clientTls != null
                        && !all
                        && (this.clientContext != null
                            && clientTls.GetCertificate().Thumbprint == this.clientContext.GetCertificate().Thumbprint
                            || certificate != null
                            && clientTls.GetCertificate().Thumbprint == certificate.Thumbprint)
                        && (identity == null || clientTls.MatchesIdentity(identity))) {
                        clientTls = null;
                    }

                    if (serverTls != null
                        && !all
                        && (this.clientContext != null
                            && serverTls.GetCertificate().Thumbprint == this.serverContext.GetCertificate().Thumbprint
                            || certificate != null
                            && serverTls.GetCertificate().Thumbprint == certificate.Thumbprint)
                        && (identity == null || serverTls.MatchesIdentity(identity))) {
                        serverTls = null;
                    }
                }

                // Disposed outside the session lock.
                if (clientTls != null) clientTls.Dispose();
                if (serverTls != null) serverTls.Dispose();
            }
        }

        /// <summary>Release all <see cref="DtlsSession"/>.</summary>
        protected override void Stop() {
            // Receiving stops first so no datagram creates a session while the existing ones are
            // closed.
            this.StopReceiving();
            this.CloseSessions(true);
            base.Stop();
            this.CloseSessions(true);
        }

        /// <summary>Close disposable or expired <see cref="DtlsSession"/>.</summary>
        internal void RemoveConnection(DtlsSession connection) {
            lock (this.SyncRoot) {
                DtlsSession stored;
                // The reference check keeps a stale session from removing a newer one stored under
                // the same key.
                if (this.sessions.TryGetValue(connection.Key, out stored)
                    && ReferenceEquals(stored, connection)) {
                    connection.Detach();
                    this.sessions.Remove(connection.Key);
                }
            }
        }

        /// <summary>Checks the client address against the local address and mask.</summary>
        private bool IsAddressAllowed(IPAddress address) {
            // An address of another family never matches the local address.
            if (this.localEndPoint.Address.AddressFamily != address.AddressFamily)
                return false;

            // check IP address for filter
            if (this.GetAddressMask() != null) {
                //  192.168.66.0  & 255.255.255.0 ->  192.168.66.0
                byte[] local = this.localEndPoint.Address.GetAddressBytes();
                byte[] remote = address.GetAddressBytes();
                byte[] mask = this.GetAddressMask().GetAddressBytes();
                for (int i = 0; i < local.Length; i++)
                    if (((local[i] ^ remote[i]) & mask[i]) != 0) return false;
            }

            return true;
        }

        /// <summary>Raise <see cref="OnConnected"/> on the next datagram.</summary>
        protected override void MarkReceivePending() {
            // Read and cleared by the next HandleDatagram call.
            this.receivePending = true;
        }

        public static int DefaultRetries = 5;

        /// <summary>Parse raw datagram.</summary>
        /// <param name="remote">client UDP endpoint.</param>
        /// <param name="buffer">raw datagram.</param>
        /// <param name="offset">offset raw.</param>
        /// <param name="count">length raw.</param>
        /// <param name="channel">used channel for datagram.</param>
        protected override void HandleDatagram(
            IPEndPoint     remote,
            byte[]         buffer,
            int            offset,
            int            count,
            byte           channel) {
            // Bit 0 gives the direction (set: a server-started session, handled by ClientTls); the
            // other bits give the index, e.g. channel 5 is outgoing, index 2.
            bool outgoing = (channel & 1) != 0;
            byte index = (byte)(channel >> 1);

            if (this.receivePending) // front client datagram
            {
                // Cleared before the handler runs, so OnConnected fires once per pending mark.
                this.receivePending = false;
                if (this.OnConnected != null) {
                    this.OnConnected(this);
                }
            }

            // The index is part of the key, so one endpoint can hold several sessions.
            DtlsSession.SessionKey key = new DtlsSession.SessionKey(NetHelper.GetEndpointKey(remote), index);

            DtlsSession connection = null;
            while (true) {
                TlsSession tls;
                bool created;
                bool changed;
                lock (this.sessionsLock) {
                    bool found;
                    lock (this.SyncRoot) {
                        found = this.sessions.TryGetValue(
                            key,
                            out connection);
                    }

                    if (!found) {
                        // Filter and shutdown apply only to unknown keys; existing sessions keep
                        // receiving.
                        if (!this.IsAddressAllowed(remote.Address) || this.IsShutdown()) return;
                        if (this.NewConnection != null) {
                            try {
                                // A throwing factory is reported and, like a null result, drops
                                // the datagram.
                                connection = this.NewConnection(this, remote, (byte)(channel >> 1));
                            } catch (Exception ex) {
                                if (NetHelper.ErrorHandler != null) {
                                    NetHelper.ErrorHandler(ex);
                                }
                            }
                        }

                        if (connection == null) return;
                        lock (this.SyncRoot) {
                            this.sessions.Add(key, connection);
                        }
                    }
                }

                tls = null;
                created = false;
                changed = false;
                lock (
                    connection.SyncRoot) // DTLS not support parallel process datagram messages from one session id (one master)
                {
                    // Retry the lookup so the datagram is not handed to a session being torn down.
                    if (connection.IsClosing) {
                        continue;
                    }

                    connection.ReceiveCount++;
                    tls = outgoing ? connection.ClientTls : connection.ServerTls;
                    if (tls == null) {
                        // Outgoing datagrams never start TLS here; server-started TLS comes only
                        // from GetSession. A session left with no TLS at all is removed.
                        if (outgoing || this.serverContext == null || this.IsShutdown()) {
                            if (connection.ServerTls == null
                                && connection.ClientTls == null) {
                                this.RemoveConnection(connection);
                            }

                            return;
                        }

                        created = true;
                        // Only a client-started handshake creates ServerTls here; it is started
                        // before it is published on the session.
                        tls = connection.CreateTls(this.serverContext);
                        tls.Start();
                        connection.ServerTls = tls;
                        connection.Touch();
                        changed = true;
                    }
                }

                try {
                    tls.Process(buffer, offset, count);
                } catch (Exception ex) {
                    DtlsException dtlsError = ex as DtlsException;
                    // Failures on a TLS created by this datagram and expected DTLS errors are only
                    // logged; others go to ErrorHandler when one is set.
                    if (!created && (dtlsError == null || !dtlsError.IsExpected()) && NetHelper.ErrorHandler != null) {
                        NetHelper.ErrorHandler(ex);
                    } else {
                        this.Log(
                            "Error processing {0}b DTLS message from {1} {2}: {3}",
                            count,
                            remote,
                            outgoing ? "srv->cli" : "cli->srv",
                            ex);
                    }

                    // Non-DTLS exceptions always dispose the TLS; DTLS errors dispose it only when
                    // it cannot recover.
                    if (dtlsError == null || !tls.CanRecover()) {
                        tls.Dispose();
                        changed = true;
                    }
                }

                // Cleanup runs only when a TLS was created or disposed.
                if (changed) DtlsSession.Cleanup();
                return;
            }
        }

        /// <summary>Gets client TLS context for <see cref="DtlsSession"/>.</summary>
        /// <param name="connection"><see cref="DtlsSession"/>.</param>
        /// <returns><see cref="TlsSession"/>.</returns>
        internal TlsSession GetSession(DtlsSession connection) {
            // Order of preference: pending TLS, client TLS, an open server TLS with nothing
            // pending, then a new client TLS.
            if (connection.PendingTls != null) {
                return connection.PendingTls;
            }

            if (connection.ClientTls != null) {
                return connection.ClientTls;
            }

            if (connection.ServerTls != null && !connection.ServerTls.IsClosed() && connection.PendingCount == 0) {
                return connection.ServerTls;
            }

            // A new outgoing TLS is made only while listening and with a client context; otherwise
            // null.
            if (this.IsListening() && this.clientContext != null) {
                TlsSession tls = connection.CreateTls(this.clientContext);
                connection.ClientTls = tls;
                try {
                    tls.Start();
                } catch {
                    // Cleared on failure so the next call tries again instead of reusing a TLS
                    // that did not start.
                    connection.ClientTls = null;
                    throw;
                }

                return tls;
            }

            return null;
        }

        /// <summary>Count open TLS sessions.</summary>
        /// <returns><see cref="int"/>.</returns>
        public int CountOpenSessions() {
            // Each session counts up to two: its client TLS and its server TLS.
            int count = 0;
            List<DtlsSession> connections;
            lock (this.SyncRoot) {
                connections = new List<DtlsSession>(this.sessions.Values);
            }

            foreach (DtlsSession connection in connections) {
                lock (connection.SyncRoot) {
                    if (connection.ClientTls != null
                        && connection.ClientTls.IsOpen()) count++;
                    if (connection.ServerTls != null
                        && connection.ServerTls.IsOpen()) count++;
                }
            }

            return count;
        }

        /// <summary>Resets all <see cref="DtlsSession"/>.</summary>
        public void ResetConnections() {
            List<DtlsSession> connections;
            lock (this.SyncRoot) {
                connections = new List<DtlsSession>(this.sessions.Values);
            }

            // Reset runs on the snapshot, outside the server lock.
            foreach (DtlsSession connection in connections) connection.Reset(true, true);
        }

        /// <summary>Gets <see cref="DtlsSession"/>.</summary>
        /// <param name="remote">DTLS client UDP endpoint.</param>
        /// <param name="allowNew">if true then create new <see cref="DtlsSession"/>;otherwise null. Default: true.</param>
        /// <param name="index">session index.</param>
        /// <returns><see cref="DtlsSession"/>.</returns>
        public DtlsSession GetOrCreateConnection(IPEndPoint remote, bool allowNew = true, byte index = 0) {
            DtlsSession.SessionKey key = new DtlsSession.SessionKey(NetHelper.GetEndpointKey(remote), index);
            DtlsSession connection = null;
            bool found;
            DtlsSession result;
            while (true) {
                // Same locking pattern as HandleDatagram: sessionsLock around find-or-create,
                // SyncRoot only for the dictionary.
                lock (this.sessionsLock) {
                    lock (this.SyncRoot) {
                        if (!this.IsListening()) {
                            result = null;
                            break;
                        }

                        found = this.sessions.TryGetValue(
                            key,
                            out connection);
                    }

                    if (!found) {
                        if (!allowNew) {
                            result = null;
                            break;
                        }

                        if (!this.IsAddressAllowed(remote.Address)) {
                            result = null;
                            break;
                        }

                        if (this.NewConnection != null) {
                            try {
                                connection = this.NewConnection(this, remote, index);
                            } catch (Exception ex) {
                                if (NetHelper.ErrorHandler != null) {
                                    NetHelper.ErrorHandler(ex);
                                }
                            }
                        }

                        if (connection == null) {
                            result = null;
                            break;
                        }

                        lock (this.SyncRoot) {
                            this.sessions.Add(key, connection);
                        }
                    }
                }

                // GetSession runs while this session's lock is held.
                lock (connection.SyncRoot) {
                    if (connection.IsClosing) {
                        continue;
                    }

                    TlsSession tls = this.GetSession(connection);

                    // When no TLS could be obtained, the entry is removed so no empty session
                    // stays in the dictionary.
                    if (connection.ClientTls == null
                        && connection.ServerTls == null) {
                        this.RemoveConnection(connection);
                        result = null;
                        break;
                    }

                    result = connection;
                }

                break;
            }

            return result;
        }
    }
}
