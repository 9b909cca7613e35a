/*
 * Serializes this configuration to XML, filtered by what a given account may see. A nested
 * XmlWriterContext keeps a stack of ACL evaluations. Each writer pushes its container or object,
 * writes its element with an optional privs attribute, writes the ACL and children only where
 * privileges allow, and then pops. The public entry points build a fresh context, call the
 * internal writer, and call Complete to assert that the pushes and pops balanced. Also defines
 * policy records parsed from an XmlReader, the PolicyId key, and the base class for objects that
 * carry four start/stop scripts.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace ObtaLio
{
	public partial class DxVhostInfo : PermissionedObject
	{
		/// <summary>
		/// The push comes before the start element and the pop after the end element, with no early
		/// return, so the stack stays balanced. Children need read_priv on the container
		/// (ReadSensitive for witnesses), and the ACL needs only Read. Both are checked against the
		/// container's level, which is now on top of the stack.
		/// </summary>
		void WriteGenericContainerUnpermissioned(XmlWriterContext wc, AclContainerId id, String name, IEnumerable<XmlSerializable> objs, AclPrivilege read_priv = AclPrivilege.Read)
		{
			bool access_ok = wc.PushObjectCheckAccess(id, read_priv);
			wc.xw.WriteStartElement(name);
			wc.WritePrivilegeAttr();
			if (wc.CheckAccess(AclPrivilege.Read))
				WriteAclToXml(wc.xw, id);
			if (access_ok && objs != null)
			{
				foreach (XmlSerializable obj in objs)
					obj.WriteToXml(wc);
			}
			wc.xw.WriteEndElement();
			wc.PopObject();
		}
		/// <summary>
		/// Children are always iterated, and each one does its own filtering, for example through
		/// PushObjectShouldDisplay. The container ACL is written only when the container grants
		/// Read. A null objs writes just the element and ACL, which is how cluster and storage are
		/// emitted.
		/// </summary>
		void WriteGenericContainer(XmlWriterContext wc, AclContainerId id, String name, IEnumerable<XmlSerializable> objs)
		{
			bool access_ok = wc.PushObjectCheckAccess(id);
			wc.xw.WriteStartElement(name);
			wc.WritePrivilegeAttr();
			if (access_ok)
				WriteAclToXml(wc.xw, id);
			if (objs != null)
			{
				foreach (XmlSerializable obj in objs)
					obj.WriteToXml(wc);
			}
			wc.xw.WriteEndElement();
			wc.PopObject();
		}
		void WriteContactsToXml(XmlWriterContext wc)
		{
			WriteGenericContainerUnpermissioned(wc, AclContainerId.Contacts, "contacts", this.contacts.Values);
		}
		void WritePoliciesToXml(XmlWriterContext wc)
		{
			WriteGenericContainer(wc, AclContainerId.Policies, "policies", policies.Values);
		}
		void WriteAuthenticatorsToXml(XmlWriterContext wc)
		{
			WriteGenericContainer(wc, AclContainerId.Authenticators, "authenticators", this.authenticators.Values);
		}
		void WriteTunnelsToXml(XmlWriterContext wc)
		{
			WriteGenericContainer(wc, AclContainerId.Tunnels, "tunnels", tunnels.Values);
		}
		void WriteCredentialsToXml(XmlWriterContext wc)
		{
			// The credentials collection is pushed as its own PermissionedObject, since it carries
			// an Acl, rather than through an AclContainerId slot.
			bool access_ok = wc.PushObjectCheckAccess(credentials, AclPrivilege.Read);
			wc.xw.WriteStartElement("credentials");
			wc.WritePrivilegeAttr();
			if (access_ok)
				WriteAclToXml(wc.xw, credentials);
			foreach (CredentialRecord cred in credentials.Values)
			{
				// PushObjectShouldDisplay always pushes, so the pop below must run even when the
				// credential is hidden. The credential gets the evaluated privileges and the
				// privs-attribute flag instead of the context.
				if (wc.PushObjectShouldDisplay(cred))
					cred.WriteToXml(wc.xw, wc.GetPrivileges(), wc.ShouldWritePrivilegeAttr());
				wc.PopObject();
			}
			wc.xw.WriteEndElement();
			wc.PopObject();
		}
		void WriteClientsToXml(XmlWriterContext wc)
		{
			bool access_ok = wc.PushObjectCheckAccess(AclContainerId.Clients, AclPrivilege.Read);
			wc.xw.WriteStartElement("clients");
			wc.WritePrivilegeAttr();
			if (access_ok)
				WriteAclToXml(wc.xw, AclContainerId.Clients);
			// Clients and client groups share one element, and neither loop is gated here: each
			// record's WriteToXml decides what it shows.
			foreach (ClientRecord cr in clients.Values)
				cr.WriteToXml(wc);
			foreach (ClientGroupRecord cgr in clientgroups.Values)
				cgr.WriteToXml(wc);
			wc.xw.WriteEndElement();
			wc.PopObject();
		}
		void WriteAddressFiltersToXml(XmlWriterContext wc)
		{
			bool access_ok = wc.PushObjectCheckAccess(AclContainerId.AddressFilters, AclPrivilege.Read);
			wc.xw.WriteStartElement("addressfilters");
			wc.WritePrivilegeAttr();
			// Filters get only the raw writer, so there is no per-filter ACL. The whole list
			// appears only when the container grants Read.
			if (access_ok)
			{
				WriteAclToXml(wc.xw, AclContainerId.AddressFilters);
				foreach (AddressFilter r in addressfilters.Values)
					r.WriteToXml(wc.xw);
			}
			wc.xw.WriteEndElement();
			wc.PopObject();
		}
		void WriteSqlAgsToXml(XmlWriterContext wc)
		{
			WriteGenericContainer(wc, AclContainerId.SqlAgs, "sqlags", sqlags.Values);
		}
		/// <summary>
		/// Null or empty names pass. The prefix test lowercases first, so "Witness.Port" and
		/// "witness.port" both need ReadSensitive on the Witnesses container, the same level that
		/// guards the witness list itself. Any other name is allowed.
		/// </summary>
		public bool CheckAccessGlobalSetting(string gs_name, AccountRecord user)
		{
			if (string.IsNullOrEmpty(gs_name))
				return true;
			
			if (gs_name.ToLower().StartsWith("witness."))
			{
				// Require permission to see witnesses or witness globalsettings
				return CheckAccess(AclContainerId.Witnesses, user, AclPrivilege.ReadSensitive);
			}

			return true;
		}
		void WriteGlobalsettingsToXml(XmlWriterContext wc)
		{
			wc.xw.WriteStartElement("globalsettings");
			// The privs attribute must still come after this push and before any child element,
			// because XmlWriter accepts attributes only before content.
			bool access_ok = wc.PushObjectCheckAccess(AclContainerId.Globalsettings, AclPrivilege.Read);
			wc.WritePrivilegeAttr();
			if (access_ok)
			{
				WriteAclToXml(wc.xw, AclContainerId.Globalsettings);
				foreach (KeyValuePair<string, string> kvp in globalsettings)
				{
					// A setting that fails the check is left out entirely, with no placeholder, so
					// a reader cannot tell it exists.
					if (CheckAccessGlobalSetting(kvp.Key, wc.user))
					{
						wc.xw.WriteStartElement("setting");
						wc.xw.WriteAttributeString("name", kvp.Key);
						wc.xw.WriteAttributeString("value", kvp.Value);
						wc.xw.WriteEndElement();
					}
				}
			}
			wc.xw.WriteEndElement();
			wc.PopObject();
		}
		/// <summary>
		/// Root writer. It runs at depth 0 without pushing, so GetPrivileges here is the
		/// config-level result. The privs attribute is omitted when that is All, which is also the
		/// case when there is no user. Every section except vhosts is written only if it has
		/// entries or its container has an ACL, so empty sections without ACLs vanish from the
		/// output.
		/// </summary>
		void WriteToXml(XmlWriterContext wc)
		{
			wc.xw.WriteStartElement("rss");
			AclPrivilege xml_privs = wc.GetPrivileges();
			if (xml_privs != AclPrivilege.All)
				wc.xw.WriteAttributeString("privs", AclAceRecord.PrivilegeString(xml_privs));
			WriteAclToXml(wc.xw, this);
			WriteGenericContainer(wc, AclContainerId.Vhosts, "vhosts", this.Vhosts);
			if (ContactCount > 0 || HasContainerAcl(AclContainerId.Contacts))
				WriteContactsToXml(wc);
			if (PolicyCount > 0 || HasContainerAcl(AclContainerId.Policies))
				WritePoliciesToXml(wc);
			// && binds tighter than ||, so this reads as (witnesses non-null and non-empty) or a
			// Witnesses ACL exists. In the second case a null witnesses is tolerated by the null
			// check in the generic writer.
			if (this.witnesses != null && witnesses.Count > 0 || HasContainerAcl(AclContainerId.Witnesses))
				WriteGenericContainerUnpermissioned(wc, AclContainerId.Witnesses, "witnesses", witnesses, AclPrivilege.ReadSensitive);
			if (AuthenticatorCount > 0 || HasContainerAcl(AclContainerId.Authenticators))
				WriteAuthenticatorsToXml(wc);
			if (smtp != null)
				smtp.WriteToXml(wc);
			if (credentials != null)
			{
				// Credentials use their own Acl instead of HasContainerAcl, and the null check
				// above guards both the Count and Acl reads.
				if (credentials.Count > 0 || credentials.Acl != null)
					WriteCredentialsToXml(wc);
			}
			if (ClientCount > 0 || ClientGroupCount > 0 || HasContainerAcl(AclContainerId.Clients))
				WriteClientsToXml(wc);
			if (TunnelCount > 0 || HasContainerAcl(AclContainerId.Tunnels))
				WriteTunnelsToXml(wc);
			if (AddressFilterCount > 0 || HasContainerAcl(AclContainerId.AddressFilters))
				WriteAddressFiltersToXml(wc);
			if (SqlAgCount > 0 || HasContainerAcl(AclContainerId.SqlAgs))
				WriteSqlAgsToXml(wc);
			if (this.globalsettings.Count > 0 || HasContainerAcl(AclContainerId.Globalsettings))
				WriteGlobalsettingsToXml(wc);
			// ulong.MaxValue acts as "no sequence", and the seq element is then omitted.
			if (seq != ulong.MaxValue)
				wc.xw.WriteElementString("seq", seq.ToString());
			// Cluster and storage have no children here, so they appear only to carry their ACLs.
			if (HasContainerAcl(AclContainerId.Cluster))
				WriteGenericContainer(wc, AclContainerId.Cluster, "cluster", null);
			if (HasContainerAcl(AclContainerId.Storage))
				WriteGenericContainer(wc, AclContainerId.Storage, "storage", null);
			wc.xw.WriteEndElement();
		}

		/// <summary>
		/// Each public call gets a fresh context. With a user, slot 0 holds the config-level
		/// evaluation and the depth starts at 0.
		/// </summary>
		XmlWriterContext CreateXmlWriterContext(XmlWriter xw, AccountRecord user) { return new XmlWriterContext(xw, this, user); }

		public void WriteToXml(XmlWriter xw, AccountRecord user)
		{
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			this.WriteToXml(wc);
			// Asserts that every push inside was matched by a pop.
			wc.Complete();
		}

		public void WriteRecordToXml(XmlWriter xw, VhostRecord vh, AccountRecord user)
		{
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			// The Vhosts container is pushed first so the record inherits that container's
			// sub-privileges, as it would inside the full document.
			wc.PushObject(AclContainerId.Vhosts);
			vh.WriteToXml(wc);
			wc.PopObject();
			wc.Complete();
		}

		public void WriteRecordToXml(XmlWriter xw, ApplicationRecord apprec, AccountRecord user)
		{
			VhostRecord vh;
			// The lookup happens before any context or output exists, so a missing vhost throws
			// without writing a partial element.
			if (!this.TryGetVhost(apprec.Vhost, out vh))
				throw new ArgumentException("missing vhost for application");
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			// Two levels are pushed, container then owning vhost, so the application's privileges
			// are derived through both. They are popped in reverse order.
			wc.PushObject(AclContainerId.Vhosts);
			wc.PushObject(vh);
			apprec.WriteToXml(wc);
			wc.PopObject();
			wc.PopObject();
			wc.Complete();
		}

		/// <summary>
		/// Standalone section writers emit only the section element, without the rss root, but with
		/// privileges computed from the config level down.
		/// </summary>
		public void WriteContactsToXml(XmlWriter xw, AccountRecord user)
		{
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			WriteContactsToXml(wc);
			wc.Complete();
		}

		public void WritePoliciesToXml(XmlWriter xw, AccountRecord user)
		{
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			WritePoliciesToXml(wc);
			wc.Complete();
		}

		public void WriteAuthenticatorsToXml(XmlWriter xw, AccountRecord user)
		{
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			WriteAuthenticatorsToXml(wc);
			wc.Complete();
		}

		public void WriteRecordToXml(XmlWriter xw, PolicyRecord policy, AccountRecord user)
		{
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			wc.PushObject(AclContainerId.Policies);
			policy.WriteToXml(wc);
			wc.PopObject();
			wc.Complete();
		}

		public void WriteSmtpToXml(XmlWriter xw, AccountRecord user)
		{
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			// With no smtp configured, nothing is written and the context is still completed.
			if (smtp != null)
				smtp.WriteToXml(wc);
			wc.Complete();
		}

		public void WriteCredentialsToXml(XmlWriter xw, AccountRecord user)
		{
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			WriteCredentialsToXml(wc);
			wc.Complete();
		}

		public void WriteTunnelsToXml(XmlWriter xw, AccountRecord user)
		{
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			WriteTunnelsToXml(wc);
			wc.Complete();
		}

		public void WriteClientsToXml(XmlWriter xw, AccountRecord user)
		{
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			WriteClientsToXml(wc);
			wc.Complete();
		}

		public void WriteAddressFiltersToXml(XmlWriter xw, AccountRecord user)
		{
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			WriteAddressFiltersToXml(wc);
			wc.Complete();
		}

		public void WriteSqlAgsToXml(XmlWriter xw, AccountRecord user)
		{
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			WriteSqlAgsToXml(wc);
			wc.Complete();
		}

		public void WriteRecordToXml(XmlWriter xw, SqlAgRecord sag, AccountRecord user)
		{
			XmlWriterContext wc = CreateXmlWriterContext(xw, user);
			wc.PushObject(AclContainerId.SqlAgs);
			sag.WriteToXml(wc);
			wc.PopObject();
			wc.Complete();
		}

		/// <summary>
		/// Immutable type/value pair. TryParse lowercases the type and stores it as the key in
		/// PolicyRecord.Actions.
		/// </summary>
		public class ActionRecord
		{
			string _type;
			string _param;
			public string Type { get { return _type; } }
			public string Param { get { return _param; } }

			public ActionRecord(string type, string param)
			{
				_type = type;
				_param = param;
			}
		}

		/// <summary>
		/// Key for a policy. When read from XML, Type is uppercased and Id is kept as written. If
		/// the type attribute is missing, both XML constructors throw, and TryParse relies on its
		/// catch for that.
		/// </summary>
		public struct PolicyId
		{
			public string Type;
			public string Id;

			public PolicyId(string type, string id) { Type = type; Id = id; }
			public PolicyId(XmlNode xmlpolicy)
			{
				Type = xmlpolicy.Attributes.GetNamedItem("type").Value.ToUpper();
				Id = xmlpolicy.Attributes.GetNamedItem("id").Value;
			}
			public PolicyId(XmlReader xr)
			{
				Type = xr.GetAttribute("type").ToUpper();
				Id = xr.GetAttribute("id");
			}
			/// <summary>
			/// Delegates to ==, which compares both strings by value. Any non-PolicyId, including
			/// null, is unequal.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (!(obj is PolicyId))
					return false;
				PolicyId ob2 = (PolicyId)obj;
				return (this == ob2);
			}
			public static bool operator==(PolicyId a, PolicyId b)
			{
				return (a.Type == b.Type && a.Id == b.Id);
			}
			public static bool operator!=(PolicyId a, PolicyId b)
			{
				return (a.Type != b.Type || a.Id != b.Id);
			}
			public override int GetHashCode()
			{
				// The sum of the two hashes, with null counted as 0. Equal pairs under == always
				// give equal sums, which keeps Dictionary and HashSet lookups consistent.
				return (Type != null ? Type.GetHashCode() : 0) + (Id != null ? Id.GetHashCode() : 0);
			}
		}

		public class PolicyRecord : PermissionedObject, XmlSerializable
		{
			PolicyId _id;
			string _counter;
			string _objectname;
			string _vhost;
			bool _enabled;
			internal String _resource_type;
			private PolicyObjectType _object_type;
			internal bool _system_constraint;
			/// <summary>
			/// Attributes written explicitly by WriteToXml, including the computed privs, are kept
			/// out of Properties so they are not emitted twice on output.
			/// </summary>
			static readonly HashSet<string> policy_attr_reserved = new HashSet<string> { "type", "id", "counter", "objectname", "vhost", "enabled", "privs" };
			internal Dictionary<string, ActionRecord> _actions;
			private Dictionary<string, string> _properties;
			private List<string> _filters;
			public string Type { get { return _id.Type; } }
			public string Id { get { return _id.Id; } }
			public PolicyId Pid { get { return _id; } }
			public string Counter { get { return _counter; } }
			public PolicyObjectType ObjectType { get { return _object_type; } }
			public string ObjectName { get { return _objectname; } }
			/// <summary>
			/// Combines the type name and object name in the same "type:name" form as
			/// ApplicationRecord.AppIdentity.
			/// </summary>
			public string ObjectIdentity { get { return DxVhostInfo.ObjectTypeName(_object_type) + ":" + _objectname; } }
			public string Vhost { get { return _vhost; } }
			public bool Enabled { get { return _enabled; } set { _enabled = value; } }
			public string ResourceType { get { return _resource_type; } }
			public bool SystemConstraint { get { return _system_constraint; } }
			public Dictionary<string, ActionRecord> Actions { get { return _actions; } }
			public Dictionary<string, string> Properties { get { return _properties; } }
			public List<string> Filters { get { return _filters; } }

			public AclRecord Acl { get; set; }

			public PolicyRecord(PolicyId id, string counter, PolicyObjectType objecttype, string objectname, string vhost, bool enabled)
			{
				_id = id;
				_counter = counter;
				_object_type = objecttype;
				_objectname = objectname;
				_vhost = vhost;
				_enabled = enabled;
				_properties = new Dictionary<string, string>();
				_actions = new Dictionary<string, ActionRecord>();
				_filters = new List<string>();
			}

			/// <summary>
			/// Returns the largest integer parameter among "qos" actions, never below 0. For
			/// example, "5" gives 5, "-3" leaves 0, and "abc" throws inside the try and is ignored,
			/// giving 0. Parsed policies hold at most one qos entry, because actions are keyed by
			/// type.
			/// </summary>
			public int QosPriority
			{
				get
				{
					int priority = 0;
					foreach (ActionRecord ar in Actions.Values)
					{
						if (ar.Type == "qos")
						{
							try
							{
								int iprio = System.Convert.ToInt32(ar.Param);
								if (iprio > priority)
									priority = iprio;
							}
							catch { }
						}
					}
					return priority;
				}
			}

			/// <summary>
			/// Reads one policy element. Any exception while reading the header, including the type
			/// lookups, leaves policy null. The element is then skipped and false is returned, so
			/// the caller's reader is always past this element.
			/// </summary>
			public static bool TryParse(XmlReader xr, out PolicyRecord respolicy)
			{
				PolicyRecord policy;
				PerfPolicyTypeInfo type = null;
				try
				{
					PolicyId id = new PolicyId(xr);
					// The object name is uppercased and the counter lowercased, and later lookups
					// and comparisons see them in those cases.
					string name = xr.GetAttribute("objectname")?.ToUpper();
					string counter = xr.GetAttribute("counter")?.ToLower();
					string enab = xr.GetAttribute("enabled");
					// A missing enabled attribute means enabled.
					bool enabled = (enab == null ? true : Common.ParseBoolean(enab));
					// Only PERF and ALLOC have type tables. Any other type keeps type null and
					// becomes PolicyObjectType.Invalid below.
					if (id.Type == "PERF")
						type = _perf_policy_types[counter];
					else if (id.Type == "ALLOC")
						type = _alloc_policy_types[counter];
					string vhost = null;
					// A vhost is kept only for known, non-system-constraint types. Unknown types
					// and system constraints always get a null vhost.
					if (type != null && !type.SystemConstraint)
					{
						vhost = xr.GetAttribute("vhost");
						if (vhost != null)
							vhost = vhost.ToUpper();
					}
					policy = new PolicyRecord(id, counter, type == null ? PolicyObjectType.Invalid : type.ObjectType, name, vhost, enabled);
					// Walks every attribute of the element. For a duplicate name, the first value
					// wins. MoveToElement then returns the reader to the element so the child
					// enumeration starts from the right place.
					while (xr.MoveToNextAttribute())
					{
						if (policy_attr_reserved.Contains(xr.Name))
							continue;
						if (!policy.Properties.ContainsKey(xr.Name))
							policy.Properties.Add(xr.Name, xr.Value);
					}
					xr.MoveToElement();
					if (type != null)
					{
						policy._resource_type = type.Resource;
						policy._system_constraint = type.SystemConstraint;
					}
				}
				catch
				{
					policy = null;
				}
				if (policy == null)
				{
					xr.Skip();
					respolicy = null;
					return false;
				}
				// Unlike the header, child parsing is not wrapped in the try. For actions, the
				// type is lowercased, both type and value must be non-empty, and the first action
				// of each type is kept. Filters append in document order, and unknown children are
				// skipped.
				foreach (string childname in EnumerateChildren(xr))
				{
					switch (childname)
					{
						case "acl":
							AclRecord.ParseObjectAcl(xr, policy);
							break;
						case "action":
							string type2 = xr.GetAttribute("type");
							if (type2 != null)
								type2 = type2.ToLower();
							string param = xr.GetAttribute("value");
							if (!string.IsNullOrEmpty(type2) && !string.IsNullOrEmpty(param) && !policy.Actions.ContainsKey(type2))
							{
								ActionRecord act = new ActionRecord(type2, param);
								policy.Actions.Add(act.Type, act);
							}
							xr.Skip();
							break;
						case "filter":
							policy.Filters.Add(ReadContentAsString(xr));
							break;
						default:
							xr.Skip();
							break;
					}
				}
				respolicy = policy;
				return true;
			}

			/// <summary>
			/// Resolves which vhost holds the policy's application. With no vhost given, it takes
			/// the first vhost in conf.Vhosts order that has a matching application, and later
			/// matches are ignored. Otherwise it checks the named vhost. If no application is
			/// found, the object type becomes Invalid. It always returns true, so a mismatch
			/// downgrades the policy instead of rejecting it.
			/// </summary>
			public bool ParseVerify(DxVhostInfo conf)
			{
				if (_object_type != PolicyObjectType.Invalid && !SystemConstraint)
				{
					ApplicationRecord app = null;
					if (string.IsNullOrEmpty(_vhost))
					{
						// Look for the first vhost with a matching app
						foreach (VhostRecord vh in conf.Vhosts)
						{
							ApplicationRecord a0;
							if (!vh.TryGetApplication(ObjectType, ObjectName, out a0))
								continue;
							if (app != null)
								continue;
							app = a0;
							_vhost = vh.Name;
						}
					}
					if (app == null)
					{
						VhostRecord vh;
						if (string.IsNullOrEmpty(_vhost) ||
							!conf.TryGetVhost(_vhost, out vh) ||
							!vh.TryGetApplication(ObjectType, ObjectName, out app))
						{
							_object_type = PolicyObjectType.Invalid;
						}
					}
				}
				return true;
			}

			public void WriteToXml(XmlWriterContext wc)
			{
				// The policy is shown if either the parent level or the policy's own ACL grants
				// Read, so a restrictive policy ACL cannot hide it. It then shows only type and
				// id, because access_read below is checked at the policy's own level.
				if (!wc.PushObjectShouldDisplay(this))
				{
					wc.PopObject();
					return;
				}
				wc.xw.WriteStartElement("policy");
				wc.xw.WriteAttributeString("type", this.Type);
				wc.xw.WriteAttributeString("id", this.Id);
				bool access_read = wc.CheckAccess(AclPrivilege.Read);

				if (access_read)
				{
					wc.xw.WriteAttributeString("objectname", this.ObjectName == null ? "" : this.ObjectName);
					wc.xw.WriteAttributeString("counter", this.Counter == null ? "" : this.Counter);
					// An empty vhost is omitted, while objectname and counter are always written,
					// as "" when null.
					if (!string.IsNullOrEmpty(this.Vhost))
						wc.xw.WriteAttributeString("vhost", this.Vhost);
					wc.xw.WriteAttributeString("enabled", this.Enabled ? "true" : "false");
					foreach (KeyValuePair<string, string> prop in this.Properties)
					{
						wc.xw.WriteAttributeString(prop.Key, prop.Value);
					}
					// A threshold attribute is always present, empty when no property supplies
					// one.
					if (!this.Properties.ContainsKey("threshold"))
						wc.xw.WriteAttributeString("threshold", "");
				}
				// Written after every attribute above but before the first child element, since
				// XmlWriter rejects attributes once content has started.
				wc.WritePrivilegeAttr();
				if (access_read)
				{
					WriteAclToXml(wc.xw, this);
					foreach (ActionRecord act in this.Actions.Values)
					{
						wc.xw.WriteStartElement("action");
						wc.xw.WriteAttributeString("type", act.Type);
						wc.xw.WriteAttributeString("value", act.Param);
						wc.xw.WriteEndElement();
					}
					foreach (string filter in this.Filters)
						wc.xw.WriteElementString("filter", filter);
				}
				wc.xw.WriteEndElement();
				wc.PopObject();
			}
		}

		/// <summary>
		/// Either EmbeddedContents or FileName locates the script. When both are set, the writer
		/// emits only the contents.
		/// </summary>
		public class VhostScriptRecord
		{
			public String Extension;
			public String FileName;
			public String EmbeddedContents;
		}

		/// <summary>
		/// Evaluates ACLs while writing. With a null user, no stack is allocated, every check
		/// returns All or true, and push and pop do nothing. With a user, the stack has four slots:
		/// slot 0 for the config and at most three nested pushes, which is exactly the container,
		/// vhost and application path.
		/// </summary>
		public class XmlWriterContext
		{
			public XmlWriter xw;
			public DxVhostInfo conf;
			public AccountRecord user;
			/// <summary>
			/// Each slot holds the object, the privileges on the object itself (obj_priv), and the
			/// privileges its children inherit (sub_priv).
			/// </summary>
			private AclPartialEvaluation[] eval_stack;
			private int eval_depth;

			public XmlWriterContext(XmlWriter xw, DxVhostInfo conf, AccountRecord user)
			{
				this.xw = xw;
				this.conf = conf;
				if (user != null)
				{
					this.user = user;
					eval_stack = new AclPartialEvaluation[4];
					// Allow masks start empty and deny masks full before ApplyPrivileges adjusts
					// them. The root has no parent, so only the allow results are stored, and a
					// config without an ACL gives the root no privileges.
					AclPrivilege config_ar = AclPrivilege.None;
					AclPrivilege config_as = AclPrivilege.All;
					AclPrivilege config_pr = AclPrivilege.None;
					AclPrivilege config_ps = AclPrivilege.All;
					if (conf.Acl != null)
						conf.Acl.ApplyPrivileges(user, ref config_ar, ref config_as, ref config_pr, ref config_ps);
					eval_stack[0].obj = conf;
					eval_stack[0].obj_priv = config_ar;
					eval_stack[0].sub_priv = config_pr;
				}
			}

			/// <summary>
			/// Children start from the parent's sub_priv, p. Without an ACL, the object and its
			/// children both take p unchanged. Otherwise the own allow bits are added to the bits
			/// of p that the deny mask keeps. For example, p = Read|Write, allow = Delete, and a
			/// deny mask keeping Read but not Write gives Delete|Read.
			/// </summary>
			public AclPrivilege PushObject(PermissionedObject obj)
			{
				if (user == null)
					return AclPrivilege.All;
				int depth = ++eval_depth;
				eval_stack[depth].obj = obj;
				AclPrivilege p = eval_stack[depth - 1].sub_priv;
				if (obj == null || obj.Acl == null)
				{
					eval_stack[depth].obj = null;
					eval_stack[depth].obj_priv = p;
					eval_stack[depth].sub_priv = p;
					return p;
				}
				AclPrivilege user_obj_allow = AclPrivilege.None;
				AclPrivilege user_obj_deny = AclPrivilege.All;
				AclPrivilege user_sub_allow = AclPrivilege.None;
				AclPrivilege user_sub_deny = AclPrivilege.All;
				obj.Acl.ApplyPrivileges(user, ref user_obj_allow, ref user_obj_deny, ref user_sub_allow, ref user_sub_deny);
				AclPrivilege obj_priv = user_obj_allow | (p & user_obj_deny);
				eval_stack[depth].obj_priv = obj_priv;
				eval_stack[depth].sub_priv = user_sub_allow | (p & user_sub_deny);
				return obj_priv;
			}

			public AclPrivilege PushObject(AclContainerId containerid)
			{
				// The container ACLs are indexed by the enum's integer value.
				return PushObject(this.conf.acl_containers[(int)containerid]);
			}
			public bool PushObjectCheckAccess(PermissionedObject obj, AclPrivilege privreq)
			{
				return ((PushObject(obj) & privreq) == privreq);
			}
			public bool PushObjectShouldDisplay(PermissionedObject obj, AclPrivilege priv = AclPrivilege.Read)
			{
				// This is read before the push, so it reflects the parent level. The push always
				// happens, so callers must pop even when the result is false.
				bool base_priv = CheckAccess(priv);
				return PushObjectCheckAccess(obj, priv) || base_priv;
			}
			public bool PushObjectCheckAccess(AclContainerId containerid, AclPrivilege privreq = AclPrivilege.Read)
			{
				return ((PushObject(containerid) & privreq) == privreq);
			}
			public void PopObject()
			{
				if (user == null)
					return;
				// Only the depth is decremented. The stale slot is overwritten by the next push.
				int depth = --eval_depth;
				System.Diagnostics.Trace.Assert(depth >= 0);
			}
			public AclPrivilege GetPrivileges()
			{
				if (user == null)
					return AclPrivilege.All;
				return eval_stack[eval_depth].obj_priv;
			}
			public bool CheckAccess(AclPrivilege priv)
			{
				if (user == null)
					return true;
				return (eval_stack[eval_depth].obj_priv & priv) == priv;
			}
			public bool ShouldWritePrivilegeAttr()
			{
				// True only below the root and only when this level's own privileges differ from
				// the parent's. With a null user, the depth stays 0, so the stack is never read.
				return eval_depth > 0 && eval_stack[eval_depth].obj_priv != eval_stack[eval_depth - 1].obj_priv;
			}
			public void WritePrivilegeAttr()
			{
				// Same test as ShouldWritePrivilegeAttr. The short-circuit on depth means a
				// context without a user never touches the unallocated stack.
				if (eval_depth <= 0 || eval_stack[eval_depth].obj_priv == eval_stack[eval_depth - 1].obj_priv)
					return;
				xw.WriteAttributeString("privs", AclAceRecord.PrivilegeString(eval_stack[eval_depth].obj_priv));
			}
			public void Complete()
			{
				System.Diagnostics.Trace.Assert(eval_depth == 0);
			}
		}

		/// <summary>
		/// Base class for named objects that carry a status, an ACL and four lifecycle scripts.
		/// Slots 0 to 3 are prestart, poststart, prestop and poststop.
		/// </summary>
		public abstract class VhostConfigObject : PermissionedObject, XmlSerializable
		{
			private string _name;
			private ConfStatus _status;
			private VhostScriptRecord[] _scripts;
			private AclRecord _acl;

			protected VhostConfigObject(string name)
			{
				_name = name;
				_status = ConfStatus.None;
				_scripts = new VhostScriptRecord[4];
			}
			public string Name { get { return _name; } }
			public ConfStatus Status { get { return _status; } set { _status = value; } }
			public bool Active { get { return _status == ConfStatus.Active; } }
			public AclRecord Acl { get { return _acl; } set { _acl = value; } }
			public VhostScriptRecord PreStartScript { get { return _scripts[0]; } set { _scripts[0] = value; } }
			public VhostScriptRecord PostStartScript { get { return _scripts[1]; } set { _scripts[1] = value; } }
			public VhostScriptRecord PreStopScript { get { return _scripts[2]; } set { _scripts[2] = value; } }
			public VhostScriptRecord PostStopScript { get { return _scripts[3]; } set { _scripts[3] = value; } }
			/// <summary>
			/// The name attribute picks the slot, and unknown names are ignored. Contents take
			/// precedence, since the filename is read only when the content attribute is absent. A
			/// script with neither is dropped, and the first script for each slot wins. Skip always
			/// runs, so the reader moves past the element in every case.
			/// </summary>
			protected void ParseScript(XmlReader xr)
			{
				string type = xr.GetAttribute("name");
				if (!string.IsNullOrEmpty(type))
				{
					VhostScriptRecord script = new VhostScriptRecord();
					script.Extension = xr.GetAttribute("extension");
					script.EmbeddedContents = xr.GetAttribute("content");
					if (script.EmbeddedContents == null)
						script.FileName = xr.GetAttribute("filename");
					if (script.EmbeddedContents != null || script.FileName != null)
					{
						switch (type)
						{
							case "prestart": if (this.PreStartScript == null) { this.PreStartScript = script; } break;
							case "poststart": if (this.PostStartScript == null) { this.PostStartScript = script; } break;
							case "prestop": if (this.PreStopScript == null) { this.PreStopScript = script; } break;
							case "poststop": if (this.PostStopScript == null) { this.PostStopScript = script; } break;
						}
					}
				}
				xr.Skip();
			}

			static protected void WriteScriptToXml(XmlWriter xw, VhostScriptRecord script, string name)
			{
				if (script == null)
					return;
				// Empty strings count as absent here. A parsed script whose content attribute was
				// "" is therefore stored but never written back.
				if (string.IsNullOrEmpty(script.EmbeddedContents) && string.IsNullOrEmpty(script.FileName))
					return;
				xw.WriteStartElement("script");
				xw.WriteAttributeString("name", name);
				if (!string.IsNullOrEmpty(script.EmbeddedContents))
					xw.WriteAttributeString("content", script.EmbeddedContents);
				else if (!string.IsNullOrEmpty(script.FileName))
					xw.WriteAttributeString("filename", script.FileName);
				if (!string.IsNullOrEmpty(script.Extension))
					xw.WriteAttributeString("extension", script.Extension);
				xw.WriteEndElement();
			}

			protected void WriteScriptsToXml(XmlWriter xw)
			{
				// Scripts are always emitted in this fixed order, whatever their order in the
				// parsed input.
				WriteScriptToXml(xw, PreStartScript, "prestart");
				WriteScriptToXml(xw, PostStartScript, "poststart");
				WriteScriptToXml(xw, PreStopScript, "prestop");
				WriteScriptToXml(xw, PostStopScript, "poststop");
			}

			public abstract bool ParseVerify(DxVhostInfo conf);
			public abstract void WriteToXml(XmlWriterContext wc);
		}

		public abstract partial class ApplicationRecord : VhostConfigObject
		{
			private PolicyObjectType _type;
			private string _vhost;
			private string[] _deps;
			private string _description;

			public PolicyObjectType Type { get { return _type; } }
			/// <summary>
			/// Uses the same "type:name" form as PolicyRecord.ObjectIdentity.
			/// </summary>
			public String AppIdentity { get { return DxVhostInfo.ObjectTypeName(_type) + ":" + this.Name; } }
			public string Vhost { get { return _vhost; } set { _vhost = value; } }
			/// <summary>
			/// An overload that also takes the owning vhost record. It is separate from the
			/// inherited single-argument ParseVerify.
			/// </summary>
			public abstract bool ParseVerify(DxVhostInfo conf, VhostRecord vh);
		}


	}
}
