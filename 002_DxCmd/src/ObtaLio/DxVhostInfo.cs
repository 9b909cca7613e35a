using System;
using System.Xml;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Text.RegularExpressions;

namespace ObtaLio
{
    public partial class DxVhostInfo : PermissionedObject
    {
        private Dictionary<string, VhostRecord> vhosts;
        private Dictionary<string, ContactRecord> contacts;
        private Dictionary<PolicyId, PolicyRecord> policies;
        private Dictionary<string, AuthenticatorRecord> authenticators;
        public Dictionary<string, int> intervals;
        public Dictionary<string, string> globalsettings;
        private Dictionary<string, TunnelRecord> tunnels;
        private Dictionary<string, AddressFilter> addressfilters;
        private Dictionary<string, ClientRecord> clients;
        private Dictionary<string, ClientGroupRecord> clientgroups;
        public List<WitnessRecord> witnesses;
        public CredentialStore credentials;
        public SmtpRecord smtp;
        private Dictionary<string, SqlAgRecord> sqlags;

		// These are not serialized to Xml.  These are purely implemantation
		// details and serve as the basis for access control privilege
		// enforcement.
		private PermissionedObject[] acl_containers;

        // sequence number of latest change
        public ulong seq;

        // The parsing methods for types of applications are registered in this
        // class, so we need all of the objects available before the class can be
        // initialized.


		// Determine if container is present.
		private bool HasContainerAcl(AclContainerId id)
		{
			// True only when both the slot and its ACL are set. A slot holding an object whose Acl
			// is null counts as absent.
			return acl_containers[(int)id] != null && acl_containers[(int)id].Acl != null;
		}

		// Parse an XmlReader that points to an AclRecord, and store it in the indicated container id,
		// if it is not already set.  This is used when parsing the original XML data for the container.
		private void ParseContainerAcl(XmlReader xr, AclContainerId id)
		{
			// The first container parsed for an id wins, and later elements for that id are
			// skipped. If TryParse fails, the slot stays null and a later element can still fill
			// it.
			if (acl_containers[(int)id] != null)
				return;

			AclRecord aclp;
			
			if (AclRecord.TryParse(xr, out aclp))
			{
				MiscAclContainer mac = new MiscAclContainer();

				mac.Acl = aclp;
				acl_containers[(int)id] = mac;
			}
		}

		// Find the next containing object with an AclContainerId attribute.  If none are present,
		// use the sentinel object to signify that we went all the way to the top of the tree.
		private PermissionedObject FindNextPermissionCheckPoint(AclContainerId id)
		{
			// Slots are indexed by the enum's integer value, so the array needs one slot for every
			// AclContainerId.
			PermissionedObject p = acl_containers[(int)id];

			if (p != null)
				return p;

			// This never returns null, so callers can pass the result straight to GetPrivileges.
			// The sentinel stands in for a slot that holds no object.
			return _missing_container_sentinel;
		}

		// Locate the direct parent of the indicated object.  Used when checking access rights.
		private PermissionedObject FindParent(object obj)
		{
			// An application whose vhost cannot be found is checked against the Vhosts container.
			// A tunnel with no vhost is checked against the Tunnels container. A type not listed
			// in _object_acl_container_names returns null, which ends the privilege walk.
			if (obj is ApplicationRecord)
			{
				VhostRecord v;

				if (!TryGetVhost(((ApplicationRecord)obj).Vhost, out v))
					return FindNextPermissionCheckPoint(AclContainerId.Vhosts);

				return v;
			}
			else if (obj is TunnelRecord)
			{
				TunnelRecord t = (TunnelRecord)obj;

				if (t.vhost != null)
					return t.vhost;

				return FindNextPermissionCheckPoint(AclContainerId.Tunnels);
			}
            else if (obj is CredentialRecord)
            {
                // A credential record always defers to the credential store, never to a container
                // slot.
                return credentials;
            }
			else
			{
				AclContainerId id;

				if (_object_acl_container_names.TryGetValue(obj.GetType(), out id))
					return FindNextPermissionCheckPoint(id);

				return null;
			}
		}

        private static string[] SplitPathArgument(string arg)
        {
            // This yields at most two pieces, and anything after the first separator stays in the
            // second, even further separators. An argument with no separator throws instead of
            // giving a one-piece array.
            string[] parts = arg.Split(_path_arg_sep, 2);

            if (parts.Length != 2)
                throw new InvalidAclPathException();

            return parts;
        }

		// Perform reverse engineering of an ACL path string to locate the object for which
		// we have set or will set ACL permissions.  On return, the object in questions
		// will be returned in the "obj" variable, and either the complete or partial
		// path leading up to the object will be returned from the function, with trailing
		// elements already parsed out of the path string.  On entry, "strict" determines
		// if the entire path must be valid, or if we are allowed to drop elements off of
		// the path and still return something.  This is true for "Set" operations, so
		// that we can find the permission owner object for something that does not exist
		// yet for Get operations, it must be an exact match, but won't return a partial
		// value (because having somebody else's permissions is a handy way for them to
		// determine if configuration elements exist, even if they can't see them.)
		public PermissionedObject FindObjectByAclPath(string path, bool exact)
		{
			// Each root case sets this before any break. The non-exact fallback is therefore a
			// container, the vhost, or the document itself for smtp.
			PermissionedObject	obj = null;
			// A leading slash gives an empty first piece, removed below. A trailing slash leaves
			// an empty last piece and raises the part count by one, so "vhosts/" reaches
			// SplitPathArgument with an empty string and throws.
			List<string> 		parts = new List<string>(path.Split('/'));

			// Get rid of empty leading element
			if (parts.Count > 0 && parts[0].Length == 0)
				parts.RemoveAt(0);

			// If there are no remaining elements, we're referring to the top level document object.
			if (parts.Count == 0 || (parts.Count == 1 && parts[0].Length == 0))
				return this;

			string[] sub;

			// Root-level elements
			switch (parts[0].ToLower())
			{
				case "vhosts":
				{
					obj = FindNextPermissionCheckPoint(AclContainerId.Vhosts);

                    if (parts.Count == 1)
                        return obj;

                    sub = SplitPathArgument(parts[1]);

                    if (sub[0].ToLower() != "vhost")
                        throw new InvalidAclPathException();

                    VhostRecord vhost;

                    if (!TryGetVhost(sub[1], out vhost))
                        break;

                    obj = vhost;

                    if (parts.Count == 2)
                        return obj;

                    // Three parts name an application or tunnel under the vhost; four or more
                    // parts throw.
                    if (parts.Count == 3)
                    {
                        sub = SplitPathArgument(parts[2]);

                        PolicyObjectType application = ElementNameObjectType(sub[0].ToLower());

                        if (application != PolicyObjectType.Invalid)
                        {
                            ApplicationRecord app_obj;

                            if (!vhost.TryGetApplication(application, sub[1], out app_obj))
                                break;

                            return app_obj;
                        }
                        else
                        {
                            switch (sub[0].ToLower())
                            {
                                case "app":
                                    ApplicationRecord applicationRecord;

                                    // Application keys are looked up upper-cased here.
                                    if (!vhost.Applications.TryGetValue(sub[1].ToUpper(), out applicationRecord))
                                        break;

                                    return applicationRecord;

                                case "tunnel":
                                    TunnelRecord tunnelRecord;

                                    // The tunnel is looked up across the whole document, but it is
                                    // accepted only if it is attached to this vhost. Otherwise the
                                    // result falls back to the vhost.
                                    if (!TryGetTunnel(sub[1], out tunnelRecord) || tunnelRecord.vhost != vhost)
                                        break;

                                    return tunnelRecord;

                                default:
                                    throw new InvalidAclPathException();
                            }
                        }
                        break;
                    }

                    throw new InvalidAclPathException();
                }

                case "contacts":
				{
					obj = FindNextPermissionCheckPoint(AclContainerId.Contacts);

					if (parts.Count == 1)
						return obj;

					throw new InvalidAclPathException();
				}

				case "policies":
				{
					obj = FindNextPermissionCheckPoint(AclContainerId.Policies);

					if (parts.Count == 1)
						return obj;

					if (parts.Count != 2)
						throw new InvalidAclPathException();

					sub = SplitPathArgument(parts[1]);

					switch (sub[0].ToLower())
					{
						case "policy":
						{
							PolicyRecord polrec = GetPolicy(sub[1]);

							if (polrec != null)
								return polrec;

							break;
						}

						default:
							throw new InvalidAclPathException();
					}

					break;
				}

				case "witnesses":
				{
					obj = FindNextPermissionCheckPoint(AclContainerId.Witnesses);

					if (parts.Count == 1)
						return obj;

					throw new InvalidAclPathException();
				}

				case "authenticators":
				{
					obj = FindNextPermissionCheckPoint(AclContainerId.Authenticators);

					if (parts.Count == 1)
						return obj;

					if (parts.Count != 2)
						throw new InvalidAclPathException();

					sub = SplitPathArgument(parts[1]);

					switch (sub[0].ToUpper())
					{
						case "AUTH":
						case "AUTHENTICATOR":
						{
                            AuthenticatorRecord authenticatorRecord;

                            if (TryGetAuthenticator(sub[1], out authenticatorRecord))
                                return authenticatorRecord;

							break;
						}

						default:
							throw new InvalidAclPathException();
					}

					break;
				}

				case "smtp":
				{
					// smtp has no container slot, so when no SMTP record is set the document
					// itself is the fallback owner.
					obj = this;

					if (parts.Count != 1)
						throw new InvalidAclPathException();

					if (smtp != null)
						return smtp;
					break;
				}

                case "credentials":
                {
                    obj = FindNextPermissionCheckPoint(AclContainerId.Credentials);

                    if (parts.Count == 1)
                        return obj;

                    if (parts.Count != 2)
                        throw new InvalidAclPathException();

                    sub = SplitPathArgument(parts[1]);

                    switch (sub[0].ToLower())
                    {
                        case "credential":
                        case "cred":
                        {
                            // Credential names are upper-cased before the lookup.
                            CredentialRecord credentialRecord = credentials.GetByName(sub[1].ToUpper());

                            if (credentialRecord != null)
                                return credentialRecord;

                            break;
                        }

                        default:
                            throw new InvalidAclPathException();
                    }

                    break;
                }

                case "clients":
				{
					obj = FindNextPermissionCheckPoint(AclContainerId.Clients);

					if (parts.Count == 1)
						return obj;

                    if (parts.Count != 2)
                        throw new InvalidAclPathException();

                    sub = SplitPathArgument(parts[1]);

                    switch (sub[0].ToLower())
                    {
						case "client":
						{
                            ClientRecord clientRecord;

                            if (!TryGetClient(sub[1], out clientRecord))
                                break;
							
							return clientRecord;
                        }

						case "group":
						{
                            ClientGroupRecord groupRecord;

                            if (!TryGetClientGroup(sub[1], out groupRecord))
                                break;
							
							return groupRecord;
                        }

						default:
							throw new InvalidAclPathException();
					}

					break;
				}

				case "tunnels":
				{
					obj = FindNextPermissionCheckPoint(AclContainerId.Tunnels);

					if (parts.Count == 1)
						return obj;

                    if (parts.Count != 2)
                        throw new InvalidAclPathException();

                    sub = SplitPathArgument(parts[1]);

                    switch (sub[0].ToLower())
                    {
                        case "tunnel":
                        {
                            TunnelRecord tunnelRecord;

                            if (TryGetTunnel(sub[1].ToUpper(), out tunnelRecord))
                                return tunnelRecord;

                            break;
                        }

                        default:
                            throw new InvalidAclPathException();
                    }
                    break;
                }

                case "addressfilters":
				{
					obj = FindNextPermissionCheckPoint(AclContainerId.AddressFilters);

					if (parts.Count == 1)
						return obj;

					throw new InvalidAclPathException();
				}

				case "sqlags":
				{
                    obj = FindNextPermissionCheckPoint(AclContainerId.SqlAgs);

                    if (parts.Count == 1)
                        return obj;

                    if (parts.Count != 2)
                        throw new InvalidAclPathException();

                    sub = SplitPathArgument(parts[1]);

                    switch (sub[0].ToLower())
                    {
                        case "sqlag":
                        {
                            SqlAgRecord sqlAgRecord;

                            if (TryGetSqlAg(sub[1], out sqlAgRecord))
                                return sqlAgRecord;

                            break;
                        }

                        default:
                            throw new InvalidAclPathException();
                    }
                    break;
                }

                case "globalsettings":
				{
					obj = FindNextPermissionCheckPoint(AclContainerId.Globalsettings);

					if (parts.Count == 1)
						return obj;

					throw new InvalidAclPathException();
				}

				case "cluster":
				{
					obj = FindNextPermissionCheckPoint(AclContainerId.Cluster);

					if (parts.Count == 1)
						return obj;

					throw new InvalidAclPathException();
				}

                case "storage":
                {
                    obj = FindNextPermissionCheckPoint(AclContainerId.Storage);

                    if (parts.Count == 1)
                        return obj;

                    throw new InvalidAclPathException();
                }
            }

			// Reached when a named object does not exist, or when the root name matches none of
			// the cases. In exact mode that is an error. Otherwise the result is the nearest
			// container found so far, or null for an unknown root name.
			if (exact)
				throw new InvalidAclPathException();

			return obj;
		}

		/*
		 * Parse a path string into an array of path elements.  The
		 * CanCreateElement flags of the elements will be set to a guess value;
		 * that is, in some cases, we aren't sure if an element should
		 * be created or not, because for input command verbs it offers
		 * more error-checking feedback to only create certain items
		 * if the entire command is otherwise valid.
		 */
		public static AclPathElement[] ParseAclPath(string path)
		{
			List<AclPathElement> elements = new List<AclPathElement>();
			List<string>	parts = new List<string>(path.Split('/'));

			// Get rid of empty leading element
			if (parts.Count > 0 && parts[0].Length == 0)
				parts.RemoveAt(0);

			// If there are no remaining elements, we're referring to the top level document object.
			if (parts.Count == 0 || (parts.Count == 1 && parts[0].Length == 0))
				return new AclPathElement[0]; // empty array

			// Always create this; however, whether the actual object gets created is
			// up to the AclPathElement user.
			elements.Add(new AclPathElement { ElementName = parts[0].ToLower(), CanCreateElement = true });

			string[] sub;

			// Root-level elements
			switch (parts[0].ToLower())
			{
				case "vhosts":
				{
					if (parts.Count == 1)
						break;

					sub = SplitPathArgument(parts[1]);

                    if (sub[0].ToLower() != "vhost")
                        throw new InvalidAclPathException();

					elements.Add(new AclPathElement { ElementName = "vhost", Attributes = new string[] { "name", sub[1].ToUpper() } });

					if (parts.Count == 2)
						break;

					if (parts.Count == 3)
					{
                        sub = SplitPathArgument(parts[2]);

                        PolicyObjectType	application = ElementNameObjectType(sub[0].ToLower());

						if (application != PolicyObjectType.Invalid)
						{
							elements.Add(new AclPathElement { ElementName = ObjectTypeElementName(application), Attributes = new string[] { "name", sub[1].ToUpper() } });
						}
						else
						{
							switch (sub[0].ToLower())
							{
								case "app":
									// Here the argument is a full application identity such as
									// "SQL:NAME". Its prefix picks the element name. The name
									// attribute keeps the whole identity upper-cased, prefix
									// included.
									application = ApplicationObjectType(sub[1]);

									if (application != PolicyObjectType.Invalid)
									{
										elements.Add(new AclPathElement { ElementName = ObjectTypeElementName(application), Attributes = new string[] { "name", sub[1].ToUpper() } });
										break;
									}

									throw new InvalidAclPathException();

								case "tunnel":
									// Tunnels appear at non-vhost level, too.
									elements.Clear();
									elements.Add(new AclPathElement { ElementName = "tunnels", CanCreateElement = true });
									elements.Add(new AclPathElement { ElementName = "tunnel", Attributes = new string[] { "name", sub[1].ToUpper() } });
									break;

								default:
									// An unknown sub-element leaves only the vhosts and vhost
									// elements in the result.
									break;// expected to be harmless, not exact
							}
						}
						break;
					}

					throw new InvalidAclPathException();
				}

				case "contacts":
				{
					if (parts.Count == 1)
						break;

					throw new InvalidAclPathException();
				}

				case "policies":
				{
					if (parts.Count == 1)
						break;

					if (parts.Count == 2)
					{
                        sub = SplitPathArgument(parts[1]);

                        switch (sub[0].ToLower())
						{
							case "policy":
							{
								// Only the first colon splits: "perf:cpu:x" gives type "PERF" and
								// id "CPU:X". A value with no colon throws.
								string[] pol_id = sub[1].ToUpper().Split(new char[] { ':' }, 2);

								// Ignore the parse result in pol_id[1].  There is a risk that
								// we're looking at the wrong policy due to pruning off of
								// incomplete delete/set commands, but it just won't match
								// anything.  (It's too early to be checking this kind of
								// syntax errors.)
								if (pol_id.Length == 2)
								{
									elements.Add(new AclPathElement { ElementName = "policy", Attributes = new string[] { "type", pol_id[0].ToUpper(), "id", pol_id[1].ToUpper() } });
									break;
								}
								throw new InvalidAclPathException();
							}

							default:
								throw new InvalidAclPathException();
						}
						break;
					}

					throw new InvalidAclPathException();
				}

				case "witnesses":
				{
					if (parts.Count == 1)
						break;

					throw new InvalidAclPathException();
				}

				case "authenticators":
				{
					if (parts.Count == 1)
						break;

					if (parts.Count == 2)
					{
                        sub = SplitPathArgument(parts[1]);

                        switch (sub[0].ToLower())
						{
							case "auth":
							case "authenticator":
								elements.Add(new AclPathElement { ElementName = "authenticator", Attributes = new string[] { "name", sub[1].ToUpper() } });
								break;

							default:
								throw new InvalidAclPathException();
						}
						break;
					}

					throw new InvalidAclPathException();
				}

				case "smtp":
				{
					if (parts.Count == 1)
						break;

					throw new InvalidAclPathException();
				}

                case "credentials":
                {
                    if (parts.Count == 1)
                        break;

                    if (parts.Count != 2)
                        throw new InvalidAclPathException();

                    sub = SplitPathArgument(parts[1]);

                    switch (sub[0].ToLower())
                    {
                        case "credential":
                        case "cred":
                            elements.Add(new AclPathElement { ElementName = "credential", Attributes = new string[] { "name", sub[1].ToUpper() } });
                            break;

                        default:
                            throw new InvalidAclPathException();
                    }
                    break;
                }

                case "clients":
				{
					if (parts.Count == 1)
						break;

                    if (parts.Count != 2)
                        throw new InvalidAclPathException();

                    sub = SplitPathArgument(parts[1]);

                    switch (sub[0].ToLower())
                    {
						case "client":
							// Client names keep their case. Groups and every other named element
							// here are upper-cased.
							elements.Add(new AclPathElement { ElementName = "client", Attributes = new string[] { "name", sub[1] } });
							break;

						case "group":
							elements.Add(new AclPathElement { ElementName = "group", Attributes = new string[] { "name", sub[1].ToUpper() } });
							break;

						default:
							throw new InvalidAclPathException();
					}

					break;
				}

				case "tunnels":
				{
					if (parts.Count == 1)
						break;

                    if (parts.Count != 2)
                        throw new InvalidAclPathException();

                    sub = SplitPathArgument(parts[1]);

                    switch (sub[0].ToLower())
                    {
                        case "tunnel":
                            elements.Add(new AclPathElement { ElementName = "tunnel", Attributes = new string[] { "name", sub[1].ToUpper() } });
                            break;

                        default:
                            throw new InvalidAclPathException();
                    }
                    break;
                }

                case "addressfilters":
				{
					if (parts.Count == 1)
						break;

					throw new InvalidAclPathException();
				}

				case "sqlags":
				{
                    if (parts.Count == 1)
                        break;

                    if (parts.Count != 2)
                        throw new InvalidAclPathException();

                    sub = SplitPathArgument(parts[1]);

                    switch (sub[0].ToLower())
                    {
                        case "sqlag":
                            elements.Add(new AclPathElement { ElementName = "sqlag", Attributes = new string[] { "name", sub[1].ToUpper() } });
                            break;

                        default:
                            throw new InvalidAclPathException();
                    }
                    break;
                }

                case "globalsettings":
				{
					if (parts.Count == 1)
						break;

					throw new InvalidAclPathException();
				}

				case "cluster":
				{
					if (parts.Count == 1)
						break;

					throw new InvalidAclPathException();
				}

                case "storage":
                {
                    if (parts.Count == 1)
                        break;

                    throw new InvalidAclPathException();
                }
                
                default:
					throw new InvalidAclPathException();
			}

			return elements.ToArray();
		}

		/// <summary>
		/// Calculate the effective privileges that user has against an object, given an initial
		/// privilege mask.  It is assumed that all checks have been performed before parent==true
		/// </summary>
		/// <param name="obj">Object against which privilege is being checked</param>
		/// <param name="user">User account information</param>
		/// <param name="mask">Privilege required</param>
		/// <param name="parent">
		/// if true, we are checking the object itself (false) or against its
		/// parent record (true).  This distinction causes ObjectOnly ACL bits to be ignored
		/// if in the parent branch.  (Not called externally; used by recursion.)
		/// </param>
		/// <returns></returns>
		public AclPrivilege GetPrivileges(PermissionedObject obj, AccountRecord user, AclPrivilege mask = AclPrivilege.All, bool parent = false)
		{
			if (obj == null)
				throw new ArgumentNullException("obj");

			if (user == null)
			{
				// With no account, the requested mask comes back unchanged. CheckAccess with a
				// null user therefore grants exactly what was asked.
				return mask;	// no account => no enforcement
			}

			AclPrivilege priv = AclPrivilege.None;
			// child is true only on the first pass, and ApplyPrivileges gets !child. So only the
			// object passed in is checked as itself; every ancestor is checked as a parent, where
			// ObjectOnly bits are ignored. priv and mask are carried by reference from level to
			// level. The walk stops when ApplyPrivileges returns true or FindParent yields null.
			bool child = true;

			while (obj != null)
			{
				if (obj.Acl != null && obj.Acl.ApplyPrivileges(user, !child, ref priv, ref mask))
					break;

				obj = FindParent(obj); // NOTE: This is not tail recursion, and no error was made in moving the RHS term into obj's assignment.
				child = false;
			}

			// A bit that no ACL on the way up settled stays clear in priv, so it counts as denied.
			return priv;
		}

		/// <summary>
		/// Find out if a user has the specific privileges on the specified object.
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="user"></param>
		/// <param name="privs"></param>
		/// <returns></returns>
		public bool CheckAccess(PermissionedObject obj, AccountRecord user, AclPrivilege privs)
		{
			AclPrivilege allowed = GetPrivileges(obj, user, privs);

			// Every requested bit must be granted, so a request for AclPrivilege.None is always
			// satisfied.
			return (privs & allowed) == privs;
		}

		/// <summary>
		/// Find out if a user has the specific privileges on the parent record of the specified object.
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="user"></param>
		/// <param name="privs"></param>
		/// <returns></returns>
		public bool CheckAccessOnParent(PermissionedObject obj, AccountRecord user, AclPrivilege privs)
		{
			if (obj == null)
				throw new ArgumentNullException("obj");

			PermissionedObject parent = FindParent(obj);

			// This throws for any object whose type FindParent does not map to a parent.
			if (parent == null)
				throw new ArgumentException("Object has no parent");

			// The parent is passed as the starting object, so its ACL is applied as the object's
			// own rather than as an ancestor's.
			AclPrivilege allowed = GetPrivileges(parent, user, privs);

			return (privs & allowed) == privs;
		}


		/// <summary>
		/// Locate the permission bits for a user on an object, given an initial
		/// mask of privilege bits to be checked.  An object will be located in
		/// the ACL container object by the given container name id, and the search
		/// will proceed to the root of the tree until all bits are accounted for,
		/// or we created to the top of the tree without a value being found.
		/// </summary>
		/// <param name="containerid">container to start searching from</param>
		/// <param name="user">user account information</param>
		/// <param name="mask">initial mask of privilege bits</param>
		/// <returns>set of privilege bits for the user</returns>
		public AclPrivilege GetPrivileges(AclContainerId containerid, AccountRecord user, AclPrivilege mask = AclPrivilege.All)
		{
			return GetPrivileges(FindNextPermissionCheckPoint(containerid), user, mask);
		}

		/// <summary>
		/// Determine if the specified user has a given set of access rights on the
		/// specified container (within the ACL tree.)
		/// </summary>
		/// <param name="containerid">container to check privilege on</param>
		/// <param name="user">user to perform the check for</param>
		/// <param name="privs">set of privilege bits to check</param>
		/// <returns>true if all of the bits in the </returns>
		public bool CheckAccess(AclContainerId containerid, AccountRecord user, AclPrivilege privs)
		{
			// No user => no checking.
			if (user == null)
				return true;
		
			// FindNextPermissionCheckPoint never returns null, so a container with no slot is
			// checked against the sentinel rather than throwing.
			return CheckAccess(FindNextPermissionCheckPoint(containerid), user, privs);
		}

		/// <summary>
		/// Locate the permission bits for a user on an object, given an initial
		/// mask of privilege bits to be checked.  The object is located within
		/// the vhost document by its ACL path (not the same as its XML DOM path.)
		/// The search will proceed to the root of the tree until all bits are accounted for,
		/// or we created to the top of the tree without a value being found.
		/// </summary>
		/// <param name="path">path within the DxVhost document</param>
		/// <param name="user">user account information</param>
		/// <param name="mask">initial mask of privilege bits</param>
		/// <returns>set of privilege bits for the user</returns>
		public AclPrivilege GetPrivileges(string path, AccountRecord user, AclPrivilege mask = AclPrivilege.All)
		{
			// if no user record, we're essentially running as "administrator"
			if (user == null)
				return mask;

			// The lookup is not exact. A path to something that does not exist yet resolves to its
			// nearest existing container, so a set can be checked before the object is created.
			return GetPrivileges(FindObjectByAclPath(path, false), user, mask);
		}

		/// <summary>
		/// Determine if the specified user has a given set of access rights on the
		/// specified container (within the ACL tree.)
		/// </summary>
		/// <param name="path">item to check affected privilege for</param>
		/// <param name="user">user to perform the check for</param>
		/// <param name="privs">set of privilege bits to check</param>
		/// <returns>true if all of the bits in the </returns>
		public bool CheckAccess(string path, AccountRecord user, AclPrivilege privs)
		{
			// A null user record is treated as "superuser",
			// who has all privileges on the object being checked.
			if (user == null)
				return true;
		
			return CheckAccess(FindObjectByAclPath(path, false), user, privs);
		}

		// when receiving configuration data over an ACL-secured connection,
		// the ACL record containing privilege information used to grant receipt
		// of that configuration data is stored in this property.
		public AclRecord Acl
		{
			get;
			set;
		}

		#region Application and Policy Type Support

		/// <summary>
		/// Convert an database application reference to simple printable text
		/// </summary>
		/// <param name="appidentity">Application identifier</param>
		/// <returns>short description of the application object.</returns>
		public static string ApplicationDescription(string appidentity)
		{
			PolicyObjectType t = ApplicationObjectType(appidentity);
			// The identity must be at least four characters long, or Substring throws. For
			// "SQL:sqlname", appname is "sqlname". An unrecognised prefix reports the full
			// identity instead.
			string appname = appidentity.Substring(4);

			switch (t)
			{
				case PolicyObjectType.SqlInstance:	return "SQL instance " + appname;
				case PolicyObjectType.Service:		return "Service " + appname;
				case PolicyObjectType.FileShare:	return "Share " + appname;
				case PolicyObjectType.System:		return "System " + appname;
				case PolicyObjectType.Docker:		return "Docker " + appname;
				case PolicyObjectType.Ags:			return "Availability Group " + appname;

				default:							return "Application " + appidentity;
			}
		}

		/// <summary>
		/// Convert an application reference string to a policy object type
		/// </summary>
		/// <param name="appidentity">application identifier string (e.g. "SQL:sqlname")</param>
		/// <returns>object type id</returns>
		public static PolicyObjectType ApplicationObjectType(string appidentity)
		{
			// application policy names are a three letter alpha type prefix, followed by a colon,
			// be followed by either the application name, or (OID).
			if (appidentity.Length > 4 && appidentity[3] == ':')
            {
                ApplicationRegistrationInfo appinfo;

                // The prefix is upper-cased before the lookup, so "sql:x" and "SQL:x" map alike.
                // The length must exceed four, so "SQL:" with no name is Invalid.
                if (_app_prefix_types.TryGetValue(appidentity.Substring(0, 3).ToUpper(), out appinfo))
                    return appinfo.type_id;
            }

			return PolicyObjectType.Invalid;
		}

		/// <summary>
		/// Given a policy type name (PERF or ALLOC) and a counter (rule) name,
		/// this function attempts to determine what type of application this policy
		/// will launch on.
		/// </summary>
		/// <param name="policytype">PERF or ALLOC</param>
		/// <param name="counter">the counter name</param>
		/// <returns>object type of applications policy will run on</returns>
		public static PolicyObjectType ApplicationObjectTypeForPolicy(string policytype, string counter)
		{
            PerfPolicyTypeInfo policyinfo;

            // Policy types are upper-cased and counters lower-cased before matching, so both are
            // case-insensitive.
            switch (policytype.ToUpper())
            {
                case "PERF":
                    if (_perf_policy_types.TryGetValue(counter.ToLower(), out policyinfo))
                        return policyinfo.ObjectType;
                    break;

                case "ALLOC":
                    if (_alloc_policy_types.TryGetValue(counter.ToLower(), out policyinfo))
                        return policyinfo.ObjectType;
                    break;
            }


            return PolicyObjectType.Invalid;
		}

		/// <summary>
		/// This function scans a threshold field to determine if the field can
		/// appear reasonable, given the name of the policy and counter.
		/// </summary>
		/// <param name="policytype">PERF or ALLOC</param>
		/// <param name="counter">policy counter</param>
		/// <param name="threshold">value to verify</param>
		/// <returns>true iff the threshold is semantically correct</returns>
		public static bool ValidatePolicyThreshold(string policytype, string counter, string threshold)
		{
			PerfPolicyTypeInfo policyinfo;

            switch (policytype.ToUpper())
            {
                case "PERF":
                    if (!_perf_policy_types.TryGetValue(counter.ToLower(), out policyinfo))
                        return true;  // ignore this one - perhaps its in the future
                    break;

                case "ALLOC":
                    if (!_alloc_policy_types.TryGetValue(counter.ToLower(), out policyinfo))
                        return true;
                    break;

                default:
                    return true; // ?? - since we aren't sure, let it pass.
            }

            // Unknown counters, policy types and resources all pass; only the four resources below
            // are checked.
            switch (policyinfo.Resource)
            {
                case "processor":
                    // CPU load can be specified with a value greater than 100,
                    // but can't meaningfully be given without a percentage.
                    if (threshold.EndsWith("%"))
                    {
                        // "150%" passes for processor, but "150" without a percent sign fails.
                        // double.TryParse uses the current culture, so the decimal separator
                        // follows it.
                        if (double.TryParse(threshold.Substring(0, threshold.Length - 1), out _))
                            break;
                    }

                    return false;

                case "memory":
                    // Percentages and direct measurement are allowed.  98.5% is an allowed percentage, also.
                    if (threshold.EndsWith("%"))
                    {
                        if (double.TryParse(threshold.Substring(0, threshold.Length - 1), out _))
                            break;
                    }
                    else
                    {
                        // A bare value must be a whole non-negative number: "1024" passes, while
                        // "98.5" and "-1" fail.
                        if (ulong.TryParse(threshold, out _))
                            break;
                    }

                    return false;

                // Percentages are rejected here: "10%" fails and "10240" passes.
                case "disk":
                case "network":
                    // These require a raw number; KB, MB, etc are implied suffixes.
                    if (ulong.TryParse(threshold, out _))
                        break;

                    return false;
            }

            // Future extensions might be occurring.  Let it pass...
            return true;
		}

		/// <summary>
		/// Build a human-readable description of an alert condition.
		/// </summary>
		/// <param name="pid">id of alert; type and other fields encoded into PolicyId object are used</param>
		/// <returns>cogent, detailed description of condition creating alert</returns>
		public string FormatAlert(PolicyId pid)
		{
			// Default description
			string	msg = pid.Type + " alert " + pid.Id;
			string	detail;

			// Special processing of these values.
			switch (pid.Type)
			{
				case "PERF":
					// When PerfAlertDetails returns null or empty, PERF and ALLOC keep the default
					// "TYPE alert ID" text.
					detail = PerfAlertDetails(pid);
					if (!string.IsNullOrEmpty(detail))
						msg = string.Format("Performance alert for {0}", detail);
					break;

				case "ALLOC":
					detail = PerfAlertDetails(pid);
					if (!string.IsNullOrEmpty(detail))
						msg = string.Format("Resource allocation alert for {0}", detail);
					break;

				case "SYSTEM":
					msg = string.Format("Availability alert for system {0}", pid.Id);
					break;

				case "APP":
					// Ids shaped like "XXX:name" get a typed description. An id of exactly "SQL:"
					// still goes through ApplicationDescription, which names it as a generic
					// application because ApplicationObjectType returns Invalid. Any other id is
					// treated as a bare SQL instance name.
					if (pid.Id.Length >= 4 && pid.Id[3] == ':')
						msg = string.Format("Availability alert for {0}", ApplicationDescription(pid.Id));
					else
						msg = string.Format("Availability alert for SQL Instance {0}", pid.Id);
					break;

				case "APPGROUP":
					msg = "Service monitor communication alert";
					break;

				case "APPSTARTUP":
					msg = string.Format("Starting application {0}", pid.Id);
					break;

				case "APPWATCHDOG":
					msg = string.Format("Start/stop action alert for {0}", pid.Id);
					break;

				case "APPENV":
					// Only an id with exactly one dot is reformatted: "SYS1.VH1" reads "vhost VH1
					// on SYS1". Other ids keep the default message.
					string[] parts = pid.Id.Split('.');

					if (parts.Length == 2)
						msg = string.Format("Hostability alert for vhost {0} on {1}", parts[1], parts[0]);
					break;

				case "VHOSTFAILOVER":
					msg = string.Format("Availability alert for vhost {0}", pid.Id);
					break;

				case "GROUP":
					msg = "Cluster communication alert";
					break;

				case "LICENSE":
					msg = "Product licensing alert";
					break;

				case "STORAGE":
					msg = string.Format("Storage availability alert on system {0}", pid.Id);
					break;

				case "CLUSTERMONITOR":
					msg = "Cluster monitor alert";
					break;

				case "DISKGROUPFENCE":
					// "VHOST:" is six characters long, so Substring(6) leaves only the vhost name.
					if (pid.Id.StartsWith("VHOST:"))
						msg = string.Format("Storage fencing alert for vhost {0}", pid.Id.Substring(6));
					else
						msg = string.Format("Storage fencing alert");
					break;

				case "VOLUMEFORMAT":
					msg = string.Format("Volume {0} is being formatted", pid.Id);
					break;

				case "VOLUMEREBUILD":
					msg = string.Format("Volume {0} is being rebuilt", pid.Id);
					break;
			}

			return msg;
		}


		/// <summary>
		/// Convert application object to and from their name prefix in Elements and Application
		/// records, or in credentials.
		/// </summary>
		/// <param name="type">Type of object</param>
		/// <returns>Prefix name</returns>
		public static string ObjectTypeName(PolicyObjectType type)
		{
			ApplicationRegistrationInfo reg_info;

			if (!_app_type_ids.TryGetValue(type, out reg_info))
			{
                // System maps to "SYS" even when no application type is registered for it. Other
                // unregistered types give null.
                if (type == PolicyObjectType.System)
                    return "SYS";

                return null;
            }

			return reg_info.prefix_name;
		}

        /// <summary>
		/// Convert Policy Object type to Element name
		/// </summary>
		/// <param name="type">The ADSG PolicyObjectType</param>
		/// <returns>Element name including environment and vhost. Returns null if not found.</returns>
        public static string ObjectTypeElementName(PolicyObjectType type)
		{
			ApplicationRegistrationInfo reg_info;
			
			if (!_app_type_ids.TryGetValue(type, out reg_info))
            {
                return null;
            }

            return reg_info.element_name;
		}

		/// <summary>
		/// Convert Application object to and from their name in Elements and Application
		/// records.
		/// </summary>
		/// <param name="type">element name</param>
		/// <returns>Object type identifier</returns>
		public static PolicyObjectType ElementNameObjectType(string name)
		{
			ApplicationRegistrationInfo reg_info;

			// The key must match exactly; callers here lower-case the name first.
			if (!_app_element_types.TryGetValue(name, out reg_info))
                return PolicyObjectType.Invalid;

			return reg_info.type_id;
		}

		#endregion
		#region Client Username Generation and Validation

		// See if a client username conforms to the specified pattern.
		public static bool IsValidClientUsername(string name)
		{
			// Rejects a null or empty name, a leading space, more than 32 characters, or any
			// colon. A trailing space is accepted.
			return !(string.IsNullOrEmpty(name) || name[0] == ' ' || name.Length > 32 || name.Contains(':'));
		}

		#endregion

		#region Load

		public static DxVhostInfo Load(XmlDocument doc)
		{
			DxVhostInfo di = new DxVhostInfo(true);

			// resets everything and then load xml
			di.ParseXml(doc);

			return di;
		}

		public static DxVhostInfo Load(XmlReader xr)
		{
			DxVhostInfo di = new DxVhostInfo(true);

			// resets everything and then load xml
			di.ParseXml(xr);

			return di;
		}

		public static DxVhostInfo Load(string xml)
		{
			DxVhostInfo di = new DxVhostInfo(true);

			using (StringReader sr = new StringReader(xml))
			using (XmlReader xr = XmlReader.Create(sr))
			{
				// resets everything and then load xml
				di.ParseXml(xr);
			}

			return di;
		}

		public static DxVhostInfo Load()
		{
			try
			{
				using (XmlReader xr = XmlConfigWriterHandle.OpenXmlReader(System.IO.Path.Combine(Common.ConfigBaseDirectory, "DxVhost.xml"), 30000))
				{
					DxVhostInfo di = new DxVhostInfo(true);

					di.ParseXml(xr);
					return di;
				}
			}
			catch (System.IO.FileNotFoundException)
			{
			}
			catch (System.IO.FileLoadException)
			{
			}

			// Only a missing or unloadable file yields an empty document, built with the
			// parameterless constructor. XML errors and any other exceptions propagate to the
			// caller.
			return new DxVhostInfo();
		}

		#endregion

		#region Static portions of class


		/// <summary>
		/// Registration function for applications.  Type is a subclass of ApplicationRecord
		/// that exposes a static TryParse method that can be used to parse a given instance
		/// of the object from an XmlReader.
		/// </summary>
		/// <param name="record_type"></param>
		public static void RegisterApplicationType(Type record_type, string element_name, string prefix_name, PolicyObjectType type_id)
		{
			// We MUST receive a subclass of ApplicationRecord as input.
			if (!record_type.IsSubclassOf(typeof(ApplicationRecord)))
				throw new ArgumentException("Application configuration type must derive from ApplicationRecord");

			// It also MUST have an implementation of "TryParse" defined on the object type.
			System.Reflection.MethodInfo parse_method = record_type.GetMethod("TryParse", new Type[] { typeof(XmlReader), typeof(VhostRecord), record_type.MakeByRefType() });

			// Adapts the type's static TryParse, whose out parameter has the concrete record type,
			// to a delegate whose out parameter is an ApplicationRecord.
			ApplicationRegistrationInfo.TryParseMethod try_parse = (XmlReader xr, VhostRecord vhost, out ApplicationRecord record) => {
				object[]	parms = new object[] { xr, vhost, null };
				// Reflection writes the out argument back into parms[2], which is why the array is
				// read only after Invoke.
				bool		success = (bool)(parse_method.Invoke(null, parms));

				// The primary reason why I don't define an interface that constructs application
				// objects is because it impacts every vhost_parse_xxx implementation with a change
				// that really doesn't accomplish anything other than to make the language happy.
				record = (ApplicationRecord)parms[2];

				return success;
			};

			ApplicationRegistrationInfo reg_info = new ApplicationRegistrationInfo(record_type, element_name, prefix_name, type_id, try_parse);

			// Each key must be unique in its map. A duplicate element name, prefix, type id or
			// record type throws ArgumentException, and maps already added to keep the new entry.
			_app_element_types.Add(element_name, reg_info);
			_app_prefix_types.Add(prefix_name, reg_info);
			_app_type_ids.Add(type_id, reg_info);
			_app_reg_info.Add(record_type, reg_info);
		}

		#endregion
	}
}
