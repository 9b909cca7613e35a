/*
 * Defines records nested in DxVhostInfo that are loaded from and saved back to an XML
 * configuration: PostgreSQL application entries, tunnels and their origins, clients, client groups
 * and SQL availability groups, plus small types for ACL paths, application registration and
 * walking child elements. Each record is built by a static TryParse that reads attributes and then
 * loops over child elements. ParseVerify is then run against the loaded DxVhostInfo to swap
 * name-only placeholder objects for the configured ones and drop names that do not resolve.
 * WriteToXml reverses parsing under ACL control: PushObjectShouldDisplay decides whether the
 * element appears, CheckAccess whether its contents do, and PopObject always follows to balance
 * the push.
 */
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml;
using System.Net.Sockets;
using System.Net.Security;

namespace ObtaLio {
	public partial class DxVhostInfo : PermissionedObject {
	#region XmlSerializableObjects
		public partial class PgsqlReplicationRecord : ApplicationRecord {
			/// <summary>
			/// Credential elements come after the base contents. The user and pass strings are
			/// produced by FormatCredential for the requesting wc.user, so what is written depends
			/// on that call rather than on the stored credential directly.
			/// </summary>
			protected override void WriteContentsToXml(XmlWriterContext wc) {
				base.WriteContentsToXml(wc);
				if (AdminCred != null) {
					wc.conf.FormatCredential(AdminCred, this, wc.user, out var username, out var password);
					wc.xw.WriteStartElement("admin-credential");
					wc.xw.WriteAttributeString("user", username);
					wc.xw.WriteAttributeString("pass", password);
					wc.xw.WriteEndElement();
				}
				if (ReplicationCred != null) {
					wc.conf.FormatCredential(ReplicationCred, this, wc.user, out var username, out var password);
					wc.xw.WriteStartElement("replication-credential");
					wc.xw.WriteAttributeString("user", username);
					wc.xw.WriteAttributeString("pass", password);
					wc.xw.WriteEndElement();
				}

				// Concat writes Params first and then ParamsUnused, so members in both collections
				// are emitted as the same member element.
				foreach (var memberParam in Params.Concat(ParamsUnused)) {
					wc.xw.WriteStartElement("member");
					wc.xw.WriteAttributeString("name", memberParam.Node.Id);
					wc.xw.WriteAttributeString("servicename", memberParam.ServiceName);
					wc.xw.WriteAttributeString("binpath", memberParam.BinaryPath);
					wc.xw.WriteAttributeString("datapath", memberParam.DataPath);
					wc.xw.WriteAttributeString("replicationmode", memberParam.ReplicationMode);
					wc.xw.WriteEndElement();
				}
			}
		}
		/// <summary>
		/// Port 0 means no port was given; it is left unset when the port attribute does not parse
		/// and is then omitted on write.
		/// </summary>
		public class PgsqlSharedDiskRecord : ApplicationRecord {
			public string BinPath = null!;
			public string DataPath = null!;
			public CredentialRecord? AdminCred = null!;
			public int Port = 0;
	
			public PgsqlSharedDiskRecord(string name, string vhost) : base(PolicyObjectType.PgsqlSharedDisk, name, vhost) {}

			/// <summary>
			/// The admin credential is first stored as a temporary credential built from the raw
			/// attributes; ParseVerify later swaps it for the configured one. Skip moves the reader
			/// past the element so the caller's child loop resumes at the next sibling, and
			/// returning true marks the child as consumed; other children fall through to the base
			/// class.
			/// </summary>
			protected override bool TryParseXmlChild(XmlReader xr) {
				if (xr.Name == "admin-credential") {
					AdminCred = GetTempCredential(xr.GetAttribute("user"), xr.GetAttribute("pass"));
					xr.Skip();
					return true;
				}
				return base.TryParseXmlChild(xr);
			}


			[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
			public static bool TryParse(XmlReader xr, VhostRecord vh, [NotNullWhen(returnValue: true)] out PgsqlSharedDiskRecord? app) {
				Trace.Assert(xr.NodeType == XmlNodeType.Element);
				var name = xr.GetAttribute("name");

				if (!String.IsNullOrEmpty(name)) {
					name = name.ToUpper();
					var res = new PgsqlSharedDiskRecord(name, vh.Name);
					if (res.TryParse(xr)) {
						app = res;
						return true;
					}	
				}

				app = null;
				return false;
			}

			/// <summary>
			/// GetAttribute yields null for an absent attribute; the ! only silences the nullable
			/// warning, so BinPath and DataPath can hold null here.
			/// </summary>
			protected override bool TryParseXmlAttributes(XmlReader xr) {
				if (!base.TryParseXmlAttributes(xr)) return false;
				if (Common.TryParsePort(xr.GetAttribute("port"), out var port))
					Port = port;
				BinPath = xr.GetAttribute("binpath")!;
				DataPath = xr.GetAttribute("datapath")!;

				return true;
			}

			/// <summary>
			/// Resolves the temporary credential read from XML into the configured one through
			/// TempCredentialToRealCredential, and always reports success.
			/// </summary>
			public override bool ParseVerify(DxVhostInfo conf, VhostRecord vh) {
				AdminCred = conf.TempCredentialToRealCredential(AdminCred);
				return true;
			}

			protected override void WriteAttributesToXml(XmlWriterContext wc) {
				base.WriteAttributesToXml(wc);

				wc.xw.WriteAttributeString("binpath", BinPath);
				wc.xw.WriteAttributeString("datapath", DataPath);
				if (Port != 0)
					wc.xw.WriteAttributeString("port", Port.ToString());
			}

			protected override void WriteContentsToXml(XmlWriterContext wc) {
				base.WriteContentsToXml(wc);

				if (AdminCred != null) {
					wc.conf.FormatCredential(AdminCred, this, wc.user, out var username, out var password);
					wc.xw.WriteStartElement("admin-credential");
					wc.xw.WriteAttributeString("user", username);
					wc.xw.WriteAttributeString("pass", password);
					wc.xw.WriteEndElement();
				}

			}
		}

		/// <summary>
		/// One entry point of a tunnel: a node name, the listening endpoint on it and an optional
		/// filter.
		/// </summary>
		public class TunnelOriginRecord {
			public string node;
			public IPEndPoint listener;
			public string? filter;

			/// <summary>
			/// Key pairs node and listener without the filter, the same pair TunnelRecord.TryParse
			/// uses to reject duplicate origins.
			/// </summary>
			public Tuple<string, IPEndPoint> Key => new Tuple<string, IPEndPoint>(node, listener);

			public TunnelOriginRecord(string node, IPEndPoint listener) {
				this.node = node;
				this.listener = listener;
			}

			public TunnelOriginRecord(string node, IPEndPoint listener, string? filter) {
				this.node = node;
				this.listener = listener;
				this.filter = filter;
			}

			/// <summary>
			/// Unlike Key, equality also requires the filters to match, so two origins differing
			/// only in filter are unequal.
			/// </summary>
			public override bool Equals(object? obj) {
				if (!(obj is TunnelOriginRecord ntotr)) return false;
				return
						node == ntotr.node &&
						listener.Equals(ntotr.listener) &&
						filter == ntotr.filter;
			}

			/// <summary>
			/// Sums the field hashes with null counting as 0, so records equal under Equals always
			/// yield the same sum.
			/// </summary>
			public override int GetHashCode() {
				return (node == null ? 0 : node.GetHashCode()) +
						(listener == null ? 0 : listener.GetHashCode()) +
						(filter == null ? 0 : filter.GetHashCode());
			}

			/// <summary>
			/// Expects "node/endpoint[/filter]". For "web1/E/f" the split gives three segments:
			/// node "WEB1", listener parsed from E, filter "F". An empty node, fewer than two
			/// segments, an endpoint that does not parse or a port of 0 throws
			/// CommandResultException; an empty third segment leaves filter null, and segments
			/// after the third are ignored.
			/// </summary>
			public static TunnelOriginRecord ParseOrigin(string origin) {
				var splitOrigin = origin.Split('/');
				var node = splitOrigin[0].ToUpper();
				string? filter = null;
				if (String.IsNullOrEmpty(node) || splitOrigin.Length < 2 || !Common.TryParseIPEndPoint(splitOrigin[1], out var listener, 0) || listener.Port == 0) {
					throw new CommandResultException("Invalid origin specification");
				}
				if (splitOrigin.Length > 2 && !String.IsNullOrEmpty(splitOrigin[2]))
					filter = splitOrigin[2].ToUpper();
				return new TunnelOriginRecord(node, listener, filter);
			}
		}

		/// <summary>
		/// A tunnel from one or more origins to a single destination node and address, optionally
		/// tied to a vhost group and to clients or client groups that each carry a default listen
		/// endpoint.
		/// </summary>
		public class TunnelRecord : PermissionedObject, XmlSerializable {
			public string name = null!;
			public VhostRecord? vhost = null!;
			public ConfStatus status;
			public string dest_node = null!;
			public string dest_addr = null!;
			public List<TunnelOriginRecord>? origins = null!;
			public List<Tuple<ClientRecord, IPEndPoint>>? clients = null!;
			public List<Tuple<ClientGroupRecord, IPEndPoint>>? clientgroups = null!;
			/// <summary>
			/// Holds the uppercased group name from XML only until ParseVerify resolves it into
			/// vhost.
			/// </summary>
			string? _group;

			/// <summary>
			/// A tunnel without a name attribute is skipped and reported as failed. The local
			/// variable name is reused as scratch storage for later attributes.
			/// </summary>
			public static bool TryParse(XmlReader xr, out TunnelRecord xtun) {
				var name = xr.GetAttribute("name");
				if (name == null) {
					xr.Skip();
					xtun = null!;
					return false;
				}
				name = name.ToUpper();
				var tun = new TunnelRecord();
				tun.name = name;
				tun.status = GetConfStatus(xr.GetAttribute("status"));
				var origins = new List<TunnelOriginRecord>();
				var originHash = new HashSet<Tuple<string, IPEndPoint>>();

				if ((name = xr.GetAttribute("group")) != null)
					tun._group = name.ToUpper();

				foreach (var e in EnumerateChildren(xr)) {
					switch (xr.Name) {
					case "acl":
						AclRecord.ParseObjectAcl(xr, tun);
						break;
					case "dest":
						name = xr.GetAttribute("node");
						var addr = xr.GetAttribute("addr");
						// Only the first valid dest is kept; any later dest is skipped once
						// dest_node is set.
						if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(addr) || tun.dest_node != null) {
							xr.Skip();
							break;
						}

						tun.dest_node = name.ToUpper();
						tun.dest_addr = addr;
						xr.Skip();
						break;
					case "origin":
						name = xr.GetAttribute("node");
						addr = xr.GetAttribute("addr");

						// Duplicates by uppercased node and endpoint are dropped silently through
						// originHash. The filter is stored as written, not uppercased as
						// ParseOrigin does.
						if (name != null && addr != null && Common.TryParseIPEndPoint(addr, out var addrep, 0) && originHash.Add(new Tuple<string, IPEndPoint>(name.ToUpper(), addrep))) {
							origins.Add(new TunnelOriginRecord(name.ToUpper(), addrep, xr.GetAttribute("filter")));
						}

						xr.Skip();
						break;
					case "client":
						name = xr.GetAttribute("defaultlisten");
						// A client without a parseable defaultlisten is skipped; continue here
						// moves on to the next child, the same as break after Skip.
						if (name == null || !Common.TryParseIPEndPoint(name, out addrep, 0)) {
							xr.Skip();
							continue;
						}

						name = xr.GetAttribute("user");
						var group = xr.GetAttribute("group");

						// If both user and group are given, only the user is recorded; with
						// neither, nothing is added. The lists are created on first use, so they
						// stay null when there are no clients, and the records hold only a name
						// until ParseVerify resolves them.
						if (name != null) {
							var clientRecord = new ClientRecord();
							clientRecord.user = name;
							(tun.clients ??= new List<Tuple<ClientRecord, IPEndPoint>>()).Add(new Tuple<ClientRecord, IPEndPoint>(clientRecord, addrep));
						} else if (group != null) {
							var clientGroupRecord = new ClientGroupRecord();
							clientGroupRecord.name = group;
							(tun.clientgroups ??= new List<Tuple<ClientGroupRecord, IPEndPoint>>()).Add(new Tuple<ClientGroupRecord, IPEndPoint>(clientGroupRecord, addrep));
						}
						xr.Skip();

						break;
						
					default:
						xr.Skip();
						break;
					}
				}
				// origins is always non-null after parsing, even when empty, which WriteToXml
				// relies on.
				tun.origins = origins;
				xtun = tun;
				return true;
			}

			/// <summary>
			/// Any status other than Disabled counts as enabled.
			/// </summary>
			public bool Enabled => (status != ConfStatus.Disabled);
			public AclRecord? Acl { get; set; } = null;

			/// <summary>
			/// Replaces each placeholder client or group with the configured record of the same
			/// name, keeping its endpoint, and drops names that do not resolve; a list left empty
			/// becomes null. vhost is set only when the group resolves, and _group is cleared
			/// either way. Always returns true.
			/// </summary>
			public bool ParseVerify(DxVhostInfo conf) {
				if (clients != null) {
					var filteredClients = new List<Tuple<ClientRecord, IPEndPoint>>();
					foreach (var client in clients) {
						if (conf.TryGetClient(client.Item1.user!, out var res)) {
							filteredClients.Add(new Tuple<ClientRecord, IPEndPoint>(res, client.Item2));
						}
					}
					clients = filteredClients.Count > 0 ? filteredClients : null;
				}
				if (clientgroups != null) {
					var filteredGroups = new List<Tuple<ClientGroupRecord, IPEndPoint>>();
					foreach (var group in clientgroups) {
						if (conf.TryGetClientGroup(group.Item1.name, out var res)) {
							filteredGroups.Add(new Tuple<ClientGroupRecord, IPEndPoint>(res, group.Item2));
						}
					}
					clientgroups = filteredGroups.Count > 0 ? filteredGroups : null;
				}
				if (!String.IsNullOrEmpty(_group) && conf.TryGetVhost(_group!, out var vh))
					vhost = vh;
				_group = null;
				return true;
			}

			public void WriteToXml(XmlWriterContext wc) {
				// When visible, name and the privilege attribute are always written; status,
				// group, ACL, destination, origins and clients need Read access on the contents.
				// PopObject runs even when the tunnel is hidden, to match the push.
				if (wc.PushObjectShouldDisplay(this, AclPrivilege.Read)) {
					wc.xw.WriteStartElement("tunnel");
					wc.xw.WriteAttributeString("name", name);

					var canReadContents = wc.CheckAccess(AclPrivilege.Read);

					if (canReadContents) {
						wc.xw.WriteAttributeString("status", DxVhostInfo.ConfStatusString(status));
						if (vhost != null) wc.xw.WriteAttributeString("group", vhost.Name);
					}

					wc.WritePrivilegeAttr();

					if (canReadContents) {
						DxVhostInfo.WriteAclToXml(wc.xw, this);

						wc.xw.WriteStartElement("dest");
						wc.xw.WriteAttributeString("node", dest_node);
						wc.xw.WriteAttributeString("addr", dest_addr);
						wc.xw.WriteEndElement();
						
						foreach (var o in origins!) {
							wc.xw.WriteStartElement("origin");
							wc.xw.WriteAttributeString("node", o.node);
							wc.xw.WriteAttributeString("addr", o.listener.ToString());
							if (o.filter != null)
								wc.xw.WriteAttributeString("filter", o.filter);
							wc.xw.WriteEndElement();
						}

						if (clients != null) {
							foreach (var c in clients) {
								wc.xw.WriteStartElement("client");
								wc.xw.WriteAttributeString("user", c.Item1.user!);
								wc.xw.WriteAttributeString("defaultlisten", c.Item2.ToString());
								wc.xw.WriteEndElement();
							}
						}

						if (clientgroups != null) {
							foreach (var c in clientgroups) {
								wc.xw.WriteStartElement("client");
								wc.xw.WriteAttributeString("group", c.Item1.name!);
								wc.xw.WriteAttributeString("defaultlisten", c.Item2.ToString());
								wc.xw.WriteEndElement();
							}
						}
					}

					wc.xw.WriteEndElement();
				}
				wc.PopObject();
			}
		}

		/// <summary>
		/// user_key is the lowercased user name, used as the lookup key by client groups.
		/// maxsessions is -1 when absent or invalid, which is not written back.
		/// </summary>
		public class ClientRecord : PermissionedObject, XmlSerializable {
			public string? user;
			public string? pass;
			public string? desc;
			public string? user_key;
			public int maxsessions = 0;

			public static bool TryParse(XmlReader xr, out ClientRecord res) {
				ClientRecord rec = null!;
				var navigator = xr;
				var name = navigator.GetAttribute("user");
				if (!String.IsNullOrEmpty(name)) {
					rec = new ClientRecord();
					rec.user = name;
					rec.user_key = rec.user.ToLower();
					rec.pass = navigator.GetAttribute("pass");
					rec.maxsessions = -1;
					rec.desc = navigator.GetAttribute("desc");
					// Accepted only when it parses as a nonnegative integer: "5" gives 5, while
					// "-3" or "abc" leave -1.
					if (!String.IsNullOrEmpty(name = navigator.GetAttribute("max-sessions")) && Int32.TryParse(name, out var maxsessions) && maxsessions >= 0)
						rec.maxsessions = maxsessions;
					foreach (var e in EnumerateChildren(xr)) {
						switch (e) {
						case "acl":
							AclRecord.ParseObjectAcl(xr, rec);
							break;
						default:
							xr.Skip();
							break;
						}
					}
				} else {
					// A client with no or an empty user is skipped, and res is null with false
					// returned.
					xr.Skip();
				}
				res = rec;
				return rec != null;
			}

			public bool ParseVerify(DxVhostInfo conf) {
				return true;
			}

			/// <summary>
			/// Only an explicit maxsessions of 0 disables a client; -1 counts as enabled.
			/// </summary>
			public bool Enabled => (maxsessions != 0);
			public AclRecord? Acl { get; set; } = null;

			public void WriteToXml(XmlWriterContext wc) {
				if (wc.PushObjectShouldDisplay(this, AclPrivilege.Read)) {
					wc.xw.WriteStartElement("client");
					wc.xw.WriteAttributeString("user", user);

					var canReadContents = wc.CheckAccess(AclPrivilege.Read);
					if (canReadContents) {
						// With Read access the pass attribute is always present, but it is an
						// empty string unless the caller also holds ReadSensitive.
						wc.xw.WriteAttributeString("pass", (wc.CheckAccess(AclPrivilege.ReadSensitive)) ? pass! : "");
						if (!String.IsNullOrEmpty(desc)) wc.xw.WriteAttributeString("desc", desc);
						if (maxsessions >= 0) wc.xw.WriteAttributeString("max-sessions", maxsessions.ToString());
					}
					wc.WritePrivilegeAttr();

					if (canReadContents)
						DxVhostInfo.WriteAclToXml(wc.xw, this);
					wc.xw.WriteEndElement();
				}
				wc.PopObject();
			}
		}

		/// <summary>
		/// A named set of clients. members holds placeholder records after parsing and resolved
		/// client records after ParseVerify.
		/// </summary>
		public class ClientGroupRecord : PermissionedObject, XmlSerializable {
			public string name = null!;
			public string? desc;
			public HashSet<ClientRecord> members = null!;

			public static bool TryParse(XmlReader xr, out ClientGroupRecord res) {
				ClientGroupRecord rec = null!;
				var navigator = xr;
				var name = navigator.GetAttribute("name");
				if (name != null) {
					rec = new ClientGroupRecord();
					rec.name = name;
					rec.members = new HashSet<ClientRecord>();
					rec.desc = navigator.GetAttribute("desc");
					foreach (var e in EnumerateChildren(xr)) {
						switch (e) {
						case "acl":
							AclRecord.ParseObjectAcl(xr, rec);
							break;
						case "members":
							// The element text is split on commas and each entry is trimmed and
							// lowercased to match user_key, so " Alice,bob" yields "alice" and
							// "bob". An empty entry, such as one after a trailing comma, becomes a
							// placeholder with an empty name.
							var users = ReadContentAsString(xr).Split(',');
							for (int i = 0; i < users.Length; i++) {
								var user = users[i];
								var cliRec = new ClientRecord();
								cliRec.user = user.Trim().ToLower();
								cliRec.user_key = cliRec.user;
								rec.members.Add(cliRec);
							}
							break;
						default:
							xr.Skip();
							break;
						}
					}
				} else {
					xr.Skip();
				}
				res = rec;
				return rec != null;
			}

			/// <summary>
			/// Looks each placeholder up in conf.clients by user_key and keeps the configured
			/// record; names with no client are dropped. Always returns true.
			/// </summary>
			public bool ParseVerify(DxVhostInfo conf) {
				var members = new HashSet<ClientRecord>();
				foreach (var cliRec in this.members) {
					if (conf.clients.TryGetValue(cliRec.user_key!, out var res)) {
						members.Add(res);
					}
				}
				this.members = members;
				return true;
			}
			public AclRecord? Acl { get; set; } = null;

			public void WriteToXml(XmlWriterContext wc) {
				if (wc.PushObjectShouldDisplay(this, AclPrivilege.Read)) {
					wc.xw.WriteStartElement("group");
					wc.xw.WriteAttributeString("name", name);
					var canReadContents = wc.CheckAccess(AclPrivilege.Read);

					if (canReadContents && !String.IsNullOrEmpty(desc)) wc.xw.WriteAttributeString("desc", desc);
					wc.WritePrivilegeAttr();
				
					if (canReadContents) {
						DxVhostInfo.WriteAclToXml(wc.xw, this);

						var membersstr = new List<string>();
						foreach (var rec in members)
							membersstr.Add(rec.user!);
						// Members are written as one comma-joined string of the resolved clients'
						// user names, in set enumeration order.
						wc.xw.WriteElementString("members", String.Join(",", membersstr));
					}

					wc.xw.WriteEndElement();
				}
				wc.PopObject();
			}
		}
		public class ReplicaRecord {
			public string Replica_server_name;
			public string Endpoint_url;
			public int Tunnel_port;
			/// <summary>
			/// A tunnel port of -1 is the default when none is passed.
			/// </summary>
			public ReplicaRecord(string replica_server_name, string endpoint_url, int tunnel_port = -1) {
				Replica_server_name = replica_server_name;
				Endpoint_url = endpoint_url;
				Tunnel_port = tunnel_port;
			}
		}
		public class SqlAgRecord : PermissionedObject, XmlSerializable {
			public string Name;
			public string? Description;
			public List<ReplicaRecord> Replicas;

			/// <summary>
			/// The name is uppercased, and a missing or empty name skips the element and fails. A
			/// replica is kept only when replica_server_name, endpoint_url and an integer
			/// tunnelport are all present; otherwise it is skipped without failing the group.
			/// </summary>
			public static bool TryParse(XmlReader xr, out SqlAgRecord result) {
				var name = xr.GetAttribute("name");
				if (String.IsNullOrEmpty(name)) {
					xr.Skip();
					result = null!;
					return false;
				}
				var ag = new SqlAgRecord();
				ag.Name = name.ToUpper();
				ag.Description = xr.GetAttribute("description");
				ag.Replicas = new List<ReplicaRecord>();
				foreach (var e in EnumerateChildren(xr)) {
					switch (e) {
					case "acl":
						AclRecord.ParseObjectAcl(xr, ag);
						break;
					case "replica":
						var replica_server_name = xr.GetAttribute("replica_server_name");
						var endpoint_url = xr.GetAttribute("endpoint_url");
						var tunnelport = xr.GetAttribute("tunnelport");
						if (replica_server_name == null || endpoint_url == null || tunnelport == null || !Int32.TryParse(tunnelport, out var tunnelPortInt)) {
							xr.Skip();
							break;
						}
						var replica = new ReplicaRecord(replica_server_name, endpoint_url, tunnelPortInt);
						ag.Replicas.Add(replica);
						xr.Skip();
						break;
					default:
						xr.Skip();
						break;
					}
				}
				result = ag;
				return true;
			}

			public bool ParseVerify(DxVhostInfo conf) {
				return true;
			}

			public AclRecord? Acl { get; set; }

			public void WriteToXml(XmlWriterContext wc) {
				if (wc.PushObjectShouldDisplay(this, AclPrivilege.Read)) {
					wc.xw.WriteStartElement("sqlag");
					wc.xw.WriteAttributeString("name", Name);

					var canReadContents = wc.CheckAccess(AclPrivilege.Read);

					if (canReadContents && !String.IsNullOrEmpty(Description))
						wc.xw.WriteAttributeString("description", Description);

					wc.WritePrivilegeAttr();

					if (canReadContents) {
						DxVhostInfo.WriteAclToXml(wc.xw, this);
						foreach (var replica in Replicas) {
							wc.xw.WriteStartElement("replica");
							wc.xw.WriteAttributeString("replica_server_name", replica.Replica_server_name);
							wc.xw.WriteAttributeString("endpoint_url", replica.Endpoint_url);
							wc.xw.WriteAttributeString("tunnelport", replica.Tunnel_port.ToString());
							wc.xw.WriteEndElement();
						}

					}


					wc.xw.WriteEndElement();
				}
				wc.PopObject();
			}
		}
	#endregion

	#region AclPaths
		/// <summary>
		/// MaxAclContainerId equals the number of ids before it (0 through 13).
		/// </summary>
		public enum AclContainerId {
			Root = 0,
			Vhosts = 1,
			Contacts = 2,
			Policies = 3,
			Witnesses = 4,
			Authenticators = 5,
			Globalsettings = 6,
			Credentials = 7,
			Clients = 8,
			Tunnels = 9,
			AddressFilters = 10,
			SqlAgs = 11,
			Cluster = 12,
			Storage = 13,
			MaxAclContainerId = 14
		}

		struct AclPartialEvaluation {
			public PermissionedObject obj;
			public AclPrivilege obj_priv;
			public AclPrivilege sub_priv;
		}

		public class InvalidAclPathException : Exception {
			public InvalidAclPathException() {}
		}

		public class AclPathElement {
			public string ElementName = null!;
			public string[] Attributes = null!;
			public bool CanCreateElement = false;
		}
	#endregion
	
		class PerfPolicyTypeInfo {
			public string Resource;
			public bool SystemConstraint;
			public PolicyObjectType ObjectType;
			public PerfPolicyTypeInfo(string resource, bool systemconstraint, PolicyObjectType objtype) {
				Resource = resource;
				SystemConstraint = systemconstraint;
				ObjectType = objtype;
			}
		}

		private class MiscAclContainer : PermissionedObject {
			public AclRecord? Acl { get; set; } = null!;
		}

		public enum AuthenticatorType {
			Unrecognized,
			Ldap,
			Simple
		}

		public interface XmlSerializable {
			bool ParseVerify(DxVhostInfo conf);
			void WriteToXml(XmlWriterContext wc);
		}

		public enum FailoverTargetType {
			Invalid,
			System,
			Vhost
		}

		/// <summary>
		/// Ties an application record type to its XML element name, prefix, policy type id and the
		/// delegate that parses it.
		/// </summary>
		class ApplicationRegistrationInfo {
			public delegate bool TryParseMethod(XmlReader xr, VhostRecord vh, [NotNullWhen(true)] out ApplicationRecord? apprec);
			public Type record_type;
			public string element_name;
			public string prefix_name;
			public PolicyObjectType type_id;
			public TryParseMethod try_parse;
			
			public ApplicationRegistrationInfo(Type record_type, string element_name, string prefix_name, PolicyObjectType type_id, TryParseMethod try_parse) {
				this.record_type = record_type;
				this.element_name = element_name;
				this.prefix_name = prefix_name;
				this.type_id = type_id;
				this.try_parse = try_parse;
			}
		}

		/// <summary>
		/// A struct that serves as both enumerable and enumerator over the direct children of the
		/// element the reader is on, yielding each child's name. All progress lives in the shared
		/// XmlReader, and the fields are readonly, so the copy returned by GetEnumerator behaves
		/// like the original. The depth recorded at construction marks the parent level.
		/// </summary>
		struct XmlChildEnumerator : IEnumerable<string>, IEnumerator<string> {
			private readonly XmlReader _xr;
			private readonly bool empty;
			private readonly int depth;
			
			public XmlChildEnumerator(XmlReader xr) {
				_xr = xr;
				empty = xr.IsEmptyElement;
				depth = xr.Depth;
			}

			//Custom logic for foreach loop on XML Elements
			public IEnumerator<string> GetEnumerator() {
				if (!empty)
					_xr.Read(); //go past the start tag to the first child node
				return this;
			}
			IEnumerator IEnumerable.GetEnumerator() => this;

			public void Dispose() {
				// After a normal finish the reader is already back at the parent depth, so this
				// only drains the remaining children when the loop exits early.
				while (_xr.Depth > depth) {
					_xr.Read();
				}
			}

			//Gets called before each iteration of the foreach loop.
			//If MoveNext() returns false, the foreach loop ends.
			public bool MoveNext() {
				if (empty) {
					_xr.Read();
					return false;
				}
				// Skips non-element nodes such as text or comments at child depth, and reads past
				// the parent's end tag before returning false. The loop body must move the reader
				// off each child, for example with Skip or a full parse; otherwise the next call
				// sees the same element and returns it again.
				while (_xr.NodeType != XmlNodeType.Element) {
					if (_xr.NodeType == XmlNodeType.EndElement) {
						_xr.Read();
						return false;
					}
					Trace.Assert(_xr.Depth == depth + 1);
					_xr.Read();
				}

				Trace.Assert(_xr.Depth == depth + 1);//well formed, not possible to end on this line or else throw merited.
				return true;
			}

			/// <summary>
			/// Reset is unsupported, so a second pass needs a new enumerator and a reader
			/// positioned on the parent again.
			/// </summary>
			public void Reset() { throw new NotSupportedException(); }
			public string Current => _xr.Name; //Get child we are on
			object IEnumerator.Current => throw new NotSupportedException();
		}
	}
}
