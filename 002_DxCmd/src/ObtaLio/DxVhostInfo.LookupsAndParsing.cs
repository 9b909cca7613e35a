/*
 * Keeps named indexes of vhosts, policies, contacts, tunnels, clients, filters, authenticators and
 * SQL AGs, and loads them from an XML configuration. Keys are upper-cased both when stored and
 * when looked up, so names match regardless of case. Helpers add and remove vhost members and keep
 * each child vhost's parent links in step. ParseXml resets the state, seeds default intervals and
 * reads each top-level section; for most sections only the first occurrence is read. Records that
 * fail to parse or repeat an earlier name are dropped, the first one winning. After that,
 * ParseVerify passes remove records that fail checks against the whole loaded structure.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Diagnostics;

namespace ObtaLio
{
	public partial class DxVhostInfo : PermissionedObject
	{
		/// <summary>
		/// A node participates if the vhost lists it directly with any status other than Disabled,
		/// or, for a super group, if an enabled vhost member lists it as Active or Frozen. A direct
		/// entry marked Down still counts, but through a member vhost only Active and Frozen count.
		/// Only one level of member vhosts is searched.
		/// </summary>
		public bool NodeParticipatingInVhost(VhostRecord vh, string node)
		{
			FailoverTarget node_record;
			if (vh.TryGetNode(node, out node_record) && node_record.Status != ConfStatus.Disabled)
				return true;

			if (vh.SuperGroup)
			{
				// A member whose vhost name is not in the index is passed over rather than failing
				// the check.
				foreach (FailoverTarget targ in vh.Members)
				{
					VhostRecord v2;
					if (targ.Type == FailoverTargetType.Vhost
						&& targ.Status != ConfStatus.Disabled
						&& this.TryGetVhost(targ.Name, out v2)
						&& v2.TryGetNode(node, out node_record))
					{
						switch (node_record.Status)
						{
							case ConfStatus.Active:
							case ConfStatus.Frozen:
								return true;
						}
					}
				}
			}
			return false;
		}

		// might return null if no active node assigned, or active node vhost does not have an active system
		public FailoverTarget ResolveActiveNode(VhostRecord vh, FailoverTarget targ = null)
		{
			// The vhost's own active node is used by default only when its status is Active; an
			// explicitly passed target is used whatever its status.
			if (targ == null && vh.ActiveNode != null && vh.ActiveNode.Status == ConfStatus.Active) targ = vh.ActiveNode;
			if (targ != null)
			{
				switch (targ.Type)
				{
					case FailoverTargetType.System: return targ;
					case FailoverTargetType.Vhost:
						VhostRecord vh2;
						// Follows one level of indirection: a vhost target resolves to that
						// vhost's active node only if the node is Active and is a system. A target
						// naming this same vhost is refused so the lookup cannot point back to
						// itself.
						if (targ.Name != vh.Name && this.TryGetVhost(targ.Name, out vh2) && vh2.ActiveNode != null && vh2.ActiveNode.Status == ConfStatus.Active && vh2.ActiveNode.Type == FailoverTargetType.System)
							return vh2.ActiveNode;
						break;
				}
			}
			return null;
		}

		// might return null if no active node assigned, or active node vhost does not have an active system
		public FailoverTarget ResolvePrimaryNode(VhostRecord vh, FailoverTarget targ = null)
		{
			// Unlike ResolveActiveNode, the status of either node is not checked here, so a Down
			// or Frozen node can still be returned.
			if (targ == null && vh.ActiveNode != null) targ = vh.ActiveNode;
			if (targ != null)
			{
				switch (targ.Type)
				{
					case FailoverTargetType.System: return targ;
					case FailoverTargetType.Vhost:
						VhostRecord vh2;
						if (targ.Name != vh.Name && this.TryGetVhost(targ.Name, out vh2) && vh2.ActiveNode != null && vh2.ActiveNode.Type == FailoverTargetType.System)
							return vh2.ActiveNode;
						break;
				}
			}
			return null;
		}

		public void ClearVhostMembers(VhostRecord vh)
		{
			// Back-links from child vhosts are removed before the member list is cleared, because
			// the member list is needed to find those children. Members that are systems have no
			// back-link.
			foreach (var targ in vh.Members)
			{
				if (targ.Type == FailoverTargetType.Vhost && this.TryGetVhost(targ.Name, out var vh2))
					vh2._RemoveParent(vh);
			}
			vh._ClearMembers();
		}

		/// <summary>
		/// Returns false, with nothing changed, when a vhost member is not in the index or is the
		/// vhost itself. System members are added without any lookup. The parent link is set before
		/// the member is added.
		/// </summary>
		public bool AddVhostMember(VhostRecord vh, FailoverTarget targ)
		{
			if (targ.Type == FailoverTargetType.Vhost)
			{
				VhostRecord vh2;
				if (!this.TryGetVhost(targ.Name, out vh2))
					return false;
				// The object casts force reference comparison, so only the very same record
				// instance counts as the vhost itself.
				if ((object)vh2 == (object)vh)
					return false;
				vh2._AddParent(vh);
			}
			vh._AddMember(targ);
			return true;
		}

		public void RemoveVhostMember(VhostRecord vh, FailoverTarget targ)
		{
			// The member is removed even when its vhost record can't be found; only the parent
			// back-link depends on the lookup.
			if (targ.Type == FailoverTargetType.Vhost)
			{
				VhostRecord vh2;
				if (TryGetVhost(targ.Name, out vh2) && (object)vh2 != (object)vh)
					vh2._RemoveParent(vh);
			}
			vh._RemoveMember(targ);
		}

		public IEnumerable<VhostRecord> Vhosts
		{ get { return this.vhosts.Values; } }

		public int VhostCount
		{ get { return this.vhosts.Count; } }

		/// <summary>
		/// Upper-casing the name matches keys stored by AddVhost and ParseXml. A null name throws
		/// from ToUpper.
		/// </summary>
		public bool TryGetVhost(string name, out VhostRecord ret)
		{ return this.vhosts.TryGetValue(name.ToUpper(), out ret); }

		/// <summary>
		/// Dictionary.Add throws ArgumentException if a vhost with the same upper-cased name
		/// already exists.
		/// </summary>
		public void AddVhost(VhostRecord vh)
		{ this.vhosts.Add(vh.Name.ToUpper(), vh); }

		public bool RemoveVhost(string name)
		{ return this.vhosts.Remove(name.ToUpper()); }

		public IEnumerable<PolicyRecord> Policies
		{ get { return this.policies.Values; } }

		public int PolicyCount
		{ get { return this.policies.Count; } }

		/// <summary>
		/// Both parts of the id are upper-cased to match the keys built in ParseXml, so a lookup
		/// for "perf"/"abc" finds a policy stored as PERF/ABC.
		/// </summary>
		public bool TryGetPolicy(PolicyId id, out PolicyRecord ret)
		{ return this.policies.TryGetValue(new PolicyId(id.Type.ToUpper(), id.Id.ToUpper()), out ret); }

		public IEnumerable<ContactRecord> Contacts
		{ get { return this.contacts.Values; } }

		public int ContactCount
		{ get { return this.contacts.Count; } }

		public bool TryGetContact(string tunnel_name, out ContactRecord ret)
		{ return this.contacts.TryGetValue(tunnel_name.ToUpper(), out ret); }

		public IEnumerable<TunnelRecord> Tunnels
		{ get { return this.tunnels.Values; } }

		public int TunnelCount
		{ get { return this.tunnels.Count; } }

		public bool TryGetTunnel(string tunnel_name, out TunnelRecord ret)
		{ return this.tunnels.TryGetValue(tunnel_name.ToUpper(), out ret); }

		public void AddTunnel(TunnelRecord tun)
		{ this.tunnels.Add(tun.name.ToUpper(), tun); }

		public bool RemoveTunnel(string name)
		{ return tunnels.Remove(name.ToUpper()); }

		public IEnumerable<ClientRecord> Clients
		{ get { return this.clients.Values; } }

		public int ClientCount
		{ get { return this.clients.Count; } }

		/// <summary>
		/// Client names are lower-cased for lookup, unlike the other indexes, which use upper case;
		/// ParseXml stores clients under user_key unchanged.
		/// </summary>
		public bool TryGetClient(string client_name, out ClientRecord ret)
		{ return this.clients.TryGetValue(client_name.ToLower(), out ret); }

		public IEnumerable<ClientGroupRecord> ClientGroups
		{ get { return this.clientgroups.Values; } }

		public int ClientGroupCount
		{ get { return this.clientgroups.Count; } }

		public bool TryGetClientGroup(string client_group_name, out ClientGroupRecord ret)
		{ return this.clientgroups.TryGetValue(client_group_name.ToUpper(), out ret); }

		public IEnumerable<AddressFilter> AddressFilters
		{ get { return this.addressfilters.Values; } }

		public int AddressFilterCount
		{ get { return this.addressfilters.Count; } }

		public bool TryGetAddressFilter(string filtername, out AddressFilter ret)
		{ return this.addressfilters.TryGetValue(filtername.ToUpper(), out ret); }

		/// <summary>
		/// Any filter with the same name is removed first, so a generic filter passed here only
		/// deletes the old entry and stores nothing.
		/// </summary>
		public void AddReplaceAddressFilter(AddressFilter filt)
		{
			string i = filt.Name.ToUpper();

			// make sure any old filter with same name is removed.
			this.addressfilters.Remove(i);

			if (!filt.IsGeneric)
				this.addressfilters.Add(i, filt);
		}

		/// <summary>
		/// Example: "perf:abc" becomes "PERF:ABC" and is split into type PERF and id ABC; if no
		/// such policy exists, the search goes on with id ABC alone. Split is limited to two parts,
		/// so "a:b:c" gives type A and id "B:C".
		/// </summary>
		public DxVhostInfo.PolicyRecord GetPolicy(string pid)
		{
			// look for an unambiguous policy id
			pid = pid.ToUpper();
			PolicyRecord p;
			var sp = pid.Split(new char[] { ':' }, 2);
			if (sp.Length == 2)
			{
				// found one, trust it
				pid = sp[1];
				if (this.TryGetPolicy(new PolicyId(sp[0], sp[1]), out p))
					return p;
			}

			// look for (PERF|ALLOC|SYSTEM):<pid>
			foreach (string pidtype in new string[] { "PERF", "ALLOC", "SYSTEM" })
				if (this.TryGetPolicy(new PolicyId(pidtype, pid), out p))
					return p;

			return null;
		}

		public IEnumerable<AuthenticatorRecord> Authenticators
		{ get { return this.authenticators.Values; } }

		public int AuthenticatorCount
		{ get { return this.authenticators.Count; } }

		public bool TryGetAuthenticator(string name, out AuthenticatorRecord auth)
		{ return this.authenticators.TryGetValue(name.ToUpper(), out auth); }

		public IEnumerable<SqlAgRecord> SqlAgs
		{ get { return this.sqlags.Values; } }

		public int SqlAgCount
		{ get { return this.sqlags.Count; } }

		public bool TryGetSqlAg(string name, out SqlAgRecord ret)
		{ return this.sqlags.TryGetValue(name.ToUpper(), out ret); }

		/// <summary>
		/// Matching ignores case; null or empty gives None, and any other unrecognised word gives
		/// Unknown.
		/// </summary>
		private static ConfStatus GetConfStatus(string state)
		{
			if (string.IsNullOrEmpty(state))
				return ConfStatus.None;

			switch (state.ToLower())
			{
				case "active": return ConfStatus.Active;
				case "disabled": return ConfStatus.Disabled;
				case "down": return ConfStatus.Down;
				case "frozen": return ConfStatus.Frozen;
				default: return ConfStatus.Unknown;
			}
		}

		/// <summary>
		/// None, Unknown and any other value all give an empty string, so Unknown does not survive
		/// a round trip through GetConfStatus: "" is read back as None.
		/// </summary>
		private static string ConfStatusString(ConfStatus state)
		{
			switch (state)
			{
				default: return "";
				case ConfStatus.Active: return "Active";
				case ConfStatus.Disabled: return "Disabled";
				case ConfStatus.Down: return "Down";
				case ConfStatus.Frozen: return "Frozen";
			}
		}

		/// <summary>
		/// Differs from GetCredential only in passing false instead of true as the last argument to
		/// the credential store.
		/// </summary>
		public CredentialRecord GetCredentialSuppressErrors(string login, string password)
		{
			return this.credentials.GetCredential(login, password, false);
		}

		public CredentialRecord GetCredential(string login, string password)
		{
			return this.credentials.GetCredential(login, password, true);
		}

		/// <summary>
		/// Collects only the element's own text and CDATA; child elements are skipped whole, so
		/// &lt;seq&gt;12&lt;x&gt;3&lt;/x&gt;4&lt;/seq&gt; gives "124". The reader is left just past
		/// the element's end tag, and an empty element gives "".
		/// </summary>
		private static string ReadContentAsString(XmlReader xr)
		{
			if (xr.NodeType != XmlNodeType.Element)
				throw new ArgumentException("XmlReader must be on an element");
			if (xr.IsEmptyElement)
			{
				xr.Read();
				return "";
			}

			string c = "";
			// skip past start element
			xr.Read();

			while (true)
			{
				switch (xr.NodeType)
				{
					case XmlNodeType.Element:
						xr.Skip();
						continue;
					case XmlNodeType.Text:
					case XmlNodeType.CDATA:
						// XmlReader.ReadContentAsString moves the reader past the text it read, so
						// the loop continues without another Read.
						c += xr.ReadContentAsString();
						continue;
					case XmlNodeType.EndElement:
						xr.Read();
						return c;
				}
				// Comments, whitespace and other node kinds are stepped over here.
				xr.Read();
			}
		}

		public void ParseXml(XmlDocument doc)
		{
			// The reader overload calls Reset again, so the state is reset twice on this path.
			this.Reset();
			using (var xr = new XmlNodeReader(doc))
				this.ParseXml(xr);
		}

		private static XmlChildEnumerator EnumerateChildren(XmlReader xr)
		{
			return new XmlChildEnumerator(xr);
		}


		/// <summary>
		/// Puts a raw login and password into an Unrecognized credential with a null name;
		/// TempCredentialToRealCredential turns it into a real credential.
		/// </summary>
		private static CredentialRecord GetTempCredential(String login, String pass)
		{ return CredentialRecord.CreateUnrecognized(null, new string[] { login, pass }); }

		private CredentialRecord TempCredentialToRealCredential(CredentialRecord cred)
		{
			// The assertions check for exactly the shape GetTempCredential builds: no name,
			// Unrecognized type and two values.
			Trace.Assert(cred.name == null);
			Trace.Assert(cred.type == CredentialType.Unrecognized);
			Trace.Assert(cred.value.Length == 2);
			return this.GetCredentialSuppressErrors(cred.value[0], cred.value[1]);
		}

		// remove any entries in index that are unverified, based on the info presented in the rest of this structure.
		private void ParseVerify<KT, T>(IDictionary<KT, T> index)
			where T : XmlSerializable
		{
			// Failing keys are collected first and removed afterwards, because removing from a
			// dictionary while enumerating it throws InvalidOperationException. A null index is
			// allowed: witnesses stay null when no witnesses section is read.
			if (index != null)
			{
				var fail = new List<KT>();
				foreach (var kv in index)
				{
					if (!kv.Value.ParseVerify(this))
						fail.Add(kv.Key);
				}
				foreach (var a in fail)
					index.Remove(a);
			}
		}

		// remove any entries in list that are unverified, based on the info presented in the rest of this structure.
		private void ParseVerify<T>(List<T> list)
			where T : XmlSerializable
		{
			if (list != null)
			{
				var fail = new List<T>();
				foreach (var o in list)
				{
					if (!o.ParseVerify(this))
						fail.Add(o);
				}
				// List.Remove takes out the first equal element, so if the same record is listed
				// twice, one copy is removed for each time it fails.
				foreach (var a in fail)
					list.Remove(a);
			}
		}

		public void ParseXml(XmlReader xr)
		{
			// The four interval defaults are added right after Reset, and globalsettings entries
			// named "interval.<name>" can later replace them.
			this.Reset();
			bool credentials_loaded = false;

			// default intervals
			this.intervals.Add("processor", 120);
			this.intervals.Add("disk", 120);
			this.intervals.Add("memory", 1);
			this.intervals.Add("network", 120);

			while (xr.NodeType != XmlNodeType.Element) xr.Read();

			// Each section is recorded here the first time it is seen; later sections of the same
			// kind are skipped whole. Witnesses, credentials, smtp and seq use their own rules
			// instead.
			var parsed = new HashSet<AclContainerId>();
			foreach (var c in EnumerateChildren(xr))
			{
				// Children for which the enumerator yields null are skipped.
				if (c == null)
				{
					xr.Skip();
					continue;
				}
				switch (c)
				{
					// if there's an acl outer element, read it all at once
					case "acl":
						// A top-level acl element is parsed every time it occurs, not only the
						// first time.
						AclRecord.ParseObjectAcl(xr, this);
						continue;
					case "vhosts":
						if (!parsed.Add(AclContainerId.Vhosts))
						{
							xr.Skip();
							continue;
						}

						foreach (var c2 in EnumerateChildren(xr))
							switch (c2)
							{
								case "acl":
									this.ParseContainerAcl(xr, AclContainerId.Vhosts);
									break;
								case "vhost":
									{
										VhostRecord vh;
										VhostRecord is_this;
										// A vhost that fails to parse is dropped. A vhost whose
										// name, ignoring case, was already stored is also dropped,
										// so the first definition wins.
										if (!VhostRecord.TryParse(xr, out vh))
											break;
										if (this.TryGetVhost(vh.Name, out is_this))
											break;
										this.vhosts.Add(vh.Name.ToUpper(), vh);
										break;
									}
								default:
									xr.Skip();
									break;
							}
						continue;
					case "contacts":
						if (!parsed.Add(AclContainerId.Contacts))
						{
							xr.Skip();
							continue;
						}

						foreach (var c2 in EnumerateChildren(xr))
							switch (c2)
							{
								case "acl":
									this.ParseContainerAcl(xr, AclContainerId.Contacts);
									break;
								case "contact":
									{
										ContactRecord con;
										ContactRecord is_this;
										if (!ContactRecord.TryParse(xr, out con))
											break;
										if (this.TryGetContact(con.Name, out is_this))
											break;
										this.contacts.Add(con.Name.ToUpper(), con);
										break;
									}
								default:
									xr.Skip();
									break;
							}
						continue;
					case "policies":
						if (!parsed.Add(AclContainerId.Policies))
						{
							xr.Skip();
							continue;
						}

						foreach (var c2 in EnumerateChildren(xr))
							switch (c2)
							{
								case "acl":
									this.ParseContainerAcl(xr, AclContainerId.Policies);
									break;
								case "policy":
									{
										PolicyRecord pol;
										PolicyRecord is_this;
										if (!PolicyRecord.TryParse(xr, out pol))
											break;
										if (this.TryGetPolicy(pol.Pid, out is_this))
											break;
										// Stored under an upper-cased PolicyId so that
										// TryGetPolicy and GetPolicy can find it.
										this.policies.Add(new PolicyId(pol.Pid.Type.ToUpper(), pol.Pid.Id.ToUpper()), pol);
										break;
									}
								default:
									xr.Skip();
									break;
							}
						continue;
					case "witnesses":
						// A non-null witnesses list marks the section as already read, in place of
						// an entry in the parsed set.
						if (this.witnesses != null)
						{
							xr.Skip();
							continue;
						}
						this.witnesses = new List<WitnessRecord>();
						foreach (var c2 in EnumerateChildren(xr))
							switch (c2)
							{
								case "acl":
									this.ParseContainerAcl(xr, AclContainerId.Witnesses);
									break;
								case "witness":
									{
										WitnessRecord wit;
										if (!WitnessRecord.TryParse(xr, out wit))
											break;
										this.witnesses.Add(wit);
										break;
									}
								default:
									xr.Skip();
									break;
							}
						continue;
					case "authenticators":
						if (!parsed.Add(AclContainerId.Authenticators))
						{
							xr.Skip();
							continue;
						}
						foreach (var c2 in EnumerateChildren(xr))
							switch (c2)
							{
								case "acl":
									this.ParseContainerAcl(xr, AclContainerId.Authenticators);
									break;
								case "authenticator":
									{
										AuthenticatorRecord auth;
										AuthenticatorRecord is_this;
										if (!AuthenticatorRecord.TryParse(xr, out auth))
											break;
										if (this.TryGetAuthenticator(auth.Name, out is_this))
											break;
										this.authenticators.Add(auth.Name.ToUpper(), auth);
										break;
									}
								default:
									xr.Skip();
									break;
							}
						continue;
					case "smtp":
						SmtpRecord smt;
						// Each smtp element that parses to a non-null record replaces the previous
						// one, so the last valid element wins.
						if (!SmtpRecord.TryParse(xr, out smt))
							continue;
						if (smt == null)
							continue;
						this.smtp = smt;
						continue;
					case "credentials":
						// Only the first credentials element is loaded; later ones are skipped.
						if (!credentials_loaded)
						{
							credentials_loaded = true;
							this.credentials.Load(xr);
						}
						else
							xr.Skip();
						continue;
					case "globalsettings":
						if (!parsed.Add(AclContainerId.Globalsettings))
						{
							xr.Skip();
							continue;
						}

						foreach (var c2 in EnumerateChildren(xr))
							switch (c2)
							{
								case "acl":
									this.ParseContainerAcl(xr, AclContainerId.Globalsettings);
									break;
								case "setting":
									// The attributes are read while the reader is still on the
									// setting element; the Skip below then moves past it.
									var name = xr.GetAttribute("name");
									var value = xr.GetAttribute("value");

									// An entry needs a non-empty name and a value. For a name that
									// repeats, the first value is kept.
									if (!String.IsNullOrEmpty(name)
										&& value != null
										&& !this.globalsettings.ContainsKey(name))
										this.globalsettings.Add(name, value);

									// Example: name "interval.disk" with value "60" sets
									// intervals["disk"] to 60. Only the four seeded keys can
									// change, so "interval.cpu" is ignored. A repeated interval
									// setting updates the interval each time, so its last valid
									// value wins, even though globalsettings keeps the first one.
									if (name != null && name.StartsWith("interval."))
									{
										var interval_os_name = name.Substring("interval.".Length);
										int interval;
										if (this.intervals.ContainsKey(interval_os_name) && Int32.TryParse(value, out interval))
											this.intervals[interval_os_name] = interval;
									}

									xr.Skip();
									break;
								default:
									xr.Skip();
									break;
							}
						continue;
					case "clients":
						if (!parsed.Add(AclContainerId.Clients))
						{
							xr.Skip();
							continue;
						}

						foreach (var c2 in EnumerateChildren(xr))
							switch (c2)
							{
								case "acl":
									this.ParseContainerAcl(xr, AclContainerId.Clients);
									break;
								case "client":
									{
										ClientRecord client;
										ClientRecord is_this;
										if (!ClientRecord.TryParse(xr, out client))
											break;
										// Duplicate clients are found through TryGetClient, which
										// lower-cases user_key, but the record is stored under
										// user_key as parsed.
										if (this.TryGetClient(client.user_key, out is_this))
											break;
										this.clients.Add(client.user_key, client);
										break;
									}
								case "group":
									{
										ClientGroupRecord group;
										ClientGroupRecord is_this;
										if (!ClientGroupRecord.TryParse(xr, out group))
											break;
										if (this.TryGetClientGroup(group.name, out is_this))
											break;
										this.clientgroups.Add(group.name.ToUpper(), group);
										break;
									}
								default:
									xr.Skip();
									break;
							}
						continue;
					case "tunnels":
						if (!parsed.Add(AclContainerId.Tunnels))
						{
							xr.Skip();
							continue;
						}

						foreach (var c2 in EnumerateChildren(xr))
							switch (c2)
							{
								case "acl":
									this.ParseContainerAcl(xr, AclContainerId.Tunnels);
									break;
								case "tunnel":
									{
										TunnelRecord tun;
										TunnelRecord is_this;
										if (!TunnelRecord.TryParse(xr, out tun))
											break;
										if (this.TryGetTunnel(tun.name, out is_this))
											break;
										this.tunnels.Add(tun.name.ToUpper(), tun);
										break;
									}
								default:
									xr.Skip();
									break;
							}
						continue;
					case "addressfilters":
						if (!parsed.Add(AclContainerId.AddressFilters))
						{
							xr.Skip();
							continue;
						}

						foreach (var c2 in EnumerateChildren(xr))
							switch (c2)
							{
								case "acl":
									this.ParseContainerAcl(xr, AclContainerId.AddressFilters);
									break;
								case "filter":
									{
										AddressFilter filt;
										AddressFilter is_this;
										if (!AddressFilter.TryParse(xr, out filt))
											break;
										if (this.TryGetAddressFilter(filt.Name, out is_this))
											break;
										this.addressfilters.Add(filt.Name.ToUpper(), filt);
										break;
									}
								default:
									xr.Skip();
									break;
							}
						continue;
					case "sqlags":
						if (!parsed.Add(AclContainerId.SqlAgs))
						{
							xr.Skip();
							continue;
						}

						foreach (var c2 in EnumerateChildren(xr))
							switch (c2)
							{
								case "acl":
									this.ParseContainerAcl(xr, AclContainerId.SqlAgs);
									break;
								case "sqlag":
									{
										SqlAgRecord sqla;
										SqlAgRecord is_this;
										if (!SqlAgRecord.TryParse(xr, out sqla))
											break;
										if (this.TryGetSqlAg(sqla.Name, out is_this))
											break;
										this.sqlags.Add(sqla.Name.ToUpper(), sqla);
										break;
									}
								default:
									xr.Skip();
									break;
							}
						continue;
					case "cluster":
						if (!parsed.Add(AclContainerId.Cluster))
						{
							xr.Skip();
							continue;
						}

						// For cluster and storage, only the acl child is read; every other child
						// is skipped.
						foreach (var c2 in EnumerateChildren(xr))
							if (c2 == "acl")
								this.ParseContainerAcl(xr, AclContainerId.Cluster);
							else
								xr.Skip();
						continue;
					case "storage":
						if (!parsed.Add(AclContainerId.Storage))
						{
							xr.Skip();
							continue;
						}

						foreach (var c2 in EnumerateChildren(xr))
							if (c2 == "acl")
								this.ParseContainerAcl(xr, AclContainerId.Storage);
							else
								xr.Skip();
						continue;
					case "seq":
						var seqstr = DxVhostInfo.ReadContentAsString(xr);
						// seq is set only while it still equals UInt64.MaxValue, so once a seq
						// element parses, later ones are ignored. A seq element that does not
						// parse leaves it unchanged.
						if (this.seq == UInt64.MaxValue)
						{
							ulong n;
							if (ulong.TryParse(seqstr, out n))
								this.seq = n;
						}
						continue;
				}
				xr.Skip();
			}

			// remove any unverified records
			this.ParseVerify(this.vhosts);
			this.ParseVerify(this.contacts);
			this.ParseVerify(this.policies);
			this.ParseVerify(this.witnesses);
			this.ParseVerify(this.authenticators);
			if (this.smtp != null)
				this.smtp.ParseVerify(this);
			this.ParseVerify(this.clients);
			this.ParseVerify(this.clientgroups);
			this.ParseVerify(this.tunnels);
			this.ParseVerify(this.sqlags);
		}

		/// <summary>
		/// Writes nothing when the object or its Acl is null, so the result has no acl element at
		/// all.
		/// </summary>
		private static void WriteAclToXml(XmlWriter xw, PermissionedObject obj)
		{
			// we only need to regurgitate the acl in the case the user passes us an updated thing without re-reading everything from remote lately.
			if (obj != null && obj.Acl != null)
			{
				xw.WriteStartElement("acl");
				obj.Acl.WriteXml(xw);
				xw.WriteEndElement();
			}
		}

		/// <summary>
		/// The container id is cast to an int to index acl_containers.
		/// </summary>
		private void WriteAclToXml(XmlWriter xw, AclContainerId containerid)
		{ WriteAclToXml(xw, this.acl_containers[(int)containerid]); }

		private bool FormatCredential(CredentialRecord cred, PermissionedObject obj, AccountRecord user, out string login, out string pwd)
		{
			// The ReadSensitive check is made only when both an object and a user are given; if
			// either is null, the credential is formatted without a check. A null credential or
			// denied access gives empty strings and false.
			if (cred == null || (obj != null && user != null && !CheckAccess(obj, user, AclPrivilege.ReadSensitive)))
			{
				login = "";
				pwd = "";
				return false;
			}

			login = cred.MarshalLogin;
			pwd = cred.MarshalPassword;

			// Returns true if at least one of login or password is non-empty, for example a login
			// with an empty password.
			return (!string.IsNullOrEmpty(login) || !string.IsNullOrEmpty(pwd));
		}
	}
}
