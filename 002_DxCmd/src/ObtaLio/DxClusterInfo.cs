/*
 * Holds a cluster's configuration in memory and moves it to and from an XML document: the member
 * list with each member's address bindings, the UDP port, a sequence number, a cluster ID, shared
 * secrets, a one-time pass key and a string-to-string global settings map. ParseXml builds an
 * instance from a document. The Merge*ToXml methods write the instance back into a document and
 * report whether anything changed, so a caller can skip saving when nothing did. MergeToXml runs
 * the member merge before the state merge because the state merge only updates node elements that
 * already exist. Comparison helpers (ContentsEqual and the ones it calls) check two configurations
 * for equality while ignoring member order.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Linq;
using System.Collections;
using System.Runtime.InteropServices;

namespace ObtaLio
{
public class DxClusterInfo {
	/// <summary>
	/// Port used when no valid udpport element is present; MergeMiscToXml omits the element when
	/// udpport equals it, so the value round-trips through ParseXml.
	/// </summary>
	const int default_udpport = 7981;

	/// <summary>
	/// ParseXml adds at most one member per upper-cased name, and only members that have at least
	/// one parsed binding.
	/// </summary>
	public List<MemberRecord> members;
	public int udpport;
	/// <summary>
	/// Always written by MergeMiscToXml; ParseXml leaves it at 0 when the element is missing or not
	/// a valid ulong.
	/// </summary>
	public ulong seq;
	/// <summary>
	/// Keys are setting names as read from setting elements; when names repeat, ParseXml keeps the
	/// first value.
	/// </summary>
	public Dictionary<string,string> globalsettings;
	public string secret;
	public Guid clusterid;
	public byte[] natsecret;
	public byte[] clientsecret;
	/// <summary>
	/// One-time pass key bytes; MergeOneTimePassKeyToXml writes them only while otpk_ttl is still
	/// in the future.
	/// </summary>
	public byte[] otpk;
	public DateTime otpk_ttl;
	/// <summary>
	/// The document this instance was parsed from; ParseXml sets it only when the root element is
	/// not "nodes", and Clone deep-copies it.
	/// </summary>
	public XmlDocument doc;

	/// <summary>
	/// Starts with no members, no settings and the default port; seq, clusterid and every secret
	/// keep their default values.
	/// </summary>
	public DxClusterInfo() {
		members = new List<MemberRecord>();
		globalsettings = new Dictionary<string,string>();
		udpport = default_udpport;
	}

	/// <summary>
	/// Members are cloned one by one and the settings map is rebuilt, so adding or removing members
	/// or settings on the copy leaves this instance unchanged; the other fields are assigned
	/// straight across.
	/// </summary>
	public DxClusterInfo Clone() {
		DxClusterInfo conf = new DxClusterInfo();
		conf.members = new List<MemberRecord>();
		foreach (MemberRecord other in members) {
			conf.members.Add(other.Clone());
		}
		conf.udpport = this.udpport;
		conf.seq = this.seq;
		conf.globalsettings = new Dictionary<string,string>(this.globalsettings);
		conf.secret = this.secret;
		conf.clusterid = this.clusterid;
		conf.natsecret = this.natsecret;
		conf.clientsecret = this.clientsecret;
		conf.otpk = this.otpk;
		conf.otpk_ttl = this.otpk_ttl;
		if (doc != null) {
			conf.doc = (XmlDocument)doc.Clone();
		}
		return conf;
	}

	/// <summary>
	/// Case-insensitive, so a lower-case lookup still finds the upper-cased names ParseXml stores;
	/// on no match the out value is null and the result false.
	/// </summary>
	public bool TryGetMember(string name, out MemberRecord member) {
		if (members != null) {
			foreach (MemberRecord mr in members) {
				if (mr.name.Equals(name, StringComparison.OrdinalIgnoreCase)) {
					member = mr;
					return true;
				}
			}
		}
		member = null;
		return false;
	}

	/// <summary>
	/// Returns the first member matching case-insensitively; that member's active address is
	/// preferred, then the first binding of any type that carries an endpoint, otherwise null even
	/// when a later member has the same name.
	/// </summary>
	public IPEndPoint LookupPeer(string name) {
		if (members != null) {
			foreach (MemberRecord mr in members) {
				if (mr.name.Equals(name, StringComparison.OrdinalIgnoreCase)) {
					if (mr.address != null) {
						return mr.address;
					} else if (mr.all_addrs != null) {
						foreach (BindingRecord br in mr.all_addrs) {
							if (br.ep != null) {
								return br.ep;
							}
						}
						return null;
					} else {
						return null;
					}
				}
			}
		}
		return null;
	}

	public enum BindingType {
		Address = 0,	// IP or IP:port
		Adapter = 1,	// {NicName} or {NicName}:port
		Wildcard = 2,	// *[:port]; basically an Address of type 0.0.0.0:<port> but I can handle ipv6 like this too
		Unknown = 3,	// the value was not recognized as any of the above and should be treated as a hostname "as-is"
	};

	/// <summary>
	/// One entry of a member's comma-separated "ip" list; ToString writes the same text shapes that
	/// ParseIPList reads.
	/// </summary>
	public class BindingRecord {
		public BindingType type;
		public IPEndPoint ep;
		public string text;
		public BindingRecord() {
		}
		public BindingRecord(IPEndPoint ep) {
			this.type = BindingType.Address;
			this.ep = ep;
		}
		/// <summary>
		/// Copies the endpoint into a new IPEndPoint, so TransferAddressBindings can change the
		/// port on the copy without touching the source record.
		/// </summary>
		public BindingRecord(BindingRecord src) {
			this.type = src.type;
			if (src.ep != null) {
				this.ep = new IPEndPoint(src.ep.Address, src.ep.Port);
			}
			this.text = src.text;
		}
		/// <summary>
		/// Two records are equal only when type, endpoint (both may be null) and text all match;
		/// MemberEqual relies on this to compare binding lists.
		/// </summary>
		public override bool Equals(object obj) {
			BindingRecord other = obj as BindingRecord;
			if (other == null) {
				return false;
			}
			if (this.type != other.type) {
				return false;
			}
			if (!object.Equals(this.ep, other.ep)) {
				return false;
			}
			if (this.text != other.text) {
				return false;
			}
			return true;
		}
		/// <summary>
		/// Address records hash by endpoint alone and others by type plus text, so records that are
		/// Equal always get the same hash.
		/// </summary>
		public override int GetHashCode() {
			if (this.type == BindingType.Address) {
				return ep.GetHashCode();
			}
			return (int)this.type + (this.text == null ? 0 : this.text.GetHashCode());
		}
		/// <summary>
		/// A port of 0 or a missing endpoint means "no explicit port" and is left out of the text;
		/// for example an Adapter with text eth0 and port 9000 gives "{eth0}:9000", and without a
		/// port just "{eth0}".
		/// </summary>
		public override string ToString() {
			switch (this.type) {
			case BindingType.Address:
				return IPEndPointToString(this.ep);
			case BindingType.Adapter:
				if (this.ep != null && this.ep.Port != 0) {
					return string.Format("{{{0}}}:{1}", this.text, this.ep.Port);
				} else {
					return string.Format("{{{0}}}", this.text);
				}
			// Builds "*", "*:port", "*:text" or "*:text:port"; for text "v6" and port 9000 the
			// result is "*:v6:9000", which ParseIPList splits back at the last colon.
			case BindingType.Wildcard:
				string suffix = null;
				if (!string.IsNullOrEmpty(this.text)) {
					suffix = this.text;
				}
				if (this.ep != null && this.ep.Port != 0) {
					if (string.IsNullOrEmpty(suffix)) {
						suffix = this.ep.Port.ToString();
					} else {
						suffix = string.Format("{0}:{1}", suffix, this.ep.Port);
					}
				}
				if (!string.IsNullOrEmpty(suffix)) {
					return string.Format("*:{0}", suffix);
				} else {
					return "*";
				}
			// Unknown bindings are written back exactly as they were read.
			default:
				return this.text;
			}
		}
	}

	/// <summary>
	/// One cluster node as stored under the nodes element; the status, role, active address and OS
	/// fields come from attributes that MergeMemberStatesToXml keeps up to date.
	/// </summary>
	public class MemberRecord {
		public string name;
		public IPEndPoint address;
		/// <summary>
		/// Every binding parsed from the node's "ip" attribute, in order; MemberEqual compares this
		/// list in order.
		/// </summary>
		public List<BindingRecord> all_addrs;
		/// <summary>
		/// Lower-cased with blank entries dropped; null rather than an empty array when nothing is
		/// left.
		/// </summary>
		public string[] hostnames;
		public bool synchronized;
		public bool accessible;	// true if active
		/// <summary>
		/// ParseXml sets this on at most one member, the first node whose role is COORDINATOR.
		/// </summary>
		public bool coordinator;
		public string version;
		public string ostype;
		/// <summary>
		/// Null means the node had no pubkey_hash attribute; an empty array means the attribute was
		/// present but held no decodable entry, and MergeClusterMembersToXml keeps that difference
		/// by writing an empty attribute.
		/// </summary>
		public byte[][] pubkey_hash_accepted;
		public MemberRecord(string name) {
			this.name = name;
		}
		/// <summary>
		/// The binding list is rebuilt so entries can be added or removed on the clone alone; other
		/// fields are assigned straight across.
		/// </summary>
		public MemberRecord Clone() {
			MemberRecord conf = new MemberRecord(this.name);
			conf.address = this.address;
			if (this.all_addrs != null) {
				conf.all_addrs = new List<BindingRecord>(this.all_addrs);
			}
			conf.hostnames = this.hostnames;
			conf.synchronized = this.synchronized;
			conf.accessible = this.accessible;
			conf.coordinator = this.coordinator;
			conf.version = this.version;
			conf.ostype = this.ostype;
			conf.pubkey_hash_accepted = this.pubkey_hash_accepted;
			return conf;
		}
		/// <summary>
		/// Rebuilds all_addrs from the given bindings, rewriting ports so that an implied port (0
		/// or no endpoint) keeps meaning the source cluster's port once this record is used under
		/// the target's port.
		/// </summary>
		public void TransferAddressBindings(IEnumerable<BindingRecord> bindings, DxClusterInfo targ_conf, DxClusterInfo src_conf) {
			// this function rewrites address specifications with bindings on the current (target) machine
			this.all_addrs = new List<BindingRecord>();
			// A configured port of 0 counts as the default port on both sides.
			int src_udpport = (src_conf.udpport == 0) ? default_udpport : src_conf.udpport;
			int targ_udpport = (targ_conf.udpport == 0) ? default_udpport : targ_conf.udpport;
			foreach (BindingRecord arec in bindings) {
				var narec = new BindingRecord(arec);
				// Unknown bindings are opaque text and are never rewritten; when both sides use
				// the same port nothing needs changing.
				if (narec.type != BindingType.Unknown && src_udpport != targ_udpport) {
					// port needs to be changed
					if (narec.ep == null) {
						narec.ep = new IPEndPoint(IPAddress.Any, src_udpport);
					} else if (narec.ep.Port == 0) {
						narec.ep.Port = src_udpport;
					} else if (narec.ep.Port == targ_udpport) {
						if (narec.type == BindingType.Address) {
							narec.ep.Port = 0;
						} else {
							narec.ep = null;
						}
					}
				}
				this.all_addrs.Add(narec);
			}
		}
	}

	/// <summary>
	/// Splits on commas, trims each piece and skips empty pieces; a null or empty input gives an
	/// empty list, never null. Each piece is tried as an IP endpoint first, then as an adapter,
	/// then as a wildcard, and anything else is kept as Unknown text.
	/// </summary>
	static List<BindingRecord> ParseIPList(string ips) {
		var all_addrs = new List<BindingRecord>();
		if (ips != null && ips.Length > 0) {
			string[] ips_split = ips.Split(',');
			foreach (var ip in ips_split) {
				int i = 0;
				int port = 0;
				string s;
				var trimmed = ip.Trim();
				if (trimmed.Length == 0) {
					continue;
				}
				var binding_record = new BindingRecord();
				IPEndPoint ep;
				if (Common.TryParseIPEndPoint(trimmed, out ep, 0)) {
					binding_record.type = BindingType.Address;
					binding_record.ep = ep;
				} else if ((trimmed[0] == '{' && ((trimmed[trimmed.Length-1] == '}') || (
							(i = trimmed.LastIndexOf(':')) > 0
							&& trimmed[i-1] == '}'
							&& int.TryParse(trimmed.Substring(i+1), out port)
							&& (port > 0) && (port <= 65535))))) {
					// Reached for "{eth0}" or "{eth0}:9000"; when the text ends in '}' the port
					// check is skipped by short-circuit, so i and port stay 0. A port outside
					// 1..65535, as in "{eth0}:0", fails the check and the piece ends up as
					// Unknown.
					binding_record.type = BindingType.Adapter;
					if (port != 0) {
						binding_record.ep = new IPEndPoint(IPAddress.Any, port);
						// For "{eth0}:9000", i is 6, so Substring(1, 4) yields "eth0" without the
						// braces and the colon.
						binding_record.text = trimmed.Substring(1, i-2);
					} else {
						binding_record.text = trimmed.Substring(1, trimmed.Length-2);
					}
				} else if (trimmed[0] == '*') {
					// A leading '*' always gives a Wildcard, even when what follows can't be
					// parsed; "*" and "*:" carry neither text nor endpoint.
					binding_record.type = BindingType.Wildcard;
					// Only "*:" followed by at least one character is examined further.
					if ((trimmed.Length > 2) && (trimmed[1] == ':')) {
						s = trimmed.Substring(2);
						// The assignment to i runs before the port test, so the else-if below
						// reuses the position of the last colon. "*:9000" has no colon, so it
						// becomes port 9000 with no text.
						if (((i = s.LastIndexOf(':')) < 0) && int.TryParse(s, out port) && ((port > 0) && (port <= 65535))) {
							// standalone port
							binding_record.ep = new IPEndPoint(IPAddress.Any, port);
							s = null;
						} else if (int.TryParse(s.Substring(i+1), out port) && ((port > 0) && (port <= 65535))) {
							s = s.Substring(0,i);
							binding_record.ep = new IPEndPoint(IPAddress.Any, port);
						}
						binding_record.text = s;
					}
				} else {
					// ??? not recognized, treat as opaque text
					binding_record.type = BindingType.Unknown;
					// Kept as written, to be treated as a hostname.
					binding_record.text = trimmed;
				}
				all_addrs.Add(binding_record);
			}
		}
		return all_addrs;
	}

	/// <summary>
	/// Handles two layouts: a root element that is itself "nodes", from which only members are
	/// read, or any other root that holds a "nodes" child along with the cluster-wide elements. A
	/// document with no root element yields an empty configuration with defaults.
	/// </summary>
	public static DxClusterInfo ParseXml(XmlDocument doc) {
		var conf = new DxClusterInfo();
		var nodes_elem = (XmlElement)doc.DocumentElement;
		if ((nodes_elem != null) && (nodes_elem.Name != "nodes")) {
			// If the root has no nodes child, nodes_elem becomes null and no members are read, but
			// the cluster-wide elements below are still loaded.
			nodes_elem = (XmlElement)nodes_elem.SelectSingleNode("nodes");

			// read out a few things in the <rss> element
			int udpport;
			// The port must parse and fall in 1..65535; otherwise the default stays. It is read
			// before the nodes because active_ip parsing below uses it as the implied port.
			var port_elem = (XmlElement)doc.DocumentElement.SelectSingleNode("udpport");
			if ((port_elem != null) && (int.TryParse(port_elem.InnerText, out udpport)) && (udpport > 0) && (udpport < 65536)) {
				conf.udpport = udpport;
			}
			var secret_elem = (XmlElement)doc.DocumentElement.SelectSingleNode("secret");
			// An element holding only whitespace leaves secret null.
			if (secret_elem != null && !string.IsNullOrWhiteSpace(secret_elem.InnerText)) {
				conf.secret = secret_elem.InnerText;
			}
			var clusterid_elem = (XmlElement)doc.DocumentElement.SelectSingleNode("clusterid");
			if (clusterid_elem != null) {
				// Guid.TryParse sets the out value to Guid.Empty on failure, so a malformed
				// clusterid reads as no cluster ID.
				Guid.TryParse(clusterid_elem.InnerText, out conf.clusterid);
			}
			var seq_elem = (XmlElement)doc.DocumentElement.SelectSingleNode("seq");
			if (seq_elem != null) {
				// A malformed value leaves seq at 0, because ulong.TryParse writes 0 to its out
				// value on failure.
				ulong.TryParse(seq_elem.InnerText, out conf.seq);
			}
			var globalsettings_elem = (XmlElement)doc.DocumentElement.SelectSingleNode("globalsettings");
			if (globalsettings_elem != null) {
				var setting_nodes = globalsettings_elem.SelectNodes("setting");
				foreach (XmlElement setting in setting_nodes) {
					if (setting.HasAttribute("name") && setting.HasAttribute("value")) {
						var name = setting.GetAttribute("name");
						var value = setting.GetAttribute("value");
						if (value == null) {
							value = string.Empty;
						}
						// On a duplicate name the first setting wins and later ones are ignored.
						if (!conf.globalsettings.ContainsKey(name)) {
							conf.globalsettings.Add(name, value);
						}
					}
				}
			}
			var natsecret_elem = (XmlElement)doc.DocumentElement.SelectSingleNode("natsecret");
			if (natsecret_elem != null) {
				byte[] secret = null;
				// Text that isn't valid Base64 is dropped silently and leaves the field null.
				try { secret = Convert.FromBase64String(natsecret_elem.InnerText); } catch { }
				if (secret != null) {
					conf.natsecret = secret;
				}
			}
			var clientsecret_elem = (XmlElement)doc.DocumentElement.SelectSingleNode("clientsecret");
			if (clientsecret_elem != null) {
				byte[] secret = null;
				try { secret = Convert.FromBase64String(clientsecret_elem.InnerText); } catch { }
				if (secret != null) {
					conf.clientsecret = secret;
				}
			}
			var otpk_elem = (XmlElement)doc.DocumentElement.SelectSingleNode("otpk");
			// The key is loaded only when both attributes exist, the key is non-empty and the ttl
			// parses in the sortable "s" format, which is read as UTC; a key that decodes to zero
			// bytes is also ignored.
			if (otpk_elem != null && otpk_elem.HasAttribute("key") && !string.IsNullOrEmpty(otpk_elem.GetAttribute("key"))
					&& otpk_elem.HasAttribute("ttl") && DateTime.TryParseExact(otpk_elem.GetAttribute("ttl"), "s", null, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime ttl)) {
				byte[] key = null;
				try { key = Convert.FromBase64String(otpk_elem.GetAttribute("key")); } catch { }
				if (key != null && key.Length != 0) {
					conf.otpk = key;
					conf.otpk_ttl = ttl.ToUniversalTime();
				}
			}
			// Only stored for the non-"nodes" layout, so a bare nodes document leaves doc null.
			conf.doc = doc;
		}

		// Upper-cased names already taken; a later node with the same name is skipped.
		var added = new HashSet<string>();
		bool none_coordinator = false;
		if (nodes_elem != null) {
			var node_nodes = nodes_elem.SelectNodes("node");
			foreach (XmlElement node in node_nodes) {
				// Name, status and role are upper-cased, so "Active" and "coordinator" written by
				// MergeMemberStatesToXml read back as "ACTIVE" and "COORDINATOR".
				string name = node.HasAttribute("name") ? node.GetAttribute("name").ToUpper() : string.Empty;
				string status = node.HasAttribute("status") ? node.GetAttribute("status").ToUpper() : string.Empty;
				string role = node.HasAttribute("role") ? node.GetAttribute("role").ToUpper() : string.Empty;
				string active_ip = node.HasAttribute("active_ip") ? node.GetAttribute("active_ip") : string.Empty;
				string os = node.HasAttribute("os") ? node.GetAttribute("os") : string.Empty;
				byte[][] pubkey_hash_accepted = null;
				// Entries that are empty or not valid Base64 are dropped, so "AAAA,bad!" keeps one
				// hash; a present attribute always yields an array, possibly empty.
				if (node.HasAttribute("pubkey_hash")) {
					var pubkey_hash_accepted_vector = new List<byte[]>();
					var pkh_split = node.GetAttribute("pubkey_hash").Split(',');
					foreach (var pkh in pkh_split) {
						if (!string.IsNullOrEmpty(pkh)) {
							try {
								pubkey_hash_accepted_vector.Add(Convert.FromBase64String(pkh));
							} catch { }
						}
					}
					pubkey_hash_accepted = pubkey_hash_accepted_vector.ToArray();
				}
				string[] hostnames = null;
				if (node.HasAttribute("hostname")) {
					var hostname_vector = new List<string>();
					var hnames = node.GetAttribute("hostname").Split(',');
					foreach (var hname in hnames) {
						if (!string.IsNullOrWhiteSpace(hname)) {
							// Hostnames are stored in lower case; if every entry is blank the
							// field stays null.
							hostname_vector.Add(hname.ToLower());
						}
					}
					if (hostname_vector.Count > 0) {
						hostnames = hostname_vector.ToArray();
					}
				}
				string ip = node.HasAttribute("ip") ? node.GetAttribute("ip") : string.Empty;
				var all_addrs = ParseIPList(ip);
				// A node is kept only if its name passes VerifyName, hasn't been seen yet and at
				// least one binding parsed; a node with no "ip" attribute is therefore dropped. A
				// node without a name attribute gets the empty name, which VerifyName accepts.
				if (VerifyName(name) && !added.Contains(name) && all_addrs.Any()) {
					IPEndPoint active_addr = null;
					// active_ip is never null here, since a missing attribute becomes an empty
					// string; the cluster port is passed as the implied port, matching how
					// MergeMemberStatesToXml drops a port equal to udpport.
					if (active_ip != null) {
						Common.TryParseIPEndPoint(active_ip, out active_addr, conf.udpport);
					}
					var member = new MemberRecord(name);
					member.all_addrs = all_addrs;
					member.address = active_addr;
					// Any non-empty status counts as accessible; MergeMemberStatesToXml writes an
					// empty status for members that aren't.
					member.accessible = (status != "");
					// none_coordinator flips after the first coordinator, so a second COORDINATOR
					// node is loaded as a follower.
					if (!none_coordinator && (role == "COORDINATOR")) {
						member.coordinator = true;
						none_coordinator = true;
					}
					member.ostype = os;
					member.pubkey_hash_accepted = pubkey_hash_accepted;
					member.hostnames = hostnames;
					conf.members.Add(member);
					added.Add(name);
				}
			}
		}
		return conf;
	}

	/// <summary>
	/// Leaves out a port of 0, so an endpoint with no explicit port prints as a bare address.
	/// </summary>
	private static string IPEndPointToString(IPEndPoint ep) {
		if (ep.Port == 0) {
			return ep.Address.ToString();
		} else {
			return ep.ToString();
		}
	}

	/// <summary>
	/// Joins each binding's ToString with commas, the same format ParseIPList splits.
	/// </summary>
	public static string IPListToString(IEnumerable<BindingRecord> ips) {
		var vec = new List<string>();
		foreach (var ip in ips) {
			vec.Add(ip.ToString());
		}
		return string.Join(",", vec);
	}

	/// <summary>
	/// Only a leading '.' is rejected; an empty name passes, and a null name would throw.
	/// </summary>
	public static bool VerifyName(string name) {
		return !name.StartsWith(".");
	}

	/// <summary>
	/// Gives an empty document a bare root so later DocumentElement calls have an element to work
	/// on.
	/// </summary>
	void CheckCreateRoot(XmlDocument doc) {
		if (doc.DocumentElement == null) {
			doc.LoadXml("<?xml version=\"1.0\" ?><rss />");
		}
	}

	/// <summary>
	/// Writes each member's name, ip, pubkey_hash and hostname attributes, creating the nodes
	/// element and node elements as needed; status, role, active_ip and os are left to
	/// MergeMemberStatesToXml. Returns true if anything in the document changed.
	/// </summary>
	public bool MergeClusterMembersToXml(XmlDocument doc, bool remove_missing = false) {
		// Member population
		var modified = false;
		HashSet<string> visited = new HashSet<string>();
		CheckCreateRoot(doc);
		var nodes_elem = (XmlElement)doc.DocumentElement.SelectSingleNode("nodes");
		if (nodes_elem == null) {
			nodes_elem = doc.CreateElement("nodes");
			doc.DocumentElement.AppendChild(nodes_elem);
			modified = true;
		}
		foreach (var member in members) {
			visited.Add(member.name);
			XmlElement node_elem = null;
			// Node names are matched exactly and case-sensitively against member.name, unlike
			// TryGetMember.
			foreach (XmlElement candidate in nodes_elem.SelectNodes("node")) {
				if (candidate.GetAttribute("name") == member.name) {
					node_elem = candidate;
					break;
				}
			}
			if (node_elem == null) {
				node_elem = doc.CreateElement("node");
				node_elem.SetAttribute("name", member.name);
				nodes_elem.AppendChild(node_elem);
				modified = true;
			}
			// A member with no binding list gets an empty ip attribute rather than none.
			string all_addrs = (member.all_addrs != null) ? IPListToString(member.all_addrs) : "";
			if (!node_elem.HasAttribute("ip") || node_elem.GetAttribute("ip") != all_addrs) {
				modified = true;
				node_elem.SetAttribute("ip", all_addrs);
			}
			string pubkey_hash_str = null;
			if (member.pubkey_hash_accepted != null) {
				// An empty hash array produces an empty string, which is still written as an
				// attribute; only a null array removes it.
				pubkey_hash_str = "";
				var pubkey_list = new List<string>();
				foreach (var pk in member.pubkey_hash_accepted) {
					pubkey_list.Add(Convert.ToBase64String(pk));
				}
				if (pubkey_list.Any()) {
					pubkey_hash_str = string.Join(",", pubkey_list);
				}
			}
			// An unchanged attribute is left alone so modified stays false.
			if (pubkey_hash_str == null) {
				if (node_elem.HasAttribute("pubkey_hash")) {
					node_elem.RemoveAttribute("pubkey_hash");
					modified = true;
				}
			} else if (!node_elem.HasAttribute("pubkey_hash") || node_elem.GetAttribute("pubkey_hash") != pubkey_hash_str) {
				node_elem.SetAttribute("pubkey_hash", pubkey_hash_str);
				modified = true;
			}
			string hostnames_str = null;
			if (member.hostnames != null) {
				var hostname_vec = new List<string>();
				foreach (var hname in member.hostnames) {
					if (!string.IsNullOrWhiteSpace(hname)) {
						hostname_vec.Add(hname.ToLower());
					}
				}
				if (hostname_vec.Count > 0) {
					hostnames_str = string.Join(",", hostname_vec);
				}
			}
			// Written lower-cased with blanks dropped, as ParseXml does when reading.
			if (hostnames_str != null) {
				if (!node_elem.HasAttribute("hostname") || node_elem.GetAttribute("hostname") != hostnames_str) {
					node_elem.SetAttribute("hostname", hostnames_str);
					modified = true;
				}
			} else if (node_elem.HasAttribute("hostname")) {
				node_elem.RemoveAttribute("hostname");
				modified = true;
			}
		}
		// Removes node elements whose exact name matches no member, including nodes added by other
		// writers.
		if (remove_missing) {
			// Nodes are collected first and removed afterwards so the node list being walked is
			// not changed mid-loop.
			var removing = new List<XmlElement>();
			var node_elems = nodes_elem.SelectNodes("node");
			foreach (XmlElement node_elem in node_elems) {
				var node_name = node_elem.GetAttribute("name");
				if (!visited.Contains(node_name)) {
					removing.Add(node_elem);
				}
			}
			if (removing.Any()) {
				modified = true;
				foreach (var remove in removing) {
					nodes_elem.RemoveChild(remove);
				}
			}
		}
		return modified;
	}

	/// <summary>
	/// Brings status, role, active_ip and os on existing node elements into line with the members;
	/// it never adds nodes, so MergeClusterMembersToXml must run first for new members.
	/// </summary>
	public bool MergeMemberStatesToXml(XmlDocument doc) {
		// Member population
		var modified = false;
		CheckCreateRoot(doc);
		var nodes_elem = (XmlElement)doc.DocumentElement.SelectSingleNode("nodes");
		if (nodes_elem == null) {
			// With no nodes element there is nothing to update, and false is returned.
			return false;
		}
		// Keyed by exact name; two members with the same name make Add throw.
		var da = new Dictionary<string,MemberRecord>();
		foreach (var m in members) {
			da.Add(m.name, m);
		}
		var node_elems = nodes_elem.SelectNodes("node");
		foreach (XmlElement node_elem in node_elems) {
			var node_name = node_elem.GetAttribute("name");
			var node_status = "";
			var node_role = "";
			string active_ip = null;
			string os = null;
			if (da.ContainsKey(node_name)) {
				var member = da[node_name];
				if (member.accessible) {
					node_status = "Active";
					node_role = member.coordinator ? "coordinator" : "follower";
				}
				if (member.address != null) {
					active_ip = IPEndPointToString(new IPEndPoint(member.address.Address, (member.address.Port == udpport) ? 0 : member.address.Port));
				}
				if (member.ostype != null) {
					os = member.ostype;
				}
			}
			var xstatus = node_elem.GetAttribute("status");
			var xrole = node_elem.GetAttribute("role");
			var xactive_ip = node_elem.GetAttribute("active_ip");
			var xos = node_elem.GetAttribute("os");
			// GetAttribute returns an empty string for a missing attribute, so an inaccessible or
			// unknown member ends up with an empty status attribute instead of none.
			if (!xstatus.Equals(node_status, StringComparison.OrdinalIgnoreCase)) {
				node_elem.SetAttribute("status", node_status);
				modified = true;
			}
			if (!xrole.Equals(node_role, StringComparison.OrdinalIgnoreCase)) {
				if (!string.IsNullOrEmpty(node_role)) {
					node_elem.SetAttribute("role", node_role);
				} else {
					node_elem.RemoveAttribute("role");
				}
				modified = true;
			}
			// A null active_ip counts as empty; when the attribute exists it is removed, and when
			// it is absent the two already match and nothing happens.
			if (xactive_ip != (active_ip ?? "")) {
				if (active_ip == null && node_elem.HasAttribute("active_ip")) {
					node_elem.RemoveAttribute("active_ip");
				} else {
					node_elem.SetAttribute("active_ip", active_ip);
				}
				modified = true;
			}
			if (xos != (os ?? "")) {
				if (os == null && node_elem.HasAttribute("os")) {
					node_elem.RemoveAttribute("os");
				} else {
					node_elem.SetAttribute("os", os);
				}
				modified = true;
			}
		}
		return modified;
	}

	/// <summary>
	/// With override_delete the whole globalsettings element is removed, returning true only if it
	/// existed; otherwise the element is synced to the dictionary by updating values, removing
	/// unknown names and appending missing ones.
	/// </summary>
	bool MergeGlobalSettingsToXml(XmlDocument doc, bool override_delete) {
		// globalsettings
		bool modified = false;
		CheckCreateRoot(doc);
		XmlElement globalsettings_elem = (XmlElement) doc.DocumentElement.SelectSingleNode("globalsettings");
		if (globalsettings_elem == null) {
			if (override_delete) {
				return false;
			}
			globalsettings_elem = doc.CreateElement("globalsettings");
			doc.DocumentElement.AppendChild(globalsettings_elem);
			modified = true;
		} else if (override_delete) {
			globalsettings_elem.ParentNode.RemoveChild(globalsettings_elem);
			return true;
		}
		// Names still in this set after the loop have no setting element yet and are appended
		// below.
		var added = new HashSet<string>(this.globalsettings.Keys);
		var removing = new List<XmlElement>();
		var setting_nodes = globalsettings_elem.SelectNodes("setting");
		foreach (XmlElement setting in setting_nodes) {
			var name = setting.GetAttribute("name");
			var value = setting.GetAttribute("value");
			if (!added.Contains(name)) {
				removing.Add(setting);
				modified = true;
			} else {
				// Removing the name means a second element with the same name is no longer found
				// in the set and is deleted as extra.
				added.Remove(name);
				if (value != this.globalsettings[name]) {
					setting.SetAttribute("value", this.globalsettings[name]);
					modified = true;
				}
			}
		}
		if (added.Any()) {
			modified = true;
			foreach (var name in added) {
				var setting = doc.CreateElement("setting");
				setting.SetAttribute("name", name);
				setting.SetAttribute("value", this.globalsettings[name]);
				globalsettings_elem.AppendChild(setting);
			}
		}
		// Removal waits until after the loop so the node list being walked is not changed.
		foreach (var remove in removing) {
			remove.ParentNode.RemoveChild(remove);
		}
		return modified;
	}

	/// <summary>
	/// Writes the key and its ttl when a usable key exists; an expired, empty or missing key, or
	/// override_delete, removes the otpk element instead.
	/// </summary>
	bool MergeOneTimePassKeyToXml(XmlDocument doc, bool override_delete) {
		bool modified = false;
		var ttl = otpk_ttl.ToUniversalTime();
		string key = null;
		string ttl_str = null;
		// The ttl must still be in the future at the time of the call, so the same instance can
		// write the key now and remove it on a later merge.
		if (otpk != null && otpk.Length != 0 && ttl > DateTime.UtcNow) {
			key = Convert.ToBase64String(otpk);
			// ParseXml reads this "s" text back assuming UTC.
			ttl_str = otpk_ttl.ToString("s");
		}
		CheckCreateRoot(doc);
		XmlElement otpk_elem = (XmlElement) doc.DocumentElement.SelectSingleNode("otpk");
		if (otpk_elem == null) {
			if (!string.IsNullOrEmpty(key) && !override_delete) {
				otpk_elem = doc.CreateElement("otpk");
				doc.DocumentElement.AppendChild(otpk_elem);
				otpk_elem.SetAttribute("key", key);
				otpk_elem.SetAttribute("ttl", ttl_str);
				modified = true;
			}
		} else {
			if (!string.IsNullOrEmpty(key) && !override_delete) {
				if (!otpk_elem.HasAttribute("key") || otpk_elem.GetAttribute("key") != key || !otpk_elem.HasAttribute("ttl") || otpk_elem.GetAttribute("ttl") != ttl_str) {
					otpk_elem.SetAttribute("key", key);
					otpk_elem.SetAttribute("ttl", ttl_str);
					modified = true;
				}
			} else {
				// Reached when there is no usable key or sensitive data is filtered out.
				doc.DocumentElement.RemoveChild(otpk_elem);
				modified = true;
			}
		}
		return modified;
	}

	/// <summary>
	/// Expects a root element, so callers must run CheckCreateRoot first. Null or empty content, or
	/// override_delete, removes the element; otherwise it is created if needed and its text set.
	/// </summary>
	static bool MergeRawElementToXml(XmlDocument doc, string elem, string content, bool override_delete) {
		bool modified = false;
		XmlElement elemp = (XmlElement) doc.DocumentElement.SelectSingleNode(elem);
		if (!string.IsNullOrEmpty(content) && !override_delete) {
			if (elemp == null) {
				elemp = doc.CreateElement(elem);
				doc.DocumentElement.AppendChild(elemp);
				modified = true;
			}
			if (elemp.InnerText != content) {
				elemp.InnerText = content;
				modified = true;
			}
		} else if (elemp != null) {
			elemp.ParentNode.RemoveChild(elemp);
			modified = true;
		}
		return modified;
	}

	/// <summary>
	/// Writes the cluster-wide scalar elements; when the Sensitive flag is absent, secret,
	/// clusterid, natsecret, clientsecret and otpk are removed from the document instead of
	/// written.
	/// </summary>
	public bool MergeMiscToXml(XmlDocument doc, FilterFlags flags = FilterFlags.Sensitive) {
		CheckCreateRoot(doc);
		// Guid.Empty counts as no cluster ID and leads to the element being removed.
		var clusterstr = (clusterid.Equals(Guid.Empty)) ? null : clusterid.ToString();
		bool modified = false;
		// The default port becomes empty content, which removes the element; ParseXml then falls
		// back to the same default.
		modified |= MergeRawElementToXml(doc, "udpport", (udpport == default_udpport) ? "" : udpport.ToString(), false);
		// seq always has text, so this element is always present after a merge.
		modified |= MergeRawElementToXml(doc, "seq", seq.ToString(), false);
		modified |= MergeRawElementToXml(doc, "secret", secret, !flags.HasFlag(FilterFlags.Sensitive));
		modified |= MergeRawElementToXml(doc, "clusterid", clusterstr, !flags.HasFlag(FilterFlags.Sensitive));
		modified |= MergeRawElementToXml(doc, "natsecret", (natsecret == null) ? null : Convert.ToBase64String(natsecret), !flags.HasFlag(FilterFlags.Sensitive));
		modified |= MergeRawElementToXml(doc, "clientsecret", (clientsecret == null) ? null : Convert.ToBase64String(clientsecret), !flags.HasFlag(FilterFlags.Sensitive));
		modified |= MergeOneTimePassKeyToXml(doc, !flags.HasFlag(FilterFlags.Sensitive));
		return modified;
	}

	/// <summary>
	/// Uses non-short-circuit | so every merge step runs even after an earlier one reports a
	/// change. Members go first because the state merge only updates existing node elements, and
	/// remove_missing drops nodes of members no longer listed.
	/// </summary>
	public bool MergeToXml(XmlDocument doc, FilterFlags flags = FilterFlags.All) {
		bool modified = MergeClusterMembersToXml(doc, remove_missing: true)
				| MergeMemberStatesToXml(doc)
				| MergeGlobalSettingsToXml(doc, !flags.HasFlag(FilterFlags.GlobalSettings))
				| MergeMiscToXml(doc, flags);
		return modified;
	}

	public static DxClusterInfo Load(XmlDocument doc) {
		return ParseXml(doc);
	}

	/// <summary>
	/// Serializes with the default FilterFlags.All, so the text includes secrets and global
	/// settings.
	/// </summary>
	public override string ToString() {
		var doc_for_print = new XmlDocument();
		MergeToXml(doc_for_print);
		using (StringWriterWithEncoding wr = new StringWriterWithEncoding()) {
			doc_for_print.Save(wr);
			return wr.ToString();
		}
	}

	/// <summary>
	/// Writes only member names, addresses, key hashes and hostnames into a fresh document, without
	/// states or cluster-wide elements.
	/// </summary>
	public string MembersToString() {
		var doc_for_print = new XmlDocument();
		MergeClusterMembersToXml(doc_for_print);
		using (StringWriterWithEncoding wr = new StringWriterWithEncoding()) {
			doc_for_print.Save(wr);
			return wr.ToString();
		}
	}

	static readonly ByteArrayComparer _array_comparer = new ByteArrayComparer();

	/// <summary>
	/// Compares byte arrays by content; two null arrays are equal and a null never equals a
	/// non-null.
	/// </summary>
	class ByteArrayComparer : IEqualityComparer<byte[]> {
		public bool Equals(byte[] left, byte[] right) {
			if (left == null || right == null) {
				return left == right;
			}
			return left.SequenceEqual(right);
		}
		public int GetHashCode(byte[] key) {
			if (key == null) {
				throw new ArgumentNullException("key");
			}
			// Hash is the sum of the bytes, so equal arrays always hash alike; {1,2} and {2,1}
			// share hash 3 but are not equal. A null key throws.
			return key.Sum(b => b);
		}
	}

	/// <summary>
	/// Null counts as an empty array. Order is ignored, and counts are checked before the sets, so
	/// {X,X} against {X,Y} is false while {X,X,Y} against {X,Y,Y} is true.
	/// </summary>
	public static bool PubkeyHashesEqual(byte[][] a, byte[][] b) {
		var ac = (a == null) ? 0 : a.Length;
		var bc = (b == null) ? 0 : b.Length;
		if (ac != bc) {
			return false;
		}
		if (ac == 0) {
			return true;
		}
		var ash = new HashSet<byte[]>(a, _array_comparer);
		var bsh = new HashSet<byte[]>(b, _array_comparer);
		return ash.SetEquals(bsh);
	}

	/// <summary>
	/// Compares name, bindings in order and accepted key hashes only; active address, hostnames,
	/// status and role are ignored. Both binding lists must be non-null.
	/// </summary>
	public static bool MemberEqual(MemberRecord acm, MemberRecord bcm) {
		return acm.name == bcm.name
				&& acm.all_addrs.SequenceEqual(bcm.all_addrs)
				&& PubkeyHashesEqual(acm.pubkey_hash_accepted, bcm.pubkey_hash_accepted);
	}

	/// <summary>
	/// Equal when both lists have the same count and each member of the second has a MemberEqual
	/// match by name in the first. Names in the first list must be unique, or Add throws.
	/// </summary>
	public static bool MemberListEqual(IEnumerable<MemberRecord> aml, IEnumerable<MemberRecord> bml) {
		// ignore relative order
		if (aml.Count() != bml.Count()) {
			return false;
		}
		var ad = new Dictionary<string,MemberRecord>();
		foreach (var m in aml) {
			ad.Add(m.name, m);
		}
		foreach (var m in bml) {
			MemberRecord om;
			if (!ad.TryGetValue(m.name, out om) || !MemberEqual(om, m)) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Compares seq, cluster ID, secret, every global setting and the member lists; udpport,
	/// natsecret, clientsecret and the one-time pass key are not compared.
	/// </summary>
	public static bool ContentsEqual(DxClusterInfo a, DxClusterInfo b) {
		if (a.seq != b.seq || !a.clusterid.Equals(b.clusterid) || a.secret != b.secret || a.globalsettings.Count != b.globalsettings.Count) {
			return false;
		}
		foreach (var s in a.globalsettings) {
			string v;
			if (!b.globalsettings.TryGetValue(s.Key, out v) || v != s.Value) {
				return false;
			}
		}
		return MemberListEqual(a.members, b.members);
	}

	/// <summary>
	/// Sensitive keeps secrets and the one-time pass key in MergeMiscToXml; GlobalSettings keeps
	/// the globalsettings element in MergeToXml.
	/// </summary>
	[Flags]
	public enum FilterFlags : int {
		Sensitive = 0x01,
		GlobalSettings = 0x02,
		All = 0x03
	}

	/// <summary>
	/// Table of setting descriptors, each with an ID, display name, category, value type and
	/// default text; entries marked Internal set that flag and the rest leave it unset.
	/// </summary>
	public static readonly GlobalSettingInfo[] KnownGlobalSettings = {
		new GlobalSettingInfo {
			ID = "timeout.ping",
			Name = "PingTimeout",
			Category = "Timeouts",
			ValueType = "int",
			DefaultValue = "9",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "The timeout period for a successful ping before taking actions, in seconds.",
		},
		new GlobalSettingInfo {
			ID = "timeout.form",
			Name = "FormTimeout",
			Category = "Timeouts",
			ValueType = "int",
			DefaultValue = "4",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "The timeout period for members to accept a group membership proposal, in seconds.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "interval.keepalive",
			Name = "KeepaliveInterval",
			Category = "Timeouts",
			ValueType = "int",
			DefaultValue = "7200",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "The TCP keepalive interval to set on node-to-node TCP connections, in seconds.  TCP connections are deprecated in favor of UDP.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "relaybroadcast.enabled",
			Name = "RelayBroadcast",
			Category = "Broadcast Settings",
			ValueType = "bool",
			DefaultValue = "true",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "Enable or Disable broadcast relay.",
		},
		new GlobalSettingInfo {
			ID = "beacons.enabled",
			Name = "Beacons",
			Category = "Networking",
			ValueType = "bool",
			DefaultValue = "true",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "Enable or Disable LAN beacons for finding peers.",
		},
		new GlobalSettingInfo {
			ID = "nat.agent",
			Name = "NATMatchAgent",
			Category = "Networking",
			ValueType = "string",
			DefaultValue = "match.obtalio.com",
			FeaturesRequired = "CLUST,NAT",
			ServiceOwner = "dxcluster",
			Description = "The comma delimited list of MatchMaking agents used to resolve cluster member servers across clouds.",
		},
		new GlobalSettingInfo {
			ID = "nat.enabled",
			Name = "NATEnabled",
			Category = "Networking",
			ValueType = "bool",
			DefaultValue = "false",
			FeaturesRequired = "CLUST,NAT",
			ServiceOwner = "dxcluster",
			Description = "Enable or Disable registration with MatchMaking agent.",
		},
		new GlobalSettingInfo {
			ID = "nat.dnsrefresh",
			Name = "NATDNSRefresh",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "1800",
			FeaturesRequired = "CLUST,NAT",
			ServiceOwner = "dxcluster",
			Description = "DNS refresh interval for MatchMaking agent, in seconds.",
		},
		new GlobalSettingInfo {
			ID = "nat.keepalive",
			Name = "NATKeepAlive",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "30",
			FeaturesRequired = "CLUST,NAT",
			ServiceOwner = "dxcluster",
			Description = "Heartbeat interval for non-coordinator peers connected over NAT routes, in seconds.",
		},
		new GlobalSettingInfo {
			ID = "nat.randomport",
			Name = "NATRandomPort",
			Category = "Networking",
			ValueType = "string",
			DefaultValue = "",
			FeaturesRequired = "CLUST,NAT",
			ServiceOwner = "dxcluster",
			Description = "Local UDP port to bind to for communication across NATs.  Can be 0 or empty to choose a pseudorandom port based on the hostname, -1 to disable NAT endpoints and use the primary endpoints instead, or a specific integer port number.  A single value will apply to all members.  Use \"NODE1=12345,NODEX=0,NODEY=-1\" to specify settings for specific members.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "nat.cooldown.grace",
			Name = "NATCooldownGrace",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "300",
			FeaturesRequired = "CLUST,NAT",
			ServiceOwner = "dxcluster",
			Description = "Time to wait without network contact before entering NAT cooldown period, in seconds.  Set to 0 to disable NAT cooldown.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "nat.cooldown.wait",
			Name = "NATCooldownWait",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "300",
			FeaturesRequired = "CLUST,NAT",
			ServiceOwner = "dxcluster",
			Description = "NAT cooldown period length, in seconds.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "natagent.heartbeat",
			Name = "NATAgentHeartbeat",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "60",
			FeaturesRequired = "CLUST,NAT",
			ServiceOwner = "dxcluster",
			Description = "How often members check in with MatchMaking agents, in seconds.",
		},
		new GlobalSettingInfo {
			ID = "natagent.doubleping",
			Name = "NATAgentDoublePing",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "600",
			FeaturesRequired = "CLUST,NAT",
			ServiceOwner = "dxcluster",
			Description = "How often members issue a double-ping to MatchMaking agents, in seconds.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "udp.bufsize",
			Name = "UDPBufSize",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "1048576",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "UDP socket buffer size, in bytes.",
		},
		new GlobalSettingInfo {
			ID = "udp.rxbufsize",
			Name = "UDPRxBufSize",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "1048576",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "UDP socket receive buffer size, in bytes.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "udp.txbufsize",
			Name = "UDPTxBufSize",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "1048576",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "UDP socket transmit buffer size, in bytes.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "udp.capture",
			Name = "UDPCapture",
			Category = "Networking",
			ValueType = "string",
			DefaultValue = "",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "Filename to save UDP packet captures to. Can be \"FILENAME.pcap\" to capture into FILENAME.pcap on all members, or \"NODE1=FILENAME.pcap,NODEX=otherfile.pcap\" to enable capture on select members.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "dtls.options",
			Name = "DTLSOptions",
			Category = "Networking",
			ValueType = "string",
			DefaultValue = "",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "DTLS protocol options: <key>[=value][,<key>[=value]...]  Current recognized keys include \"minproto\" and \"maxproto\".  Recognized values include \"dtls1.0\" and \"dtls1.2\".",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "dtls.maxproto",
			Name = "DTLSMaxProto",
			Category = "Networking",
			ValueType = "string",
			DefaultValue = "",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "[Deprecated] DTLS maximum protocol level to allow. Recognized values include \"dtls1.0\" and \"dtls1.2\".",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "debug.gmdelay",
			Name = "GMDelayDebug",
			Category = "Networking",
			ValueType = "bool",
			DefaultValue = "false",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "Enable delay debugging and stack trace capture for the DxCMonitor group manager thread.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "debug.dtls",
			Name = "DTLSDebug",
			Category = "Networking",
			ValueType = "bool",
			DefaultValue = "false",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "Enable additional logging for DTLS associations.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "debug.natagent",
			Name = "NATAgentDebug",
			Category = "Networking",
			ValueType = "bool",
			DefaultValue = "false",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "Enable additional debugging for NAT Agent interactions.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "fips.ignore",
			Name = "FIPSIgnore",
			Category = "Networking",
			ValueType = "bool",
			DefaultValue = "false",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "Do not raise alerts if DTLS is unavailable.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "tunnel.connecttimeout",
			Name = "TunnelConnectTimeout",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "5",
			FeaturesRequired = "CLUST,TUN",
			ServiceOwner = "dxcluster",
			Description = "Tunnel destination connection timeout, in seconds.",
		},
		new GlobalSettingInfo {
			ID = "tunnel.maxpending",
			Name = "TunnelMaxPending",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "5",
			FeaturesRequired = "CLUST,TUN",
			ServiceOwner = "dxcluster",
			Description = "The maximum number of tunnels waiting to connect.",
		},
		new GlobalSettingInfo {
			ID = "tunnel.bufsize",
			Name = "TunnelBufSize",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "1048576",
			FeaturesRequired = "CLUST,TUN",
			ServiceOwner = "dxcluster",
			Description = "The maximum buffer size for tunnels in bytes.",
		},
		new GlobalSettingInfo {
			ID = "client.heartbeat",
			Name = "ClientHeartBeat",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "20",
			FeaturesRequired = "CLUST,TUN",
			ServiceOwner = "dxcluster",
			Description = "The remote client heartbeat interval. How often the server checks the remote client connection for alive status, in seconds.",
			Products = "DxEnterprise,DxOdyssey",
		},
		new GlobalSettingInfo {
			ID = "join.wait",
			Name = "JoinWait",
			Category = "Networking",
			ValueType = "int",
			DefaultValue = "5",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "The length of time to wait for new members to join the group before responding to membership commands, in seconds.",
			Internal = true,
		},
		new GlobalSettingInfo {
			ID = "membername.lookup",
			Name = "MemberNameLookup",
			Category = "Networking",
			ValueType = "bool",
			DefaultValue = "false",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "Whether to perform hostname lookup on peer names to find addresses.",
		},
		new GlobalSettingInfo {
			ID = "membername.alerts",
			Name = "MemberNameAlerts",
			Category = "Networking",
			ValueType = "bool",
			DefaultValue = "true",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "Whether to raise alerts for hostname lookup failures for peer names.",
		},
		new GlobalSettingInfo {
			ID = "membername.suffix",
			Name = "MemberNameSuffix",
			Category = "Networking",
			ValueType = "string",
			DefaultValue = "",
			FeaturesRequired = "CLUST",
			ServiceOwner = "dxcluster",
			Description = "List of suffixes to append when performing hostname lookup on members, delimited by commas (\",\").",
		},
	};
}

} // namespace ObtaLio
