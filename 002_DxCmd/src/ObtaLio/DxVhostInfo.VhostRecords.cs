/*
 * Reads and writes the XML form of a virtual host: its attributes, ACL, scripts, virtual IPs, ILB
 * ports, failover member list and the application records (SQL instances and file shares) it
 * contains. VhostRecord.TryParse reads one vhost element and hands any child it does not know to a
 * registered application parser looked up by element name. Each ApplicationRecord parses through
 * TryParse, which calls the overridable attribute and child hooks, so subclasses extend parsing by
 * overriding those hooks and calling the base. ParseVerify runs after parsing against the whole
 * DxVhostInfo to resolve cross-references: parent vhosts, credentials and policy priorities.
 * WriteToXml writes the same shape back, showing each object's details only when the writing
 * context grants read access.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace ObtaLio
{
	public partial class DxVhostInfo : PermissionedObject
	{
		public abstract partial class ApplicationRecord : VhostConfigObject
		{
            /// <summary>
            /// Holds the names parsed from the comma-separated "depends" attribute; after
            /// TryParseXmlAttributes it is an empty array rather than null when the attribute is
            /// absent.
            /// </summary>
            public string[] Dependencies
            {
                get
                {
                    return _deps;
                }
                set
                {
                    _deps = value;
                }
            }
            public string Description
            {
                get
                {
                    return _description;
                }
                set
                {
                    _description = value;
                }
            }

            /// <summary>
            /// The name goes to the base object, while the policy object type and the owning vhost
            /// name are kept for lookups and for choosing the element name on write.
            /// </summary>
            protected ApplicationRecord(PolicyObjectType type, string name, string vhost)
                : base(name)
            {
                _type = type;
                _vhost = vhost;
            }

            /// <summary>
            /// Subclass overrides call this first and return false if it does, so status,
            /// description and dependencies are read before any type-specific attributes.
            /// </summary>
            protected virtual bool TryParseXmlAttributes(XmlReader xr)
            {
                Status = GetConfStatus(xr.GetAttribute("status"));
                Description = xr.GetAttribute("description");
                string depattr = xr.GetAttribute("depends");
                if (!String.IsNullOrEmpty(depattr))
                {
                    List<string> tmp = new List<string>();
                    // Each item is passed through XmlConvert.DecodeName, the inverse of the
                    // EncodeName used on write, so "My_x0020_App" becomes "My App"; an item that
                    // throws during decoding is dropped rather than failing the record.
                    foreach (string depend in depattr.Split(','))
                    {
                        try
                        {
                            tmp.Add(XmlConvert.DecodeName(depend));
                        }
                        catch
                        {
                        }
                    }
                    Dependencies = tmp.ToArray();
                }
                else
                {
                    Dependencies = new string[0];
                }
                return true;
            }
            /// <summary>
            /// Handles the children common to every application: "acl" goes to the ACL parser,
            /// "script" to the script parser, and anything else is skipped so the reader moves past
            /// it; this base version never reports failure.
            /// </summary>
            protected virtual bool TryParseXmlChild(XmlReader xr)
            {
                Trace.Assert(xr.NodeType == XmlNodeType.Element);
                switch (xr.Name)
                {
                    case "acl":
                        AclRecord.ParseObjectAcl(xr, this);
                        break;
                    case "script":
                        ParseScript(xr);
                        break;
                    default:
                        xr.Skip();
                        break;
                }
                return true;
            }
            /// <summary>
            /// If the attribute hook fails, the whole element is skipped so the reader is left past
            /// it. Once a child hook returns false, every later child is skipped instead of parsed,
            /// and the method reports false.
            /// </summary>
            protected bool TryParse(XmlReader xr)
            {
                if (!TryParseXmlAttributes(xr))
                {
                    xr.Skip();
                    return false;
                }
                bool ok = true;
                foreach (string child in EnumerateChildren(xr))
                {
                    if (ok)
                    {
                        ok &= TryParseXmlChild(xr);
                    }
                    else
                    {
                        xr.Skip();
                    }
                }
                return ok;
            }
            /// <summary>
            /// Finds the owning vhost by the stored name and returns false when it no longer
            /// exists; otherwise defers to the two-argument overload, which VhostRecord.ParseVerify
            /// also calls directly.
            /// </summary>
            public override bool ParseVerify(DxVhostInfo conf)
            {
                VhostRecord vh;
                if (!conf.TryGetVhost(Vhost, out vh)) return false;
                return ParseVerify(conf, vh);
            }

            /// <summary>
            /// Dependencies are encoded with XmlConvert.EncodeName before joining with commas, so a
            /// name such as "My App" is written as "My_x0020_App" and decodes back on read;
            /// description is written only when non-empty.
            /// </summary>
            protected virtual void WriteAttributesToXml(XmlWriterContext wc)
            {
                wc.xw.WriteAttributeString("status", ConfStatusString(Status));
                if (Dependencies != null && Dependencies.Length > 0)
                {
                    List<string> tmp = new List<string>();
                    foreach (string dep in Dependencies)
                    {
                        tmp.Add(XmlConvert.EncodeName(dep));
                    }
                    wc.xw.WriteAttributeString("depends", String.Join(",", tmp));
                }
                if (!String.IsNullOrEmpty(Description))
                {
                    wc.xw.WriteAttributeString("description", Description);
                }
            }
            protected virtual void WriteContentsToXml(XmlWriterContext wc)
            {
                WriteAclToXml(wc.xw, this);
                WriteScriptsToXml(wc.xw);
            }
			/// <summary>
			/// PushObjectShouldDisplay decides whether the element appears at all, and PopObject
			/// runs in both branches so each push is balanced. The name is written whenever the
			/// element is shown, but the other attributes and child content only with read access;
			/// the privilege attribute is written after the attributes and before any child
			/// content, since XmlWriter needs attributes ahead of child nodes.
			/// </summary>
			public override void WriteToXml(XmlWriterContext wc)
			{
				if (wc.PushObjectShouldDisplay(this, AclPrivilege.Read))
				{
					string prefix = ObjectTypeElementName(Type);
					wc.xw.WriteStartElement(prefix);

					wc.xw.WriteAttributeString("name", Name);

					bool haveAccess = wc.CheckAccess(AclPrivilege.Read);

					if (haveAccess)
					{
						WriteAttributesToXml(wc);
					}

					wc.WritePrivilegeAttr();

					if (haveAccess)
					{
						WriteContentsToXml(wc);
					}

					wc.xw.WriteEndElement();
				}
				wc.PopObject();
			}
		}

		/// <summary>
		/// SQL instance record: adds a version attribute, data and log roots, a TCP port, and a
		/// credential that is read as encoded login and password text and only resolved in
		/// ParseVerify.
		/// </summary>
		public class InstanceRecord : ApplicationRecord
		{
			/// <summary>
			/// Maps a resource type to the QoS priority taken from matching enabled policies;
			/// filled in ParseVerify.
			/// </summary>
			private Dictionary<string, int> _resource_priority;
			private SysAccounting _resources;
			private string _version;
			private string _dpath;
			private string _lpath;
			private int _tcpport;
			private CredentialRecord _cred;

			public SysAccounting Resources
			{
				get
				{
					return _resources;
				}
				set
				{
					_resources = value;
				}
			}
			public string Version
			{
				get
				{
					return _version;
				}
				set
				{
					_version = value;
				}
			}
			public string DataRoot
			{
				get
				{
					return _dpath;
				}
				set
				{
					_dpath = value;
				}
			}
			public string LogRoot
			{
				get
				{
					return _lpath;
				}
				set
				{
					_lpath = value;
				}
			}
			public int TcpPort
			{
				get
				{
					return _tcpport;
				}
				set
				{
					_tcpport = value;
				}
			}
			public CredentialRecord Credential
			{
				get
				{
					return _cred;
				}
				set
				{
					_cred = value;
				}
			}

			public InstanceRecord(string name, string vhost)
				: base(PolicyObjectType.SqlInstance, name, vhost)
			{
				_resource_priority = new Dictionary<string, int>();
			}

			/// <summary>
			/// Returns 0 for a resource with no matching policy; VhostRecord.ResourcePriority takes
			/// the maximum of this value across its SQL instances.
			/// </summary>
			public int ResourcePriority(string resource)
			{
				if (_resource_priority.ContainsKey(resource))
					return _resource_priority[resource];
				return 0;
			}
			/// <summary>
			/// Replaces any existing entry, so the last call wins: two enabled policies for "CPU"
			/// with priorities 3 then 5 leave 5.
			/// </summary>
			public void SetResourcePriority(string resource, int prio)
			{
				if (_resource_priority.ContainsKey(resource))
				{
					_resource_priority.Remove(resource);
				}
				_resource_priority.Add(resource, prio);
			}

			protected override bool TryParseXmlAttributes(XmlReader xr)
			{
				if (!base.TryParseXmlAttributes(xr)) return false;
				Version = xr.GetAttribute("version");
				return true;
			}
			/// <summary>
			/// Encoded login and password text held between parsing and ParseVerify; only the first
			/// occurrence of each element is kept and later duplicates are read and ignored.
			/// </summary>
			private string _tmp_sqllogin;
			private string _tmp_sqlpass;
			protected override bool TryParseXmlChild(XmlReader xr)
			{
				switch (xr.Name)
				{
					case "dataroot":
						DataRoot = ReadContentAsString(xr);
						break;
					case "logroot":
						LogRoot = ReadContentAsString(xr);
						break;
					// The port is set only when the text parses as an integer and
					// Common.IsValidSQLPort accepts it; otherwise TcpPort keeps its previous
					// value, which is 0 for a new record and is then written out as "0".
					case "tcpport":
						{
							string portstr = ReadContentAsString(xr);
							int port;
							if (!string.IsNullOrEmpty(portstr) && Int32.TryParse(portstr, out port) && Common.IsValidSQLPort(port))
							{
								TcpPort = port;
							}
						}
						break;
					case "sqllogin":
						{
							string login_enc = ReadContentAsString(xr);
							if (_tmp_sqllogin == null)
							{
								_tmp_sqllogin = login_enc;
							}
						}
						break;
					case "sqlpass":
						{
							string pass_enc = ReadContentAsString(xr);
							if (_tmp_sqlpass == null)
							{
								_tmp_sqlpass = pass_enc;
							}
						}
						break;
					default:
						// Elements not handled here, including "acl" and "script", fall through to
						// the base handler.
						return base.TryParseXmlChild(xr);
				}
				return true;
			}

			/// <summary>
			/// The name attribute is required and is uppercased, so "sql01" is stored as "SQL01";
			/// on any failure the out value is null.
			/// </summary>
			[Obfuscation(Feature = "renaming", Exclude = true)]
			public static bool TryParse(XmlReader xr, VhostRecord vh, out InstanceRecord app)
			{
				Trace.Assert(xr.NodeType == XmlNodeType.Element);
				string instname = xr.GetAttribute("name");
				if (!String.IsNullOrEmpty(instname))
				{
					instname = instname.ToUpper();
					InstanceRecord inst = new InstanceRecord(instname, vh.Name);
					if (inst.TryParse(xr))
					{
						app = inst;
						return true;
					}
				}
				app = null;
				return false;
			}
			
			/// <summary>
			/// Resolves the held login and password into a CredentialRecord through the
			/// configuration, then copies the priority of every enabled policy whose ObjectIdentity
			/// equals this record's AppIdentity. It returns true in every case, so the vhost never
			/// removes an instance at this stage.
			/// </summary>
			public override bool ParseVerify(DxVhostInfo conf, VhostRecord vh)
			{
				Credential = conf.GetCredentialSuppressErrors(_tmp_sqllogin, _tmp_sqlpass);
				string app_identity = AppIdentity;
				foreach (PolicyRecord pr in conf.Policies)
				{
					if (pr.Enabled && pr.ObjectIdentity == app_identity)
					{
						SetResourcePriority(pr.ResourceType, pr.QosPriority);
						continue;
					}
				}
				return true;
			}

			protected override void WriteAttributesToXml(XmlWriterContext wc)
			{
				base.WriteAttributesToXml(wc);
				if (!String.IsNullOrEmpty(Version))
				{
					wc.xw.WriteAttributeString("version", Version);
				}
			}
			/// <summary>
			/// Data and log roots are written only when set, the port is always written, and the
			/// credential elements appear only when FormatCredential succeeds for the writing user.
			/// </summary>
			protected override void WriteContentsToXml(XmlWriterContext wc)
			{
				base.WriteContentsToXml(wc);
				if (!String.IsNullOrEmpty(DataRoot))
				{
					wc.xw.WriteElementString("dataroot", DataRoot);
				}
				if (!String.IsNullOrEmpty(LogRoot))
				{
					wc.xw.WriteElementString("logroot", LogRoot);
				}
				wc.xw.WriteElementString("tcpport", TcpPort.ToString());
				string login_enc, pass_enc;
				if (wc.conf.FormatCredential(Credential, this, wc.user, out login_enc, out pass_enc))
				{
					wc.xw.WriteElementString("sqllogin", login_enc);
					wc.xw.WriteElementString("sqlpass", pass_enc);
				}
			}
		}

		/// <summary>
		/// File share record: path, comment, connection limits, cache and writable flag as
		/// attributes, plus a "grants" child holding a list of "grant" entries. Its constructor
		/// takes the vhost before the name, the reverse of InstanceRecord.
		/// </summary>
		public class FileshareRecord : ApplicationRecord
		{
			private string _path;
			private string _comment;
			private bool _allowmaximum;
			private bool _writable;
			private int _maximumallowed;
			private string _cache;
			private string[] _grants;

			public string Path
			{
				get
				{
					return _path;
				}
				set
				{
					_path = value;
				}
			}
			public string Comment
			{
				get
				{
					return _comment;
				}
				set
				{
					_comment = value;
				}
			}
			public bool AllowMaximum
			{
				get
				{
					return _allowmaximum;
				}
				set
				{
					_allowmaximum = value;
				}
			}
			public int MaximumAllowed
			{
				get
				{
					return _maximumallowed;
				}
				set
				{
					_maximumallowed = value;
				}
			}
			public string Cache
			{
				get
				{
					return _cache;
				}
				set
				{
					_cache = value;
				}
			}
			public bool Writable
			{
				get
				{
					return _writable;
				}
				set
				{
					_writable = value;
				}
			}
			public string[] Grants
			{
				get
				{
					return _grants;
				}
				set
				{
					_grants = value;
				}
			}

			public FileshareRecord(string vhost, string name)
				: base(PolicyObjectType.FileShare, name, vhost)
			{
			}

			/// <summary>
			/// The flags allowmaximum and writable are false when the attribute is missing;
			/// maximumallowed is changed only when present and a valid integer. One local variable
			/// is reused for all three raw values.
			/// </summary>
			protected override bool TryParseXmlAttributes(XmlReader xr)
			{
				if (!base.TryParseXmlAttributes(xr)) return false;
				Path = xr.GetAttribute("path");
				Comment = xr.GetAttribute("comment");
				string s_allowmaximum = xr.GetAttribute("allowmaximum");
				AllowMaximum = s_allowmaximum != null && Common.ParseBoolean(s_allowmaximum);
				s_allowmaximum = xr.GetAttribute("maximumallowed");
				int maximumallowed;
				if (s_allowmaximum != null && int.TryParse(s_allowmaximum, out maximumallowed))
					MaximumAllowed = maximumallowed;
				Cache = xr.GetAttribute("cache");
				s_allowmaximum = xr.GetAttribute("writable");
				Writable = s_allowmaximum != null && Common.ParseBoolean(s_allowmaximum);
				return true;
			}

			/// <summary>
			/// Only the first "grants" element is used: once _grants is set, later ones are
			/// skipped. Empty grant texts and children other than "grant" are dropped, so a
			/// "grants" element with no usable entries yields an empty array.
			/// </summary>
			protected override bool TryParseXmlChild(XmlReader xr)
			{
				if (xr.Name == "grants")
				{
					if (_grants != null)
					{
						xr.Skip();
						return true;
					}
					List<string> tmp = new List<string>();
					foreach (string child in EnumerateChildren(xr))
					{
						if (child == "grant")
						{
							string grant = ReadContentAsString(xr);
							if (!string.IsNullOrEmpty(grant))
							{
								tmp.Add(grant);
							}
						}
						else
						{
							xr.Skip();
						}
					}
					_grants = tmp.ToArray();
					return true;
				}
				return base.TryParseXmlChild(xr);
			}

			[Obfuscation(Feature = "renaming", Exclude = true)]
			public static bool TryParse(XmlReader xr, VhostRecord vh, out FileshareRecord app)
			{
				Trace.Assert(xr.NodeType == XmlNodeType.Element);
				string sharename = xr.GetAttribute("name");
				if (!String.IsNullOrEmpty(sharename))
				{
					sharename = sharename.ToUpper();
					FileshareRecord inst = new FileshareRecord(vh.Name, sharename);
					if (inst.TryParse(xr))
					{
						app = inst;
						return true;
					}
				}
				app = null;
				return false;
			}

			/// <summary>
			/// A file share has no cross-references to resolve, so verification always keeps it.
			/// </summary>
			public override bool ParseVerify(DxVhostInfo conf, VhostRecord vh)
			{
				return true;
			}

			/// <summary>
			/// Path, comment and cache are written unconditionally, so a null value becomes an
			/// empty attribute and reads back as an empty string; writable is written only when
			/// true, matching the parser's false default.
			/// </summary>
			protected override void WriteAttributesToXml(XmlWriterContext wc)
			{
				base.WriteAttributesToXml(wc);
				wc.xw.WriteAttributeString("path", Path);
				wc.xw.WriteAttributeString("comment", Comment);
				wc.xw.WriteAttributeString("allowmaximum", AllowMaximum ? "true" : "false");
				wc.xw.WriteAttributeString("maximumallowed", MaximumAllowed.ToString());
				wc.xw.WriteAttributeString("cache", Cache);
				if (Writable)
				{
					wc.xw.WriteAttributeString("writable", "true");
				}
			}

			protected override void WriteContentsToXml(XmlWriterContext wc)
			{
				base.WriteContentsToXml(wc);
				if (Grants != null && Grants.Length > 0)
				{
					wc.xw.WriteStartElement("grants");
					foreach (string grant in Grants)
					{
						wc.xw.WriteElementString("grant", grant);
					}
					wc.xw.WriteEndElement();
				}
			}
		}

		/// <summary>
		/// A virtual IP paired with a flag that says whether it may be bound; in text form a
		/// leading "*" marks a non-bindable address.
		/// </summary>
		public struct VIPRecord
		{
			public IPAddress Address;
			public bool Bindable;

			public VIPRecord(IPAddress addr, bool bindable)
			{
				Address = addr;
				Bindable = bindable;
			}
			public override bool Equals(object obj)
			{
				if (obj is VIPRecord)
				{
					var other = (VIPRecord)obj;
					return this == other;
				}
				else
				{
					return base.Equals(obj);
				}
			}

			/// <summary>
			/// Two records are equal when IPAddress.Equals matches their addresses and the bindable
			/// flags agree.
			/// </summary>
			public static bool operator ==(VIPRecord a, VIPRecord b)
			{
				return a.Address.Equals(b.Address) && a.Bindable == b.Bindable;
			}

			public static bool operator !=(VIPRecord a, VIPRecord b)
			{
				return !a.Address.Equals(b.Address) || a.Bindable != b.Bindable;
			}

			/// <summary>
			/// Equal records produce equal hashes, which the HashSet in VIPSetsEqual depends on.
			/// </summary>
			public override int GetHashCode()
			{
				return Address.GetHashCode() + Bindable.GetHashCode();
			}

			public static List<VIPRecord> ParseVIPs(string viptxt)
			{
				List<VIPRecord> viplist = new List<VIPRecord>();
				foreach (string entry in viptxt.Split(new char[] { '|', ',' }))
				{
					IPAddress vip;
					string addr = entry.Trim();
					bool bindable = true;
					if (addr.Length > 0 && addr[0] == '*')
					{
						bindable = false;
						addr = addr.Substring(1);
					}
					if (IPAddress.TryParse(addr, out vip))
					{
						VIPRecord vr = new VIPRecord(vip, bindable);
						viplist.Add(vr);
					}
				}
				return viplist;
			}
			public static string GetVIPs(IEnumerable<VIPRecord> vips)
			{
				List<string> list = new List<string>();
				foreach (var vip in vips)
				{
					list.Add((vip.Bindable ? "" : "*") + vip.Address.ToString());
				}
				return String.Join(",", list);
			}

			/// <summary>
			/// Order-insensitive comparison: each element of b must remove a matching element from
			/// a set built from a, and any left over makes the result false. So {x, y} against {y,
			/// x} is true and against {x} is false; because the first match removes the entry, a
			/// duplicate in b makes the result false.
			/// </summary>
			public static bool VIPSetsEqual(IEnumerable<VIPRecord> a, IEnumerable<VIPRecord> b)
			{
				var hs = new HashSet<VIPRecord>(a);
				foreach (var bval in b)
				{
					if (!hs.Contains(bval))
					{
						return false;
					}
					else
					{
						hs.Remove(bval);
					}
				}
				return !hs.Any();
			}
		}

		/// <summary>
		/// Configuration of one virtual host. The member list and the by-Id dictionary are kept in
		/// step by the add and remove methods, a vhost becomes a supergroup when any member is
		/// itself a vhost, and parent links are filled in by other vhosts' ParseVerify.
		/// </summary>
		public class VhostRecord : VhostConfigObject
		{
			private bool _autofailback;
			/// <summary>
			/// The VIP, active VIP and ILB port fields are internal so TryParse can assign them
			/// directly; the public properties only read them.
			/// </summary>
			internal List<VIPRecord> _vips;
			internal IPAddress _vip_active;
			internal List<int> _ilb_ports;
			private bool _supergroup;
			private Dictionary<string, ApplicationRecord> _applications;
			private List<FailoverTarget> _members;
			private Dictionary<string, FailoverTarget> _members_byid;
			private FailoverTarget _active_node;
			private int _priority;
			private SysAccounting _resources;
			private List<VhostRecord> _parents;

			public string Type;
			public bool Autofailback { get { return _autofailback; } set { _autofailback = value; } }
			public List<VIPRecord> VIPs { get { return _vips; } }
			public IPAddress VIPActive { get { return _vip_active; } }
			public List<int> IlbPorts { get { return _ilb_ports; } }
			public IReadOnlyDictionary<string, ApplicationRecord> Applications { get { return _applications; } }
			public bool SuperGroup { get { return _supergroup; } }
			public IReadOnlyList<FailoverTarget> Members { get { return _members; } }
			public IReadOnlyDictionary<string, FailoverTarget> MemberDict { get { return _members_byid; } }
			public FailoverTarget ActiveNode { get { return _active_node; } set { _active_node = value; } }
			public int Priority { get { return _priority; } set { _priority = value; } }
			public SysAccounting Resources { get { return _resources; } set { _resources = value; } }
			/// <summary>
			/// Returns an empty array when no parent has registered, so callers never receive null.
			/// </summary>
			public IEnumerable<VhostRecord> Parents
			{
				get
				{
					if (_parents != null)
					{
						return _parents;
					}
					else
					{
						return new VhostRecord[0];
					}
				}
			}
			

			/// <summary>
			/// The name is uppercased here, and every lookup below uppercases its key the same way,
			/// so matching ignores case.
			/// </summary>
			public VhostRecord(string name) : base(name.ToUpper())
			{
				_autofailback = false;
				_vips = new List<VIPRecord>();
				_ilb_ports = new List<int>();
				_applications = new Dictionary<string, ApplicationRecord>();
				_members = new List<FailoverTarget>();
				_members_byid = new Dictionary<string, FailoverTarget>();
				_active_node = null;
				_priority = 0;
			}

			/// <summary>
			/// Returns the highest priority for the resource among SQL instances, with 0 as the
			/// floor: instances at 2 and 7 give 7, and a vhost without instances gives 0. The cast
			/// holds because InstanceRecord is the type built with SqlInstance here.
			/// </summary>
			public int ResourcePriority(string resource)
			{
				int res = 0;
				foreach (var app in _applications.Values)
				{
					if (app.Type == PolicyObjectType.SqlInstance)
					{
						InstanceRecord inst = (InstanceRecord)app;
						int p = inst.ResourcePriority(resource);
						if (p > res)
						{
							res = p;
						}
					}
				}
				return res;
			}

			/// <summary>
			/// Empties both member collections together and drops the active node, keeping list and
			/// dictionary consistent.
			/// </summary>
			internal void _ClearMembers()
			{
				_members.Clear();
				_members_byid.Clear();
				_active_node = null;
			}

			/// <summary>
			/// Dictionary.Add throws on a second member with the same Id. Only the first Active or
			/// Frozen member becomes the active node: with A Active then B Frozen, A is active and
			/// B's status is reset to None.
			/// </summary>
			public void _AddMember(FailoverTarget member)
			{
				_members.Add(member);
				_members_byid.Add(member.Id, member);
				if (member.Type == FailoverTargetType.Vhost)
				{
					_supergroup = true;
				}
				if (member.Status == ConfStatus.Active || member.Status == ConfStatus.Frozen)
				{
					if (_active_node == null)
					{
						_active_node = member;
					}
					else
					{
						// guard against marking multiple nodes as "active"
						member.Status = ConfStatus.None;
					}
				}
			}

			/// <summary>
			/// Looks up the stored instance by Id so a different object with the same Id still
			/// removes it; clears the active node if it was that member, then rescans the remaining
			/// members to decide whether the vhost is still a supergroup.
			/// </summary>
			public void _RemoveMember(FailoverTarget targ)
			{
				FailoverTarget member;
				if (_members_byid.TryGetValue(targ.Id, out member))
				{
					_members_byid.Remove(member.Id);
					_members.Remove(member);
					if (_active_node != null && _active_node.Id == member.Id)
					{
						_active_node = null;
					}
					if (member.Type == FailoverTargetType.Vhost)
					{
						_supergroup = false;
						// there might be other subgroup members
						foreach (var m in _members)
						{
							if (m.Type == FailoverTargetType.Vhost)
							{
								_supergroup = true;
								break;
							}
						}
					}
				}
			}

			/// <summary>
			/// The parent list is created on first use and each vhost is added once.
			/// </summary>
			public void _AddParent(VhostRecord vh)
			{
				if (_parents == null)
				{
					_parents = new List<VhostRecord>();
				}
				if (!_parents.Contains(vh))
				{
					_parents.Add(vh);
				}
			}

			public void _RemoveParent(VhostRecord vh)
			{
				if (_parents != null && _parents.Contains(vh))
				{
					_parents.Remove(vh);
				}
			}

			/// <summary>
			/// A null or empty Id returns false instead of throwing; otherwise the Id is uppercased
			/// to match the stored keys.
			/// </summary>
			public bool TryGetTarget(string targetid, out FailoverTarget target)
			{
				if (!String.IsNullOrEmpty(targetid))
				{
					return _members_byid.TryGetValue(targetid.ToUpper(), out target);
				}
				target = null;
				return false;
			}

			/// <summary>
			/// Returns only targets of type System, so a subgroup sharing the name does not match;
			/// a null name throws from ToUpper.
			/// </summary>
			public bool TryGetNode(string nodename, out FailoverTarget node)
			{
				if (TryGetTarget(nodename.ToUpper(), out node))
				{
					if (node.Type == FailoverTargetType.System)
					{
						return true;
					}
				}
				node = null;
				return false;
			}

			/// <summary>
			/// Builds the same "VHOST:" form that FailoverTarget.Id produces, so "db" looks up
			/// "VHOST:DB".
			/// </summary>
			public bool TryGetSubgroup(string vhostname, out FailoverTarget vhost)
			{
				return TryGetTarget("VHOST:" + vhostname.ToUpper(), out vhost);
			}

			/// <summary>
			/// The key is the registered prefix, a colon and the uppercased name; a lookup finds an
			/// entry only when AddApplication stored it under an AppIdentity with that same form.
			/// </summary>
			public bool TryGetApplication(PolicyObjectType apptype, string name, out ApplicationRecord apprec)
			{
				ApplicationRegistrationInfo reginfo;
				if (DxVhostInfo._app_type_ids.TryGetValue(apptype, out reginfo))
				{
					return _applications.TryGetValue(reginfo.prefix_name + ":" + name.ToUpper(), out apprec);
				}
				else
				{
					apprec = null;
					return false;
				}
			}
			/// <summary>
			/// Looks up the registration by CLR type rather than by policy type, and returns false
			/// when the stored record is of another application type.
			/// </summary>
			public bool TryGetApplication<T>(string name, out T apprec) where T : ApplicationRecord
			{
				Trace.Assert(typeof(T) != typeof(ApplicationRecord));
				ApplicationRegistrationInfo reginfo;
				ApplicationRecord baserec;
				if (DxVhostInfo._app_reg_info.TryGetValue(typeof(T), out reginfo) &&
					_applications.TryGetValue(reginfo.prefix_name + ":" + name.ToUpper(), out baserec))
				{
					if ((apprec = baserec as T) != null)
					{
						return true;
					}
				}
				apprec = default(T);
				return false;
			}
			public T GetApplication<T>(string name) where T : ApplicationRecord
			{
				Trace.Assert(typeof(T) != typeof(ApplicationRecord));
				ApplicationRegistrationInfo reginfo;
				if (!DxVhostInfo._app_reg_info.TryGetValue(typeof(T), out reginfo))
					return default(T);
				ApplicationRecord baserec;
				if (!_applications.TryGetValue(reginfo.prefix_name + ":" + name.ToUpper(), out baserec))
					return default(T);
				return baserec as T;
			}

			/// <summary>
			/// Dictionary.Add throws if the identity is already present; TryParse checks with
			/// TryGetApplication first so duplicate entries in the XML keep the first record.
			/// </summary>
			public void AddApplication(ApplicationRecord apprec)
			{
				_applications.Add(apprec.AppIdentity, apprec);
			}
			public void RemoveApplication(ApplicationRecord apprec)
			{
				_applications.Remove(apprec.AppIdentity);
			}

			/// <summary>
			/// An element with no name, or an empty element even with a name, is skipped and
			/// rejected. Attributes that are missing or unparsable leave the defaults set by the
			/// constructor.
			/// </summary>
			public static bool TryParse(XmlReader xr, out VhostRecord vh)
			{
				string name = xr.GetAttribute("name");
				if (name == null || xr.IsEmptyElement)
				{
					xr.Skip();
					vh = null;
					return false;
				}
				name = name.ToUpper();
				VhostRecord tmp = new VhostRecord(name);
				tmp.Status = GetConfStatus(xr.GetAttribute("status"));
				tmp.Type = xr.GetAttribute("type");
				string auto_failback = xr.GetAttribute("autofailback");
				tmp.Autofailback = auto_failback != null && Common.ParseBoolean(auto_failback);
				string priostr = xr.GetAttribute("priority");
				if (priostr != null)
				{
					int prio;
					if (Int32.TryParse(priostr, out prio))
					{
						tmp.Priority = prio;
					}
				}
				string vipstr = xr.GetAttribute("vip_active");
				if (vipstr != null)
				{
					IPAddress vipt;
					if (IPAddress.TryParse(vipstr, out vipt))
					{
						tmp._vip_active = vipt;
					}
				}
				foreach (string child in EnumerateChildren(xr))
				{
                    ApplicationRegistrationInfo reg_info;
                    ApplicationRecord outrec;
					switch (child)
					{
						case "acl":
							AclRecord.ParseObjectAcl(xr, tmp);
							break;
						case "script":
							tmp.ParseScript(xr);
							break;
						case "vip":
							try
							{
								// Any exception from reading or parsing the VIP text is swallowed,
								// leaving the earlier VIP list in place.
								tmp._vips = VIPRecord.ParseVIPs(ReadContentAsString(xr));
							}
							catch { }
							break;
						case "ilbport":
							{
								// The port text is split on commas, blank entries are skipped and
								// entries that Common.TryParsePort rejects are dropped, so
								// "80,,443" never produces an entry for the empty slot.
								vipstr = ReadContentAsString(xr);
								if (vipstr != null)
								{
									List<int> ilbports = new List<int>();
									string[] ilbstr = vipstr.Split(',');
									for (int i = 0; i < ilbstr.Length; i++)
									{
										string port = ilbstr[i];
										if (string.IsNullOrWhiteSpace(port))
											continue;
										int portnum;
										if (Common.TryParsePort(port, out portnum))
										{
											ilbports.Add(portnum);
										}
									}
									tmp._ilb_ports = ilbports;
								}
							}
							break;
						// Names are uppercased before the prefix test, so "vhost:db" becomes a
						// Vhost target named "DB" (Id "VHOST:DB"), and any other name becomes a
						// System target.
						case "nodes":
							foreach (string subchild in EnumerateChildren(xr))
							{
								if (subchild == "node")
								{
									string vhostmem = xr.GetAttribute("name");
									if (!String.IsNullOrEmpty(vhostmem))
									{
										vhostmem = vhostmem.ToUpper();
										FailoverTarget target;
										if (vhostmem.StartsWith("VHOST:"))
										{
											target = new FailoverTarget(vhostmem.Substring(6), FailoverTargetType.Vhost);
										}
										else
										{
											target = new FailoverTarget(vhostmem, FailoverTargetType.System);
										}
										target.Status = GetConfStatus(xr.GetAttribute("status"));
										tmp._AddMember(target);
										xr.Skip();
									}
								}
								else
								{
									xr.Skip();
								}
							}
							break;
						default:
							// could be an app record
							if (_app_element_types.TryGetValue(xr.Name, out reg_info))
							{
								ApplicationRecord rec;
								if (reg_info.try_parse(xr, tmp, out rec) && !tmp.TryGetApplication(rec.Type, rec.Name, out outrec))
								{
									tmp.AddApplication(rec);
								}
							}
							else
							{
								xr.Skip();
							}
							break;
					}
				}
				vh = tmp;
				return true;
			}

			/// <summary>
			/// Needs every vhost already loaded into conf, since it resolves references between
			/// them. Both loops walk array copies because members and applications are removed
			/// while iterating: a subgroup that names an existing vhost registers this one as its
			/// parent, a missing one is dropped, and applications whose ParseVerify fails are
			/// removed.
			/// </summary>
			public override bool ParseVerify(DxVhostInfo conf)
			{
				VhostRecord vh;
				// copy the list and modify it in the copy
				foreach (FailoverTarget target in Members.ToArray())
				{
					if (target.Type == FailoverTargetType.Vhost)
					{
						if (conf.TryGetVhost(target.Name, out vh))
						{
							vh._AddParent(this);
						}
						else
						{
							// that referenced vhost doesn't exist any longer
							// remove it from the list of members
							_RemoveMember(target);
						}
					}
				}
				foreach (ApplicationRecord app in Applications.Values.ToArray())
				{
					if (app.ParseVerify(conf, this) == false)
					{
						_applications.Remove(app.AppIdentity);
					}
				}
				return true;
			}

			/// <summary>
			/// Uses the same push, access check and pop sequence as ApplicationRecord.WriteToXml.
			/// Status is omitted when it is None, and the vhost's applications each apply their own
			/// read check when written.
			/// </summary>
			public override void WriteToXml(XmlWriterContext wc)
			{
				if (wc.PushObjectShouldDisplay(this, AclPrivilege.Read))
				{
					wc.xw.WriteStartElement("vhost");
					wc.xw.WriteAttributeString("name", Name);

					bool haveAccess = wc.CheckAccess(AclPrivilege.Read);

					if (haveAccess)
					{
						wc.xw.WriteAttributeString("type", Type == null ? "" : Type);
						wc.xw.WriteAttributeString("priority", Priority.ToString());
						if (Status != ConfStatus.None)
						{
							wc.xw.WriteAttributeString("status", ConfStatusString(Status));
						}
						wc.xw.WriteAttributeString("autofailback", Autofailback ? "True" : "False");
						wc.xw.WriteAttributeString("vip_active", VIPActive == null ? "" : VIPActive.ToString());
						wc.xw.WriteElementString("vip", VIPRecord.GetVIPs(VIPs));
						if (IlbPorts != null && IlbPorts.Count > 0)
						{
							wc.xw.WriteElementString("ilbport", String.Join(",", IlbPorts));
						}
					}

					wc.WritePrivilegeAttr();

					if (haveAccess)
					{
						WriteAclToXml(wc.xw, this);
						WriteScriptsToXml(wc.xw);

						wc.xw.WriteStartElement("nodes");

						// Members are written by Id, so subgroups carry the "VHOST:" prefix that
						// TryParse recognises on read.
						foreach (FailoverTarget member in Members)
						{
							wc.xw.WriteStartElement("node");
							wc.xw.WriteAttributeString("name", member.Id);
							wc.xw.WriteAttributeString("status", ConfStatusString(member.Status));
							wc.xw.WriteEndElement();
						}

						wc.xw.WriteEndElement();

						foreach (ApplicationRecord app in Applications.Values)
						{
							app.WriteToXml(wc);
						}
					}

					wc.xw.WriteEndElement();
				}
				wc.PopObject();
			}
		}
		
		public partial class FailoverTarget
		{
			/// <summary>
			/// The name and type are fixed at construction, while the status can be changed, for
			/// example when _AddMember demotes a second active node.
			/// </summary>
			private string _name;
			private ConfStatus _status;
			private FailoverTargetType _type;

			public string Name
			{
				get
				{
					return _name;
				}
			}
			public ConfStatus Status
			{
				get
				{
					return _status;
				}
				set
				{
					_status = value;
				}
			}
			public FailoverTargetType Type
			{
				get
				{
					return _type;
				}
			}
			/// <summary>
			/// The key used by the member dictionary: a System target uses its bare name, a Vhost
			/// target "DB" becomes "VHOST:DB", and any other type yields null.
			/// </summary>
			public string Id
			{
				get
				{
					switch (_type)
					{
						case FailoverTargetType.System:
							return _name;
						case FailoverTargetType.Vhost:
							return "VHOST:" + _name;
						default:
							return null;
					}
				}
			}

			/// <summary>
			/// The name is stored exactly as passed; the parser uppercases it first so Ids match
			/// the uppercased lookups.
			/// </summary>
			public FailoverTarget(string name, FailoverTargetType ttype)
			{
				_name = name;
				_type = ttype;
			}
		}
	}
}
