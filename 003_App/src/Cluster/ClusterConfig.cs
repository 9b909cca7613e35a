/*
 * Holds one cluster's member list, port, secrets, sequence number, global settings and one-time
 * key, and converts them to and from an XML topology document. FromXml reads a document into a
 * ClusterConfig and parses each member's comma-separated address text into NodeAddress values. The
 * write methods edit an existing XmlDocument in place and report whether anything changed, so a
 * caller can skip saving an unchanged file; UpdateAll runs them in the order they need. Static
 * helpers compare configurations and members by content, and NodeEntry.SetAddresses rewrites a
 * peer's address ports for the local side.
 */
namespace Cluster
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Xml;
    using App.Persistence;

    /// <summary>
    /// Container for cluster information.
    /// </summary>
    public class ClusterConfig
    {
        /// <summary>
        /// Array of known settings.
        /// </summary>
        internal static readonly GlobalSettingInfo[] SettingDefinitions = new[]
        {
            new GlobalSettingInfo
            {
                // Each entry pairs a dotted ID with a value type and a default, both held as text,
                // so a consumer must parse DefaultValue according to ValueType. FromXml and
                // MergeGlobalSettings store any setting name they find, whether or not it is
                // listed here.
                ID =
                    "timeout.ping",
                ValueType = "int",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Timeouts",
                Description = "The timeout period for a successful ping before taking actions, in seconds.",
                Name = "PingTimeout",
                DefaultValue = "9"
            },
            new GlobalSettingInfo
            {
                ID =
                    "timeout.form",
                ValueType = "int",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Timeouts",
                Description = "The timeout period for members to accept a group membership proposal, in seconds.",
                Name = "FormTimeout",
                Internal = true,
                DefaultValue = "4"
            },
            new GlobalSettingInfo
            {
                ID =
                    "interval.keepalive",
                ValueType = "int",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Timeouts",
                Description = "The TCP keepalive interval to set on node-to-node TCP connections, in seconds.  TCP connections are deprecated in favor of UDP.",
                Name = "KeepaliveInterval",
                Internal = true,
                DefaultValue = "7200"
            },
            new GlobalSettingInfo
            {
                ID = "relaybroadcast.enabled",
                ValueType = "bool",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Broadcast Settings",
                Description = "Enable or Disable broadcast relay.",
                Name = "RelayBroadcast",
                DefaultValue = "true"
            },
            new GlobalSettingInfo
            {
                ID = "beacons.enabled",
                ValueType = "bool",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "Enable or Disable LAN beacons for finding peers.",
                Name = "Beacons",
                DefaultValue = "true"
            },
            new GlobalSettingInfo
            {
                ID = "nat.agent",
                ValueType = "string",
                FeaturesRequired = "CLUST,NAT",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "The comma delimited list of MatchMaking agents used to resolve cluster member servers across clouds.",
                Name = "NATMatchAgent",
                DefaultValue = "match.example"
            },
            new GlobalSettingInfo
            {
                ID = "nat.enabled",
                ValueType = "bool",
                FeaturesRequired = "CLUST,NAT",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "Enable or Disable registration with MatchMaking agent.",
                Name = "NATEnabled",
                DefaultValue = "false"
            },
            new GlobalSettingInfo
            {
                ID = "nat.dnsrefresh",
                ValueType = "int",
                FeaturesRequired = "CLUST,NAT",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "DNS refresh interval for MatchMaking agent, in seconds.",
                Name = "NATDNSRefresh",
                DefaultValue = "1800"
            },
            new GlobalSettingInfo
            {
                ID = "nat.keepalive",
                ValueType = "int",
                FeaturesRequired = "CLUST,NAT",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "Heartbeat interval for non-coordinator peers connected over NAT routes, in seconds.",
                Name = "NATKeepAlive",
                DefaultValue = "30"
            },
            new GlobalSettingInfo
            {
                ID = "nat.randomport",
                ValueType = "string",
                FeaturesRequired = "CLUST,NAT",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "Local UDP port to bind to for communication across NATs.  Can be " +
                              "0 or empty to choose a pseudorandom port based on the hostname, -1 to disable NAT " +
                              "endpoints and use the primary endpoints instead, or a specific integer port number.  " +
                              "A single value will apply to all members.  Use \"NODE1=12345,NODEX=0,NODEY=-1\" to " +
                              "specify settings for specific members.",
                Name = "NATRandomPort",
                Internal = true,
                DefaultValue = ""
            },
            new GlobalSettingInfo
            {
                ID = "nat.cooldown.grace",
                ValueType = "int",
                FeaturesRequired = "CLUST,NAT",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description =
                    "Time to wait without network contact before entering NAT cooldown period, in seconds.  Set to 0 to disable NAT cooldown.",
                Name = "NATCooldownGrace",
                Internal = true,
                DefaultValue = "300"
            },
            new GlobalSettingInfo
            {
                ID = "nat.cooldown.wait",
                ValueType = "int",
                FeaturesRequired = "CLUST,NAT",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "NAT cooldown period length, in seconds.",
                Name = "NATCooldownWait",
                Internal = true,
                DefaultValue = "300"
            },
            new GlobalSettingInfo
            {
                ID = "natagent.heartbeat",
                ValueType = "int",
                FeaturesRequired = "CLUST,NAT",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "How often members check in with MatchMaking agents, in seconds.",
                Name = "NATAgentHeartbeat",
                DefaultValue = "60"
            },
            new GlobalSettingInfo
            {
                ID = "natagent.doubleping",
                ValueType = "int",
                FeaturesRequired = "CLUST,NAT",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "How often members issue a double-ping to MatchMaking agents, in seconds.",
                Name = "NATAgentDoublePing",
                Internal = true,
                DefaultValue = "600"
            },
            new GlobalSettingInfo
            {
                ID = "udp.bufsize",
                ValueType = "int",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "UDP socket buffer size, in bytes.",
                Name = "UDPBufSize",
                DefaultValue = "1048576"
            },
            new GlobalSettingInfo
            {
                ID = "udp.rxbufsize",
                ValueType = "int",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "UDP socket receive buffer size, in bytes.",
                Name = "UDPRxBufSize",
                Internal = true,
                DefaultValue = "1048576"
            },
            new GlobalSettingInfo
            {
                ID = "udp.txbufsize",
                ValueType = "int",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "UDP socket transmit buffer size, in bytes.",
                Name = "UDPTxBufSize",
                Internal = true,
                DefaultValue = "1048576"
            },
            new GlobalSettingInfo
            {
                ID = "udp.capture",
                ValueType = "string",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "Filename to save UDP packet captures to. Can be \"FILENAME.pcap\" to capture into " +
                              "FILENAME.pcap on all members, or \"NODE1=FILENAME.pcap,NODEX=otherfile.pcap\" to enable capture " +
                              "on select members.",
                Name = "UDPCapture",
                Internal = true,
                DefaultValue = ""
            },
            new GlobalSettingInfo
            {
                ID = "dtls.options",
                ValueType = "string",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "DTLS protocol options: <key>[=value][,<key>[=value]...]  Current recognized keys include \"minproto\" and " +
                              "\"maxproto\".  Recognized values include \"dtls1.0\" and \"dtls1.2\".",
                Name = "DTLSOptions",
                Internal = true,
                DefaultValue = ""
            },
            new GlobalSettingInfo
            {
                ID = "dtls.maxproto",
                ValueType = "string",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "[Deprecated] DTLS maximum protocol level to allow. Recognized values include " +
                              "\"dtls1.0\" and \"dtls1.2\".",
                Name = "DTLSMaxProto",
                Internal = true,
                DefaultValue = ""
            },
            new GlobalSettingInfo
            {
                ID = "debug.gmdelay",
                ValueType = "bool",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "Enable delay debugging and stack trace capture for the DxCMonitor group manager thread.",
                Name = "GMDelayDebug",
                Internal = true,
                DefaultValue = "false"
            },
            new GlobalSettingInfo
            {
                ID = "debug.dtls",
                ValueType = "bool",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "Enable additional logging for DTLS associations.",
                Name = "DTLSDebug",
                Internal = true,
                DefaultValue = "false"
            },
            new GlobalSettingInfo
            {
                ID = "debug.natagent",
                ValueType = "bool",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "Enable additional debugging for NAT Agent interactions.",
                Name = "NATAgentDebug",
                Internal = true,
                DefaultValue = "false"
            },
            new GlobalSettingInfo
            {
                ID = "fips.ignore",
                ValueType = "bool",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "Do not raise alerts if DTLS is unavailable.",
                Name = "FIPSIgnore",
                Internal = true,
                DefaultValue = "false"
            },
            new GlobalSettingInfo
            {
                ID = "tunnel.connecttimeout",
                ValueType = "int",
                FeaturesRequired = "CLUST,TUN",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "Tunnel destination connection timeout, in seconds.",
                Name = "TunnelConnectTimeout",
                DefaultValue = "5"
            },
            new GlobalSettingInfo
            {
                ID = "tunnel.maxpending",
                ValueType = "int",
                FeaturesRequired = "CLUST,TUN",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "The maximum number of tunnels waiting to connect.",
                Name = "TunnelMaxPending",
                DefaultValue = "5"
            },
            new GlobalSettingInfo
            {
                ID = "tunnel.bufsize",
                ValueType = "int",
                FeaturesRequired = "CLUST,TUN",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "The maximum buffer size for tunnels in bytes.",
                Name = "TunnelBufSize",
                DefaultValue = "1048576"
            },
            new GlobalSettingInfo
            {
                ID = "client.heartbeat",
                ValueType = "int",
                FeaturesRequired = "CLUST,TUN",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "The remote client heartbeat interval. How often the server checks the remote client connection for alive status, in seconds.",
                Name = "ClientHeartBeat",
                DefaultValue = "20",
                Products = "DxEnterprise,DxOdyssey"
            },
            new GlobalSettingInfo
            {
                ID =
                    "join.wait",
                ValueType = "int",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "The length of time to wait for new members to join the group before responding to membership commands, in seconds.",
                Name = "JoinWait",
                Internal = true,
                DefaultValue = "5"
            },
            new GlobalSettingInfo
            {
                ID =
                    "membername.lookup",
                ValueType = "bool",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "Whether to perform hostname lookup on peer names to find addresses.",
                Name = "MemberNameLookup",
                DefaultValue = "false"
            },
            new GlobalSettingInfo
            {
                ID =
                    "membername.alerts",
                ValueType = "bool",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "Whether to raise alerts for hostname lookup failures for peer names.",
                Name = "MemberNameAlerts",
                DefaultValue = "true"
            },
            new GlobalSettingInfo
            {
                ID =
                    "membername.suffix",
                ValueType = "string",
                FeaturesRequired = "CLUST",
                ServiceOwner = "dxcluster",
                Category = "Networking",
                Description = "List of suffixes to append when performing hostname lookup on members, delimited by commas (\",\").",
                Name = "MemberNameSuffix",
                DefaultValue = ""
            },
        };

        /// <summary>
        /// Port for cluster ring communication.
        /// </summary>
        private const int DEFAULT_DX_PORT_UDP = 7981;

        /// <summary>
        /// The cluster members.
        /// </summary>
        public List<NodeEntry> Nodes;

        /// <summary>
        /// The UDP port.
        /// </summary>
        public int Port;

        /// <summary>
        /// The configuration sequence number.
        /// </summary>
        public ulong Sequence;

        /// <summary>
        /// The global settings.
        /// </summary>
        public Dictionary<string, string> GlobalSettings;

        /// <summary>
        /// The cluster secret.
        /// </summary>
        public string Secret;

        /// <summary>
        /// The cluster identifier.
        /// </summary>
        public Guid ClusterId;

        /// <summary>
        /// The NAT secret.
        /// </summary>
        public byte[] NatSecret;

        /// <summary>
        /// The client secret.
        /// </summary>
        public byte[] ClientSecret;

        /// <summary>
        /// The one-time key.
        /// </summary>
        public byte[] OtpkKey;

        /// <summary>
        /// The expiration time of the one-time key.
        /// </summary>
        public DateTime OtpkExpiry;

        /// <summary>
        /// The XML document this configuration was loaded from.
        /// </summary>
        public XmlDocument Document;

        /// <summary>
        /// Comparer for byte arrays.
        /// </summary>
        private static ByteArrayComparer ByteComparer = new ByteArrayComparer();

        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterConfig"/> class.
        /// </summary>
        public ClusterConfig()
        {
            // Nodes and GlobalSettings start empty rather than null, so FromXml can add to them
            // directly and the write methods can enumerate them without null checks.
            this.Nodes = new List<NodeEntry>();
            this.GlobalSettings = new Dictionary<string, string>();
            // Port starts at the default. FromXml replaces it only with a valid udpport value, and
            // WriteAll omits the udpport element whenever Port still equals this default.
            this.Port = DEFAULT_DX_PORT_UDP;
        }

        /// <summary>
        /// Performs a deep copy of this object and all of its properties.
        /// </summary>
        /// <returns>The copy.</returns>
        public ClusterConfig Clone()
        {
            // The copy gets its own member list and settings dictionary, so adding or removing
            // members or settings on it leaves this instance unchanged.
            var ret = new ClusterConfig();
            ret.Nodes = new List<NodeEntry>();
            foreach (var m in this.Nodes)
            {
                // NodeEntry.Clone gives each copied member its own Addresses list.
                ret.Nodes.Add(m.Clone());
            }

            ret.Port = this.Port;
            ret.Sequence = this.Sequence;
            ret.GlobalSettings = new Dictionary<string, string>(this.GlobalSettings);
            ret.Secret = this.Secret;
            ret.ClusterId = this.ClusterId;
            ret.NatSecret = this.NatSecret;
            ret.ClientSecret = this.ClientSecret;
            ret.OtpkKey = this.OtpkKey;
            ret.OtpkExpiry = this.OtpkExpiry;
            // Document is null when the configuration was built in code or loaded from a document
            // whose root is nodes, and the copy then has no Document either.
            if (this.Document != null)
            {
                // XmlDocument.Clone copies the whole tree, so later WriteAll or UpdateAll calls on
                // one document do not show in the other.
                ret.Document = (XmlDocument) this.Document.Clone();
            }

            return ret;
        }

        /// <summary>
        /// Looks up the server entry for a member name.
        /// </summary>
        /// <param name="name">The member name to search for.</param>
        /// <param name="node">Out parameter, set to the member entry, or null if not found.</param>
        /// <returns>True if the name was found and <paramref name="node" /> was set.</returns>
        public bool TryGetNode(string name, out NodeEntry node)
        {
            // A null member list is treated the same as an empty one.
            if (this.Nodes != null)
            {
                foreach (var m in this.Nodes)
                {
                    // Names match case-insensitively and the first match wins. FromXml stores
                    // names upper-cased, so "node1" finds "NODE1".
                    if (m.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        node = m;
                        return true;
                    }
                }
            }

            // On failure the out parameter is always set to null.
            node = null;
            return false;
        }

        /// <summary>
        /// Looks up the UDP endpoint for a member name.
        /// </summary>
        /// <param name="name">The member name to search for.</param>
        /// <returns>The UDP endpoint, or null if no member found or no endpoint.</returns>
        public IPEndPoint GetNodeEndpoint(string name)
        {
            if (this.Nodes != null)
            {
                foreach (var m in this.Nodes)
                {
                    // Uses the same case-insensitive, first-match rule as TryGetNode.
                    if (m.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        // Endpoint, which FromXml fills from active_ip, takes precedence over the
                        // configured address list.
                        if (m.Endpoint != null)
                        {
                            return m.Endpoint;
                        }

                        if (m.Addresses != null)
                        {
                            foreach (var ep in m.Addresses)
                            {
                                if (ep.Endpoint != null) return ep.Endpoint;
                            }
                        }

                        // The search stops at the first name match even if that member has no
                        // endpoint, so a later entry with the same name is never consulted.
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Parses a comma-delimited list of IP addresses.
        /// </summary>
        /// <param name="list">The list of addresses.</param>
        /// <returns>The list.</returns>
        private static List<NodeAddress> ParseIPList(string list)
        {
            // Null or empty input returns an empty list, never null. FromXml skips a member whose
            // list comes back empty.
            var ret = new List<NodeAddress>();
            if (list != null && list.Length > 0)
            {
                var addrs = list.Split(',');
                foreach (var q in addrs)
                {
                    // dpix and port are reset for each entry because the bracketed branch reads
                    // both after the port-suffix check below.
                    int dpix = 0, port = 0;
                    var tq = q.Trim();
                    if (tq.Length == 0) continue; // an empty entry, e.g. after a trailing comma
                    var entry = new NodeAddress();
                    // A plain IP endpoint is tried first, with 0 passed as the default port. Any
                    // text this parser rejects falls through to the name forms below.
                    if (Common.TryParseIPEndPoint(tq, out entry.Endpoint, 0))
                    {
                        entry.Kind = AddressKind.Endpoint;
                    }
                    else
                    {
                        bool bracketed;
                        // An entry not starting with '{' can never be bracketed.
                        if (tq[0] != '{')
                        {
                            bracketed = false;
                        }
                        else if (tq[tq.Length - 1] == '}')
                        {
                            // A brace at each end, as in "{db1}", is a bracketed name with no
                            // port, and port stays 0.
                            bracketed = true;
                        }
                        else
                        {
                            // This handles the "{name}:port" form. For "{db1}:8000", dpix is 5,
                            // tq[4] is '}', and 8000 is in range, so the entry is bracketed.
                            // "{db1}:0" and "{db1" fail and fall through to a plain hostname.
                            dpix = tq.LastIndexOf(':');
                            bracketed = dpix > 0
                                        && tq[dpix - 1] == '}'
                                        && int.TryParse(tq.Substring(dpix + 1), out port)
                                        && port > 0 && port <= 0xFFFF;
                        }

                        if (bracketed)
                        {
                            entry.Kind = AddressKind.Bracketed;
                            // port is nonzero only when the ":port" suffix was accepted, so a
                            // nonzero value selects the form with a port.
                            if (port != 0)
                            {
                                entry.Endpoint = new IPEndPoint(IPAddress.Any, port);
                                // Substring(1, dpix - 2) drops the opening brace and the '}'
                                // before the colon. For "{db1}:8000", dpix is 5 and Host becomes
                                // "db1".
                                entry.Host = tq.Substring(1, dpix - 2);
                            }
                            else
                            {
                                // Only the outer braces are removed, so colons inside are kept:
                                // "{a:1}" gives Host "a:1" with no endpoint.
                                entry.Host = tq.Substring(1, tq.Length - 2);
                            }
                        }
                        else if (tq[0] == '*')
                        {
                            // Only "*:" followed by at least one more character carries a pattern
                            // or a port. "*", "*:" and "*x" all give a bare wildcard with no Host
                            // and no Endpoint.
                            entry.Kind = AddressKind.Wildcard;
                            if (tq.Length > 2 && tq[1] == ':')
                            {
                                string pf = tq.Substring(2);
                                // The last colon separates an optional host pattern from an
                                // optional port.
                                dpix = pf.LastIndexOf(':');
                                // For "*:8000", pf holds no colon and parses as a port. The
                                // endpoint becomes Any:8000 and pf is cleared, so Host stays null.
                                if (dpix < 0 && int.TryParse(pf, out port) && port > 0 && port <= 0xFFFF)
                                {
                                    entry.Endpoint = new IPEndPoint(IPAddress.Any, port);
                                    pf = null;
                                }
                                else if (int.TryParse(pf.Substring(dpix + 1), out port) && port > 0 &&
                                         port <= 0xFFFF)
                                {
                                    // For "*:10.0.*:8000", pf is "10.0.*:8000" and dpix is 6. The
                                    // port 8000 is split off and Host becomes "10.0.*".
                                    pf = pf.Substring(0, dpix);
                                    entry.Endpoint = new IPEndPoint(IPAddress.Any, port);
                                }

                                // If no port was accepted, the whole text after "*:" stays as
                                // Host. For example, "*:10.0.*" gives Host "10.0.*" with no
                                // Endpoint.
                                entry.Host = pf;
                            }
                        }
                        else
                        {
                            // Anything else is kept verbatim as a hostname, including a malformed
                            // bracket such as "{db1".
                            entry.Kind = AddressKind.Hostname;
                            entry.Host = tq;
                        }
                    }

                    // Each nonblank entry yields exactly one NodeAddress in input order. SameNode
                    // compares address lists in that order.
                    ret.Add(entry);
                }
            }

            return ret;
        }

        /// <summary>
        /// Loads a configuration from an XML document.
        /// </summary>
        /// <param name="xd">The XML document to load.</param>
        /// <returns>The configuration.</returns>
        public static ClusterConfig FromXml(XmlDocument xd)
        {
            var ret = new ClusterConfig();

            // Two layouts are accepted. A root named nodes holds only the member list. Any other
            // root holds a nodes child plus cluster-wide elements, and only that layout reads the
            // port, secrets, settings and one-time key and sets Document.
            var xe = xd.DocumentElement;
            // If the document is empty, xe is null and the result is an empty configuration with
            // the default port.
            if (xe != null && xe.Name != "nodes")
            {
                // When the root has no nodes child, xe becomes null and the configuration loads
                // with no members.
                xe = (XmlElement) xe.SelectSingleNode("nodes");

                // udpport is read before the member loop because active_ip parsing there passes
                // ret.Port as the default port.
                var udpport = (XmlElement) xd.DocumentElement.SelectSingleNode("udpport");
                if (udpport != null)
                {
                    int up;
                    // Values from 1 to 65535 are accepted. Missing, zero, negative, too large or
                    // nonnumeric text keeps the default port.
                    if (int.TryParse(udpport.InnerText, out up) && up > 0 && up < 0x10000)
                    {
                        ret.Port = up;
                    }
                }

                var secret = (XmlElement) xd.DocumentElement.SelectSingleNode("secret");
                // A missing, empty or whitespace-only secret leaves Secret null.
                if (secret != null && !string.IsNullOrWhiteSpace(secret.InnerText))
                {
                    ret.Secret = secret.InnerText;
                }

                var clusterid = (XmlElement) xd.DocumentElement.SelectSingleNode("clusterid");
                if (clusterid != null)
                {
                    // A malformed clusterid leaves ClusterId as Guid.Empty, and WriteAll then
                    // omits the element.
                    Guid.TryParse(clusterid.InnerText, out ret.ClusterId);
                }

                var seq = (XmlElement) xd.DocumentElement.SelectSingleNode("seq");
                if (seq != null)
                {
                    // Unparseable seq text leaves Sequence at 0.
                    ulong.TryParse(seq.InnerText, out ret.Sequence);
                }

                var gs = (XmlElement) xd.DocumentElement.SelectSingleNode("globalsettings");
                if (gs != null)
                {
                    foreach (XmlElement node in gs.SelectNodes("setting"))
                    {
                        // A setting element needs both attributes. A value="" attribute is kept
                        // and stored as an empty string.
                        if (!node.HasAttribute("name") || !node.HasAttribute("value"))
                        {
                            continue;
                        }

                        var name = node.GetAttribute("name");
                        var value = node.GetAttribute("value");
                        if (value == null)
                        {
                            value = string.Empty;
                        }

                        // When a name repeats, the first element wins. MergeGlobalSettings later
                        // deletes the repeats from the document.
                        if (!ret.GlobalSettings.ContainsKey(name))
                        {
                            ret.GlobalSettings.Add(name, value);
                        }
                    }
                }

                var natSecret = (XmlElement) xd.DocumentElement.SelectSingleNode("natsecret");
                if (natSecret != null)
                {
                    byte[] ns = null;
                    // Invalid Base64 is swallowed and leaves NatSecret null, the same as a missing
                    // element. An empty element decodes to a zero-length array.
                    try
                    {
                        ns = Convert.FromBase64String(natSecret.InnerText);
                    }
                    catch
                    {
                    }

                    if (ns != null)
                    {
                        ret.NatSecret = ns;
                    }
                }

                var clientSecret = (XmlElement) xd.DocumentElement.SelectSingleNode("clientsecret");
                if (clientSecret != null)
                {
                    byte[] cs = null;
                    // Same rule as natsecret: bad Base64 leaves ClientSecret null.
                    try
                    {
                        cs = Convert.FromBase64String(clientSecret.InnerText);
                    }
                    catch
                    {
                    }

                    if (cs != null)
                    {
                        ret.ClientSecret = cs;
                    }
                }

                var otpk = (XmlElement) xd.DocumentElement.SelectSingleNode("otpk");
                // The key text must be nonempty, and ttl must match the sortable "s" pattern. The
                // time is read as UTC.
                if (otpk != null && otpk.HasAttribute("key") && !string.IsNullOrEmpty(otpk.GetAttribute("key"))
                    && otpk.HasAttribute("ttl") && DateTime.TryParseExact(otpk.GetAttribute("ttl"), "s", null,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var otpkTtl))
                {
                    byte[] otpkKey = null;
                    try
                    {
                        otpkKey = Convert.FromBase64String(otpk.GetAttribute("key"));
                    }
                    catch
                    {
                    }

                    // A key that decodes to zero bytes is ignored. Key and expiry are set
                    // together, so a key is never loaded without its expiry. An expired key still
                    // loads here; MergeOneTimeKey drops it on the next write.
                    if (otpkKey != null && otpkKey.Length > 0)
                    {
                        ret.OtpkKey = otpkKey;
                        // ToUniversalTime returns the parsed instant as UTC, so OtpkExpiry holds a
                        // UTC value.
                        ret.OtpkExpiry = otpkTtl.ToUniversalTime();
                    }
                }

                // Document refers to the caller's XmlDocument itself, not a copy.
                ret.Document = xd;
            }

            // Tracks upper-cased names already accepted, so a duplicate element is skipped.
            var names = new HashSet<string>();
            // Ensures at most one member is marked coordinator, whatever the file says.
            var coordinatorAssigned = false;

            if (xe != null)
            {
                foreach (XmlElement node in xe.SelectNodes("node"))
                {
                    // Name, status and role are upper-cased, so duplicate detection and the
                    // COORDINATOR test ignore case. A missing attribute becomes an empty string.
                    var cname = node.HasAttribute("name") ? node.GetAttribute("name").ToUpper() : string.Empty;
                    var status = node.HasAttribute("status") ? node.GetAttribute("status").ToUpper() : string.Empty;
                    var role = node.HasAttribute("role") ? node.GetAttribute("role").ToUpper() : string.Empty;
                    var ip = node.HasAttribute("active_ip") ? node.GetAttribute("active_ip") : string.Empty;
                    var os = node.HasAttribute("os") ? node.GetAttribute("os") : string.Empty;

                    // pkhashes stays null when pubkey_hash is absent. When the attribute is
                    // present it becomes an array, possibly empty, and WriteNodes preserves that
                    // difference.
                    byte[][] pkhashes = null;
                    if (node.HasAttribute("pubkey_hash"))
                    {
                        var hashes = new List<byte[]>();
                        foreach (var hashstr in node.GetAttribute("pubkey_hash").Split(','))
                        {
                            if (!string.IsNullOrEmpty(hashstr))
                            {
                                // An entry that is not valid Base64 is dropped without error; the
                                // remaining hashes are kept.
                                try
                                {
                                    hashes.Add(Convert.FromBase64String(hashstr));
                                }
                                catch
                                {
                                }
                            }
                        }

                        pkhashes = hashes.ToArray();
                    }


                    // Hostnames are lower-cased and blank entries dropped. If none remain, the
                    // field stays null rather than becoming an empty array.
                    string[] cnames = null;
                    if (node.HasAttribute("hostname"))
                    {
                        var cnlist = new List<string>();
                        foreach (var hn in node.GetAttribute("hostname").Split(','))
                        {
                            if (!string.IsNullOrWhiteSpace(hn)) cnlist.Add(hn.ToLower());
                        }

                        if (cnlist.Count > 0) cnames = cnlist.ToArray();
                    }

                    // The address list is parsed before the checks below. An element without an ip
                    // attribute gets "" here, hence an empty list, and is skipped.
                    var parsedIps = ParseIPList(node.GetAttribute("ip"));

                    // A name starting with '.', such as ".node1", is rejected. An empty name
                    // passes this check.
                    if (!IsValidName(cname))
                    {
                        continue;
                    }

                    // Only the first element for a name is used, so NODE1 and node1 collapse into
                    // one member.
                    if (names.Contains(cname))
                    {
                        continue;
                    }

                    // A member must have at least one parsed address to be kept.
                    if (!parsedIps.Any())
                    {
                        continue;
                    }

                    IPEndPoint endpoint = null;
                    // ret.Port is passed as the default port for active_ip text, which is why
                    // udpport is read before this loop.
                    if (ip != null) Common.TryParseIPEndPoint(ip, out endpoint, ret.Port);
                    var memberInfo = new NodeEntry(cname);
                    memberInfo.Addresses = parsedIps;
                    memberInfo.Endpoint = endpoint;
                    memberInfo.PubKeyHashes = pkhashes;
                    // Any nonempty status counts as active. UpdateNodeStatus writes either
                    // "Active" or an empty string.
                    memberInfo.IsActive = status != "";
                    // Only the first COORDINATOR in document order is marked. Later ones load as
                    // ordinary members.
                    if (!coordinatorAssigned && role == "COORDINATOR")
                    {
                        memberInfo.IsCoordinator = true;
                        coordinatorAssigned = true;
                    }

                    memberInfo.OsName = os;
                    memberInfo.Hostnames = cnames;
                    ret.Nodes.Add(memberInfo);
                    names.Add(cname);
                }
            }

            return ret;
        }

        /// <summary>
        /// Converts an XmlDocument and rewrites the "nodes" element's subtree to reflect
        /// the current state of the node. Creates the nodes and its parent element if
        /// necessary. This will not effect other parts of the document.
        /// </summary>
        /// <param name="xd">The XML document to modify.</param>
        /// <param name="pruneRemoved">If true, remove nodes that are not listed in this configuration.</param>
        /// <returns>True if the document was modified, false if it was not.</returns>
        public bool WriteNodes(XmlDocument xd, bool pruneRemoved = false)
        {
            // modified is set only when something actually changes, so a false result means the
            // document was left untouched. This method writes only name, ip, pubkey_hash and
            // hostname; status, role, active_ip and os belong to UpdateNodeStatus.
            var modified = false;
            var namesSeen = new HashSet<string>();

            // An empty document first gets a default root element, so DocumentElement below is not
            // null.
            EnsureXmlRootNodeExists(xd);
            var elmMembers = (XmlElement) xd.DocumentElement.SelectSingleNode("nodes");
            if (elmMembers == null)
            {
                // A missing nodes element is created under the root, and that alone counts as a
                // change.
                elmMembers = xd.CreateElement("nodes");
                xd.DocumentElement.AppendChild(elmMembers);
                modified = true;
            }

            foreach (var ni in this.Nodes)
            {
                // namesSeen collects exact names for the prune step at the end.
                namesSeen.Add(ni.Name);
                XmlElement elmMember = null;
                // Existing elements are matched by exact, case-sensitive name. A configuration
                // loaded by FromXml holds upper-case names, so a file element named "node1" does
                // not match NODE1; a new NODE1 element is added, and the old one is removed only
                // when pruneRemoved is set.
                foreach (XmlElement candidate in elmMembers.SelectNodes("node"))
                {
                    if (candidate.HasAttribute("name") && candidate.GetAttribute("name") == ni.Name)
                    {
                        elmMember = candidate;
                        break;
                    }
                }

                if (elmMember == null)
                {
                    elmMember = xd.CreateElement("node");
                    elmMember.SetAttribute("name", ni.Name);
                    elmMembers.AppendChild(elmMember);
                    modified = true;
                }

                // The JoinAddresses text is the form ParseIPList reads back. A null address list
                // writes an empty ip attribute.
                var ipstr = ni.Addresses != null ? ClusterConfig.JoinAddresses(ni.Addresses) : "";
                string phstr = null;
                // The attribute is rewritten only when the text differs, so an unchanged address
                // list keeps modified false.
                if (!elmMember.HasAttribute("ip") || elmMember.GetAttribute("ip") != ipstr)
                {
                    modified = true;
                    elmMember.SetAttribute("ip", ipstr);
                }

                if (ni.PubKeyHashes != null)
                {
                    phstr = "";
                    var pkh = new List<string>();
                    foreach (var pk in ni.PubKeyHashes)
                    {
                        pkh.Add(Convert.ToBase64String(pk));
                    }

                    // An empty hash array leaves phstr as "". The pubkey_hash attribute is then
                    // kept empty instead of removed, and FromXml reads it back as an empty array
                    // rather than null.
                    if (pkh.Any()) phstr = string.Join(",", pkh);
                }

                // Null PubKeyHashes removes the attribute entirely.
                if (phstr == null)
                {
                    if (elmMember.HasAttribute("pubkey_hash"))
                    {
                        elmMember.RemoveAttribute("pubkey_hash");
                        modified = true;
                    }
                }
                else if (!elmMember.HasAttribute("pubkey_hash") || elmMember.GetAttribute("pubkey_hash") != phstr)
                {
                    elmMember.SetAttribute("pubkey_hash", phstr);
                    modified = true;
                }

                // Hostnames are written lower-case and comma-joined, with blanks skipped, matching
                // how FromXml reads them.
                string hnstr = null;
                if (ni.Hostnames != null)
                {
                    var hnList = new List<string>();
                    foreach (string cn in ni.Hostnames)
                    {
                        if (!string.IsNullOrWhiteSpace(cn)) hnList.Add(cn.ToLower());
                    }

                    if (hnList.Count > 0) hnstr = string.Join(",", hnList);
                }

                // If no nonblank hostname remains, any existing hostname attribute is removed.
                if (hnstr != null)
                {
                    if (!elmMember.HasAttribute("hostname") || elmMember.GetAttribute("hostname") != hnstr)
                    {
                        elmMember.SetAttribute("hostname", hnstr);
                        modified = true;
                    }
                }
                else if (elmMember.HasAttribute("hostname"))
                {
                    elmMember.RemoveAttribute("hostname");
                    modified = true;
                }
            }

            // With pruneRemoved, node elements whose name is not a current member are deleted,
            // using the same case-sensitive match. An element with no name attribute reads as ""
            // and is deleted unless a member has an empty name.
            if (pruneRemoved)
            {
                // check for removed nodes
                var missing = new List<XmlElement>();
                // Deletion waits until after this scan, so the node list is not changed while it
                // is being enumerated.
                foreach (XmlElement elm in elmMembers.SelectNodes("node"))
                {
                    var name = elm.GetAttribute("name");
                    if (!namesSeen.Contains(name))
                    {
                        missing.Add(elm);
                    }
                }

                if (missing.Any())
                {
                    modified = true;
                    foreach (var elm in missing)
                    {
                        elmMembers.RemoveChild(elm);
                    }
                }
            }

            return modified;
        }

        /// <summary>
        /// Updates an XmlDocument with member active status.
        /// </summary>
        /// <param name="xd">The XML document to modify.</param>
        /// <returns>True if the document was modified, false if it was not.</returns>
        public bool UpdateNodeStatus(XmlDocument xd)
        {
            // Fills status, role, active_ip and os on node elements that already exist; it never
            // adds or removes node elements.
            var modified = false;
            EnsureXmlRootNodeExists(xd);
            var elmMembers = (XmlElement) xd.DocumentElement.SelectSingleNode("nodes");
            // Unlike WriteNodes, a missing nodes element is not created. Call WriteNodes first, as
            // UpdateAll does.
            if (elmMembers == null) return false;
            var members = new Dictionary<string, NodeEntry>();
            // Dictionary.Add throws ArgumentException if two members share exactly the same name.
            foreach (var m in this.Nodes) members.Add(m.Name, m);
            // Every node element is visited. One with no matching member gets an empty status and
            // loses its role, active_ip and os attributes.
            foreach (XmlElement elm in elmMembers.SelectNodes("node"))
            {
                var cname = elm.GetAttribute("name");
                var newStatus = "";
                var newRole = "";
                string newIp = null;
                string newOs = null;
                if (members.ContainsKey(cname))
                {
                    var m = members[cname];
                    // An inactive member keeps newStatus and newRole empty, so its status is
                    // cleared and its role attribute removed.
                    if (m.IsActive)
                    {
                        newStatus = "Active";
                        newRole = m.IsCoordinator ? "coordinator" : "follower";
                    }

                    if (m.Endpoint != null)
                    {
                        newIp = ClusterConfig.EndpointToString(new IPEndPoint(m.Endpoint.Address,
                            m.Endpoint.Port == this.Port ? 0 : m.Endpoint.Port));
                    }

                    if (m.OsName != null) newOs = m.OsName;
                }

                var curStatus = elm.GetAttribute("status");
                var curRole = elm.GetAttribute("role");
                var curIp = elm.GetAttribute("active_ip");
                var curOs = elm.GetAttribute("os");
                // The comparison ignores case, so "ACTIVE" in the file is not rewritten as
                // "Active". An empty status is written as an empty attribute, not removed.
                if (!curStatus.Equals(newStatus, StringComparison.OrdinalIgnoreCase))
                {
                    elm.SetAttribute("status", newStatus);
                    modified = true;
                }

                // An empty role removes the attribute rather than writing an empty one.
                if (!curRole.Equals(newRole, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(newRole)) elm.SetAttribute("role", newRole);
                    else elm.RemoveAttribute("role");
                    modified = true;
                }

                // When newIp is null, this is a change only if the attribute exists. Otherwise an
                // ordinal text comparison decides.
                if (newIp == null ? elm.HasAttribute("active_ip") : curIp != newIp)
                {
                    if (newIp == null && elm.HasAttribute("active_ip"))
                        elm.RemoveAttribute("active_ip");
                    else elm.SetAttribute("active_ip", newIp);
                    modified = true;
                }

                // Same rule as active_ip: a null OsName removes os, any other value replaces
                // differing text.
                if (newOs == null ? elm.HasAttribute("os") : curOs != newOs)
                {
                    if (newOs == null && elm.HasAttribute("os"))
                        elm.RemoveAttribute("os");
                    else elm.SetAttribute("os", newOs);
                    modified = true;
                }
            }

            return modified;
        }

        /// <summary>
        /// Sets or removes global settings within the document.
        /// </summary>
        /// <param name="xd">The document.</param>
        /// <param name="pruneRemoved">Whether to remove the global settings from the document.</param>
        /// <returns>True if document was changed, false if it was not.</returns>
        private bool MergeGlobalSettings(XmlDocument xd, bool pruneRemoved)
        {
            // pruneRemoved here means settings are excluded from the save, and the whole
            // globalsettings element is then dropped.
            var modified = false;
            EnsureXmlRootNodeExists(xd);
            var elmSettings = (XmlElement) xd.DocumentElement.SelectSingleNode("globalsettings");
            // With pruneRemoved, a missing element stays missing (no change) and an existing one
            // is deleted whole, so the file keeps no settings.
            if (elmSettings == null)
            {
                if (pruneRemoved) return false;
                elmSettings = xd.CreateElement("globalsettings");
                xd.DocumentElement.AppendChild(elmSettings);
                modified = true;
            }
            else if (pruneRemoved)
            {
                elmSettings.ParentNode.RemoveChild(elmSettings);
                return true;
            }

            // keysSeen starts with every dictionary key and loses each key once the document holds
            // it. Whatever is left afterwards must be appended.
            var keysSeen = new HashSet<string>(this.GlobalSettings.Keys);
            var missing = new List<XmlElement>();

            foreach (XmlElement elmSetting in elmSettings.SelectNodes("setting"))
            {
                var name = elmSetting.GetAttribute("name");
                var value = elmSetting.GetAttribute("value");
                // A setting not in the dictionary is removed. This also removes a repeated name,
                // because the first element already took the name out of keysSeen: with two
                // elements named x, the second is deleted.
                if (!keysSeen.Contains(name))
                {
                    missing.Add(elmSetting);
                    modified = true;
                    continue;
                }

                keysSeen.Remove(name);
                // Values are compared as exact text, and only a difference is written back.
                if (value != this.GlobalSettings[name])
                {
                    elmSetting.SetAttribute("value", this.GlobalSettings[name]);
                    modified = true;
                }
            }

            // Settings missing from the document are appended in HashSet enumeration order, which
            // is not guaranteed to follow dictionary order.
            if (keysSeen.Any())
            {
                modified = true;
                foreach (var key in keysSeen)
                {
                    var elm = xd.CreateElement("setting");
                    elm.SetAttribute("name", key);
                    elm.SetAttribute("value", this.GlobalSettings[key]);
                    elmSettings.AppendChild(elm);
                }
            }

            // Stale elements are removed only after the scan, so the node list is not changed
            // while it is enumerated.
            foreach (var elm in missing)
            {
                elm.ParentNode.RemoveChild(elm);
            }

            return modified;
        }

        /// <summary>
        /// Sets or removes the one-time key within the document.
        /// </summary>
        /// <param name="xd">The document.</param>
        /// <param name="pruneRemoved">Whether to remove the one-time key from the document.</param>
        /// <returns>True if document was changed, false if it was not.</returns>
        private bool MergeOneTimeKey(XmlDocument xd, bool pruneRemoved)
        {
            // pruneRemoved here means secrets are excluded, and that forces any otpk element to be
            // removed.
            var modified = false;
            var otpkTtl = this.OtpkExpiry.ToUniversalTime();
            string str = null;
            string ttlstr = null;
            // A key is written only if it is nonempty and its expiry, compared in UTC, is still in
            // the future. An expired or empty key removes any existing element.
            if (this.OtpkKey != null && this.OtpkKey.Length > 0 && otpkTtl > DateTime.UtcNow)
            {
                str = Convert.ToBase64String(this.OtpkKey);
                // The "s" pattern matches what FromXml parses back.
                ttlstr = this.OtpkExpiry.ToString("s");
            }

            EnsureXmlRootNodeExists(xd);
            var elmOTPK = (XmlElement) xd.DocumentElement.SelectSingleNode("otpk");
            if (elmOTPK == null)
            {
                // With no element and nothing to write, the document is left alone.
                if (!string.IsNullOrEmpty(str) && !pruneRemoved)
                {
                    elmOTPK = xd.CreateElement("otpk");
                    xd.DocumentElement.AppendChild(elmOTPK);
                    elmOTPK.SetAttribute("key", str);
                    elmOTPK.SetAttribute("ttl", ttlstr);
                    modified = true;
                }
            }
            else if (!string.IsNullOrEmpty(str) && !pruneRemoved)
            {
                // Both attributes are rewritten if either differs, so key and ttl always stay a
                // consistent pair.
                if (!elmOTPK.HasAttribute("key") || elmOTPK.GetAttribute("key") != str ||
                    !elmOTPK.HasAttribute("ttl") || elmOTPK.GetAttribute("ttl") != ttlstr)
                {
                    elmOTPK.SetAttribute("key", str);
                    elmOTPK.SetAttribute("ttl", ttlstr);
                    modified = true;
                }
            }
            else
            {
                // Reached when the key is empty or expired, or secrets are excluded, while an otpk
                // element exists.
                xd.DocumentElement.RemoveChild(elmOTPK);
                modified = true;
            }

            return modified;
        }

        /// <summary>
        /// Handles the nuanced difference between when pruneRemoved is enabled and the value field is empty
        /// and when it is disabled and the value field is empty. We want to make sure whether we remove the 
        /// value field in addition to the whole element ONLY when we are prune removing.
        /// </summary>
        /// <param name="xd">The document.</param>
        /// <param name="elementName">The name of the element</param>
        /// <param name="elementValue">The value of the element</param>
        /// <param name="pruneRemoved">Whether we should only want to remove the element when the value is empty or also the value field</param>
        /// <returns>True if the document was changed, false if not</returns>
        private static bool SetPropertyOrElement(XmlDocument xd, string elementName, string elementValue, bool pruneRemoved)
        {
            var modified = false;
            // Only a direct child of the root element with this name is considered.
            var element = (XmlElement)xd.DocumentElement.SelectSingleNode(elementName);
            // A null or empty value always removes the element, the same as pruneRemoved. So an
            // element is never left present but empty.
            if (!string.IsNullOrEmpty(elementValue) && !pruneRemoved)
            {
                if (element == null)
                {
                    element = xd.CreateElement(elementName);
                    xd.DocumentElement.AppendChild(element);
                    modified = true;
                }

                // Comparing before assigning keeps modified false when the text already matches.
                if (element.InnerText != elementValue)
                {
                    element.InnerText = elementValue;
                    modified = true;
                }
            }
            else if (element != null)
            {
                element.ParentNode.RemoveChild(element);
                modified = true;
            }

            return modified;
        }

        /// <summary>
        /// Merges the node data with an XmlDocument.
        /// </summary>
        /// <param name="xd">The XML document to merge.</param>
        /// <param name="opts">Options to control the merge operation.</param>
        /// <returns>True if the document was modified, false if it was not.</returns>
        public bool WriteAll(XmlDocument xd, SaveOptions opts = SaveOptions.IncludeSecrets)
        {
            // SetPropertyOrElement uses DocumentElement without a null check, so the root must
            // exist first.
            EnsureXmlRootNodeExists(xd);

            // An unset identifier, Guid.Empty, becomes null, which removes any clusterid element.
            var clusterId = this.ClusterId.Equals(Guid.Empty) ? null : this.ClusterId.ToString();
            // The non-short-circuit | runs every step even after one has reported a change. A Port
            // equal to 7981 passes "" and removes udpport, while 8000 writes "8000". seq is always
            // written, "0" included. Without IncludeSecrets, the secret, clusterid, natsecret,
            // clientsecret and otpk elements are removed. Members and settings are not touched
            // here.
            return SetPropertyOrElement(xd, "udpport", this.Port == DEFAULT_DX_PORT_UDP ? "" : this.Port.ToString(), false)
                   | SetPropertyOrElement(xd, "seq", this.Sequence.ToString(), false)
                   | SetPropertyOrElement(xd, "secret", this.Secret, (opts & SaveOptions.IncludeSecrets) == 0)
                   | SetPropertyOrElement(xd, "clusterid", clusterId, (opts & SaveOptions.IncludeSecrets) == 0)
                   | SetPropertyOrElement(xd, "natsecret",
                       this.NatSecret == null ? null : Convert.ToBase64String(this.NatSecret),
                       (opts & SaveOptions.IncludeSecrets) == 0)
                   | SetPropertyOrElement(xd, "clientsecret",
                       this.ClientSecret == null ? null : Convert.ToBase64String(this.ClientSecret), (opts & SaveOptions.IncludeSecrets) == 0)
                   | this.MergeOneTimeKey(xd, (opts & SaveOptions.IncludeSecrets) == 0);
        }

        /// <summary>
        /// Updates the XML file with node data and active node status, as well as global settings.
        /// </summary>
        /// <param name="xd">The XML document to update.</param>
        /// <param name="opts">Options controlling data merge.</param>
        /// <returns>True if the document was updated, false if it was not.</returns>
        public bool UpdateAll(XmlDocument xd, SaveOptions opts = SaveOptions.All)
        {
            // WriteNodes runs first because UpdateNodeStatus only edits node elements that already
            // exist. It prunes removed members, so their status is never written. The | operator
            // runs all four steps. Without IncludeSettings the globalsettings element is deleted;
            // without IncludeSecrets the secret elements are.
            return this.WriteNodes(xd, true)
                   | this.UpdateNodeStatus(xd)
                   | this.MergeGlobalSettings(xd, (opts & SaveOptions.IncludeSettings) == 0)
                   | this.WriteAll(xd, opts);
        }

        /// <summary>
        /// Loads a topology XML file.
        /// </summary>
        /// <param name="xd">The XML document to load from.</param>
        /// <returns>The configuration object.</returns>
        public static ClusterConfig Load(XmlDocument xd)
        {
            // Same result as FromXml, including its handling of the two root layouts.
            var ret = ClusterConfig.FromXml(xd);
            return ret;
        }

        /// <summary>
        /// Converts the configuration to an XML string.
        /// </summary>
        /// <returns>The document text.</returns>
        public override string ToString()
        {
            // The text is built in a fresh document with SaveOptions.All, so it includes the
            // secrets, the one-time key and the global settings.
            var xd = new XmlDocument();
            this.UpdateAll(xd, SaveOptions.All);
            using (StringTextWriter sw = new StringTextWriter())
            {
                xd.Save(sw);
                return sw.ToString();
            }
        }

        /// <summary>
        /// Converts the member list to an XML string.
        /// </summary>
        /// <returns>The document text.</returns>
        public string ToXmlString()
        {
            // Only the member list is written (name, ip, pubkey_hash and hostname under a default
            // root), with no status, settings or secrets.
            var xd = new XmlDocument();
            this.WriteNodes(xd, false);
            using (StringTextWriter sw = new StringTextWriter())
            {
                xd.Save(sw);
                return sw.ToString();
            }
        }

        /// <summary>
        /// Converts a IPEndPoint to string.
        /// </summary>
        /// <param name="ep">The endpoint.</param>
        /// <returns>The string.</returns>
        private static string EndpointToString(IPEndPoint ep)
        {
            if (ep.Port == 0)
                return ep.Address.ToString();

            return ep.ToString();
        }

        /// <summary>
        /// Converts a list of IP addresses to a string.
        /// </summary>
        /// <param name="ipa">The list of addresses.</param>
        /// <returns>The string.</returns>
        public static string JoinAddresses(IEnumerable<NodeAddress> ipa)
        {
            var hosts = new List<string>();
            foreach (var ep in ipa)
            {
                hosts.Add(ep.ToString());
            }

            return string.Join(",", hosts);
        }

        /// <summary>
        /// Checks whether a name is a valid member name.
        /// </summary>
        /// <param name="name">The name to check.</param>
        /// <returns>True if the name is valid.</returns>
        public static bool IsValidName(string name)
        {
            // A name starting with '.' is invalid, and an empty name is valid. Null throws
            // NullReferenceException; FromXml never passes null.
            return !name.StartsWith(".");
        }

        /// <summary>
        /// Ensures that the root node of an XML document exists.
        /// </summary>
        /// <param name="xd">The XML document.</param>
        private void EnsureXmlRootNodeExists(XmlDocument xd)
        {
            if (xd.DocumentElement == null)
                xd.LoadXml("<?xml version=\"1.0\" ?><rss />");
        }

        /// <summary>
        /// Compares two byte array lists for equality.
        /// </summary>
        /// <param name="a">Reference list.</param>
        /// <param name="b">Target list.</param>
        /// <returns>True if the lists are equal, false otherwise.</returns>
        public static bool SameKeys(byte[][] a, byte[][] b)
        {
            // Null and empty arrays count as equal, so a member with no hashes matches one whose
            // pubkey_hash attribute was empty.
            var aLength = a == null ? 0 : a.Length;
            var bLength = b == null ? 0 : b.Length;
            if (aLength != bLength)
                return false;
            if (aLength == 0) return true;
            // The content comparer makes two arrays holding the same bytes count as one key.
            HashSet<byte[]> aReference = new HashSet<byte[]>(a, ByteComparer);
            HashSet<byte[]> aTarget = new HashSet<byte[]>(b, ByteComparer);
            // Order is ignored: {A,B} and {B,A} are the same keys, as long as the arrays have the
            // same count.
            return aReference.SetEquals(aTarget);
        }

        /// <summary>
        /// Compares two members for equality.
        /// </summary>
        /// <param name="a">Reference member.</param>
        /// <param name="b">Target member.</param>
        /// <returns>True if the members are equal, false otherwise.</returns>
        public static bool SameNode(NodeEntry a, NodeEntry b)
        {
            // Names compare ordinally and case-sensitively, and addresses compare in order using
            // NodeAddress.Equals. Both Addresses lists must be non-null, since SequenceEqual
            // throws on null. Endpoint, hostnames, status and role are not compared.
            return a.Name == b.Name && a.Addresses.SequenceEqual(b.Addresses)
                                    && ClusterConfig.SameKeys(a.PubKeyHashes, b.PubKeyHashes);
        }

        /// <summary>
        /// Compares two member lists (usually ClusterConfig.Nodes) for equality.
        /// </summary>
        /// <param name="a">Reference list.</param>
        /// <param name="b">Target list.</param>
        /// <returns>True if the lists are equal, false otherwise.</returns>
        public static bool SameNodes(IEnumerable<NodeEntry> a, IEnumerable<NodeEntry> b)
        {
            // Differing counts fail fast, before any lookup.
            if (a.Count() != b.Count())
                return false;
            var refs = new Dictionary<string, NodeEntry>();
            foreach (var aa in a)
            {
                // A duplicate name in a makes Dictionary.Add throw ArgumentException.
                refs.Add(aa.Name, aa);
            }

            foreach (var bb in b)
            {
                NodeEntry cmp;
                // Members are matched by name, so list order does not matter. Any name in b that
                // is absent from a fails the comparison.
                if (!refs.TryGetValue(bb.Name, out cmp) || !ClusterConfig.SameNode(cmp, bb))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Compares two ClusterConfig objects for equality of cluster configuration data.
        /// </summary>
        /// <param name="a">Reference configuration.</param>
        /// <param name="b">Target configuration.</param>
        /// <returns>True if the configurations are equal, false otherwise.</returns>
        public static bool SameConfig(ClusterConfig a, ClusterConfig b)
        {
            // Port, NatSecret, ClientSecret and the one-time key are not part of this comparison.
            if (a.Sequence != b.Sequence ||
                !a.ClusterId.Equals(b.ClusterId) ||
                a.Secret != b.Secret ||
                a.GlobalSettings.Count != b.GlobalSettings.Count)
            {
                return false;
            }

            foreach (var kvp in a.GlobalSettings)
            {
                // Keys are looked up with the dictionary's default, case-sensitive comparer, and
                // values must match exactly.
                if (!b.GlobalSettings.TryGetValue(kvp.Key, out var va) || va != kvp.Value) return false;
            }

            // Membership is compared last, since it is the costliest check.
            return ClusterConfig.SameNodes(a.Nodes, b.Nodes);
        }

        /// <summary>
        /// Individual endpoint structure
        /// </summary>
        public class NodeAddress
        {
            /// <summary>
            /// The endpoint type
            /// </summary>
            public AddressKind Kind;

            /// <summary>
            /// The endpoint
            /// </summary>
            public IPEndPoint Endpoint;

            /// <summary>
            /// The wildcard matching value, if needed
            /// </summary>
            public string Host;

            /// <summary>
            /// Initializes a new instance of the <see cref="NodeAddress" /> class.
            /// </summary>
            public NodeAddress()
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="NodeAddress" /> class.
            /// </summary>
            /// <param name="ep">The endpoint.</param>
            public NodeAddress(IPEndPoint ep)
            {
                // An address built from a bare endpoint is always of Kind Endpoint.
                this.Kind = AddressKind.Endpoint;
                this.Endpoint = ep;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="NodeAddress" /> class.
            /// </summary>
            /// <param name="ep">Another instance of the class to copy from.</param>
            public NodeAddress(NodeAddress ep)
            {
                this.Kind = ep.Kind;
                // The copy gets its own IPEndPoint, so SetAddresses can change the port on the
                // copy without touching the source address.
                if (ep.Endpoint != null) this.Endpoint = new IPEndPoint(ep.Endpoint.Address, ep.Endpoint.Port);
                this.Host = ep.Host;
            }

            /// <summary>
            /// Determines whether the specified <see cref="object" />, is equal to this instance.
            /// </summary>
            /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
            /// <returns>
            ///     <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
            /// </returns>
            public override bool Equals(object obj)
            {
                // Kind, Endpoint (address and port, via IPEndPoint equality) and Host must all
                // match. A non-NodeAddress or null argument is unequal.
                var cmp = obj as NodeAddress;
                if (cmp == null) return false;
                if (this.Kind != cmp.Kind) return false;
                if (!object.Equals(this.Endpoint, cmp.Endpoint)) return false;
                if (this.Host != cmp.Host) return false;
                return true;
            }

            /// <summary>
            /// Returns a hash code for this instance.
            /// </summary>
            /// <returns>
            /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
            /// </returns>
            public override int GetHashCode()
            {
                // This stays consistent with Equals: equal Endpoint-kind addresses share an
                // endpoint hash, and any other equal addresses share Kind and Host.
                if (this.Kind == AddressKind.Endpoint) return this.Endpoint.GetHashCode();
                // The Endpoint is ignored for non-endpoint kinds, so "*:10.0.*:8000" and
                // "*:10.0.*:9000" hash alike but are still unequal.
                return (int) this.Kind + (this.Host == null ? 0 : this.Host.GetHashCode());
            }

            /// <summary>
            /// Converts an UDP endpoint to a string.
            /// </summary>
            /// <returns>The string.</returns>
            public override string ToString()
            {
                switch (this.Kind)
                {
                    case AddressKind.Endpoint:
                        // Uses the shared helper, so a zero port prints the address alone.
                        return EndpointToString(this.Endpoint);
                    case AddressKind.Bracketed:
                        // A bracketed name with a port prints as "{db1}:8000", the form
                        // ParseIPList accepts back.
                        if (this.Endpoint != null && this.Endpoint.Port != 0)
                            return $"{{{this.Host}}}:{this.Endpoint.Port}";
                        // Without a usable port, the name prints as "{db1}".
                        return $"{{{this.Host}}}";
                    case AddressKind.Wildcard:
                        // Wildcard output rebuilds the input forms: Host "10.0.*" with port 8000
                        // gives "*:10.0.*:8000", port alone gives "*:8000", Host alone gives
                        // "*:10.0.*", and neither gives "*".
                        string q = null;
                        if (!string.IsNullOrEmpty(this.Host))
                        {
                            q = this.Host;
                        }

                        if (this.Endpoint != null && this.Endpoint.Port != 0)
                        {
                            q = string.IsNullOrEmpty(q)
                                ? this.Endpoint.Port.ToString()
                                : $"{q}:{this.Endpoint.Port}";
                        }

                        if (!string.IsNullOrEmpty(q)) return $"*:{q}";
                        return "*";
                    default:
                        // A plain hostname prints as its stored text.
                        return this.Host;
                }
            }
        }

        /// <summary>
        /// Base structure for cluster members
        /// </summary>
        public class NodeEntry
        {
            /// <summary>
            /// The member name.
            /// </summary>
            public string Name;

            /// <summary>
            /// Primary endpoint.
            /// </summary>
            public IPEndPoint Endpoint;

            /// <summary>
            /// All endpoints.
            /// </summary>
            public List<NodeAddress> Addresses;

            /// <summary>
            /// Provided host names.
            /// </summary>
            public string[] Hostnames;

            /// <summary>
            /// Whether the node is pinned.
            /// </summary>
            public bool IsPinned;

            /// <summary>
            /// Whether the node is active.
            /// </summary>
            public bool IsActive;

            /// <summary>
            /// Whether the node is the coordinator.
            /// </summary>
            public bool IsCoordinator;

            /// <summary>
            /// The node label.
            /// </summary>
            public string Label;

            /// <summary>
            /// The name of the operating system where the node is running.
            /// </summary>
            public string OsName;

            /// <summary>
            /// Public key hashes.
            /// </summary>
            public byte[][] PubKeyHashes;

            /// <summary>
            /// Initializes a new instance of the <see cref="NodeEntry"/> class.
            /// </summary>
            /// <param name="name">Member name.</param>
            public NodeEntry(string name)
            {
                this.Name = name;
            }

            /// <summary>
            /// Performs a deep copy of this object.
            /// </summary>
            /// <returns>The member info structure.</returns>
            public NodeEntry Clone()
            {
                // The copy gets a new Addresses list holding the same NodeAddress objects. The
                // Endpoint, the Hostnames array and the PubKeyHashes array are the same objects as
                // in the source.
                var ret = new NodeEntry(this.Name);
                ret.Endpoint = this.Endpoint;
                if (this.Addresses != null)
                    ret.Addresses = new List<NodeAddress>(this.Addresses);
                ret.Hostnames = this.Hostnames;
                ret.IsPinned = this.IsPinned;
                ret.IsActive = this.IsActive;
                ret.IsCoordinator = this.IsCoordinator;
                ret.Label = this.Label;
                ret.OsName = this.OsName;
                ret.PubKeyHashes = this.PubKeyHashes;
                return ret;
            }

            /// <summary>
            /// Copies the given endpoints into this member, adjusting their ports
            /// when the local and peer ports differ.
            /// </summary>
            /// <param name="eps">Untranslated endpoint list.</param>
            /// <param name="pcfg">Peer configuration object.</param>
            /// <param name="lcl">Local configuration object.</param>
            public void SetAddresses(IEnumerable<NodeAddress> eps, ClusterConfig pcfg, ClusterConfig lcl)
            {
                // Any existing addresses are replaced, not merged.
                this.Addresses = new List<NodeAddress>();
                // A zero port on either side counts as the default port, so Port 0 and Port 7981
                // are treated alike.
                var lportEffective = lcl.Port == 0 ? DEFAULT_DX_PORT_UDP : lcl.Port;
                var pportEffective = pcfg.Port == 0 ? DEFAULT_DX_PORT_UDP : pcfg.Port;
                foreach (var ep in eps)
                {
                    var qq = new NodeAddress(ep);
                    // Hostname entries, and every entry when both effective ports are equal, are
                    // copied unchanged. With local 8000 and peer 7981, an entry with no endpoint
                    // becomes Any:8000, port 0 becomes 8000, port 7981 is cleared, and port 9000
                    // is kept.
                    if (qq.Kind != AddressKind.Hostname && lportEffective != pportEffective)
                    {
                        if (qq.Endpoint == null)
                            qq.Endpoint = new IPEndPoint(IPAddress.Any, lportEffective);
                        else if (qq.Endpoint.Port == 0)
                            qq.Endpoint.Port = lportEffective;
                        else if (qq.Endpoint.Port == pportEffective)
                        {
                            // An Endpoint-kind entry keeps its address with port 0. Other kinds
                            // drop the endpoint entirely, so "*:7981" prints as "*".
                            if (qq.Kind == AddressKind.Endpoint)
                                qq.Endpoint.Port = 0;
                            else qq.Endpoint = null;
                        }
                    }

                    // Each entry is a fresh copy, so the caller's address objects are never
                    // changed.
                    this.Addresses.Add(qq);
                }
            }
        }

        /// <summary>
        /// Compares byte arrays by content.
        /// </summary>
        private class ByteArrayComparer : IEqualityComparer<byte[]>
        {
            /// <summary>
            /// Determines whether two byte arrays have the same content.
            /// </summary>
            /// <param name="x">The first array.</param>
            /// <param name="y">The second array.</param>
            /// <returns>True if the arrays are equal.</returns>
            public bool Equals(byte[] x, byte[] y)
            {
                // Null equals only null; a null and a non-null array are unequal.
                if (x == null || y == null)
                {
                    return x == y;
                }

                // Arrays are equal when they hold the same bytes in the same order.
                return x.SequenceEqual(y);
            }

            /// <summary>
            /// Returns a hash code built from the array content.
            /// </summary>
            /// <param name="key">The array.</param>
            /// <returns>The hash code.</returns>
            public int GetHashCode(byte[] key)
            {
                // A null key throws rather than hashing.
                if (key == null) throw new ArgumentNullException(nameof(key));
                // The hash is the byte sum: {1,2,3} and {3,2,1} both give 6, and Equals then tells
                // them apart.
                return key.Sum(value => value);
            }
        }

        /// <summary>
        /// The endpoint type in an endpoint list.
        /// </summary>
        public enum AddressKind
        {
            /// <summary>
            /// Regular IP endpoint.
            /// </summary>
            Endpoint = 0,

            /// <summary>
            /// {hostname}[:port]
            /// </summary>
            Bracketed = 1,

            /// <summary>
            /// Any IP
            /// </summary>
            Wildcard = 2,

            /// <summary>
            /// Plain name.
            /// </summary>
            Hostname = 3
        }

        /// <summary>
        /// Specifies what types of data to write.
        /// </summary>
        public enum SaveOptions
        {
            /// <summary>
            /// Include cluster secrets.
            /// </summary>
            IncludeSecrets = 1,

            /// <summary>
            /// Include global settings.
            /// </summary>
            IncludeSettings = 2,

            /// <summary>
            /// Everything.
            /// </summary>
            All = 3
        }
    }
}
