using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

namespace AccessControl
{
	// --------------------------------------------------------------

	internal sealed class ProductLicenseAttribute : Attribute
	{
		public string ProductName;
		public DateTime ExpirationDate;
		public string Edition;
		public bool RequiresKey;
		public bool IsDisabled;
		public bool IsEnterprise;

		public ProductLicenseAttribute (string target, int year, int month, int day, string vconst)
		{
			this.ProductName = target;
			this.ExpirationDate = DateTime.MinValue;
			this.Edition = vconst;

			//  year, month, day == 0 => no expiration i.e. use DateTime.MinValue
			if (year > 0)
				this.ExpirationDate = new DateTime(year, month, day);

			// Only the two listed targets are exempt from needing a key.
			this.RequiresKey = (target != "DxOdyssey" && target != "DxPlus");

			this.IsDisabled = false;

			this.IsEnterprise = (target == "DxEnterprise");
		}
	}

	// --------------------------------------------------------------

	/// <summary>
	/// <c>AccessRule</c> encapsulates one of possibly multiple defined user-privileges for a document.
	/// </summary>
	public class AccessRule
	{
		private int m_hashCode;

		public readonly string Principal;           //  user or group name, or null
		public readonly Permissions Privileges;     //  privilege mask of Allow/Deny combinations
		public readonly bool IsDeny;                //  if true, Deny, otherwise Allow
		public readonly bool IsGroup;               //  if true, Principal is a group name
		public readonly bool InheritsAll;           //  if true, privilege applies to the document itself
		public readonly bool Inherits;              //  if true, privilege propagates down the hierarchy

		// ------------------------------------------------------

		[System.Runtime.CompilerServices.SpecialName]
		public bool IsWellFormed()
		{
			// A group rule needs a name; rules with neither flag or no privileges grant nothing
			// and are rejected.
			if (string.IsNullOrEmpty(Principal) && IsGroup)
			{
				return false;
			}
			if (!InheritsAll && !Inherits || Privileges == Permissions.None)
			{
				return false;
			}

			return true;
		}

		// ------------------------------------------------------

		[System.Runtime.CompilerServices.SpecialName]
		public bool IsWildcard()
		{
			return Principal is null;
		}

		// ------------------------------------------------------

		/// <summary>
		/// Interpret a string like "bill" or "" or null as a user the group everybody.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="bGroup"></param>
		/// <param name="dxAccess"></param>
		/// <param name="bDeny"></param>
		/// <param name="bInherit"></param>
		/// <param name="bDescendentInherit"></param>
		public AccessRule(string id, bool bGroup, Permissions dxAccess, bool bDeny, bool bInherit, bool bDescendentInherit)
		{
			// An empty name is stored as null, which makes the rule a wildcard.
			this.Principal = string.IsNullOrEmpty(id) ? null : id;
			this.IsGroup = bGroup;
			this.Privileges = dxAccess;
			this.IsDeny = bDeny;
			this.InheritsAll = bInherit;
			this.Inherits = bDescendentInherit;

			// All fields are readonly, so the hash is computed once here and stays valid.
			m_hashCode = NewHashCode();
		}

		public AccessRule(string id, bool bGroup, string privileges, bool bDeny, bool bInherit, bool bDescendentInherit)
			: this(id, bGroup, ParsePrivileges(privileges), bDeny, bInherit, bDescendentInherit)
		{
		}

		// ------------------------------------------------------

		public override bool Equals(object obj)
		{
			AccessRule ace = obj as AccessRule;

			return ace != null
				&& ace.Principal == Principal
				&& ace.Privileges == Privileges
				&& ace.IsGroup == IsGroup
				&& ace.IsDeny == IsDeny
				&& ace.InheritsAll == InheritsAll
				&& ace.Inherits == Inherits;
		}

		public override int GetHashCode()
		{
			return m_hashCode;
		}

		// ------------------------------------------------------

		private int NewHashCode()
		{
			return (Principal == null ? 0 : Principal.GetHashCode())
				+ (int)Privileges
				+ (IsGroup ? 4242 : 0)
				+ (IsDeny ? 3344 : 0)
				+ (InheritsAll ? 6654 : 0)
				+ (Inherits ? 1356 : 0);
		}

		// ------------------------------------------------------
		//  Translate between Xml/text representations and internal values

		/// <summary>
		/// Parse an authorization-type sub-element of an ACL element.
		/// </summary>
		/// <param name="value">The string representation of the authorization.</param>
		/// <param name="output">Returns true if the supplied authorization means "deny" and false otherwise</param>
		/// <returns>True if the supplied string is a valid representation of an allow/deny authorization.</returns>
		public static bool ParseAllowDeny(string value, out bool output)
		{
			switch (value.ToLower())
			{
				case "allow":
				case "a":
				{
					output = false;
					return true;
				}
				case "deny":
				case "d":
				{
					output = true;
					return true;
				}
				default:
				{
					output = false;
					return false;
				}
			}
		}

		// ------------------------------------------------------

		/// <summary>
		/// Parse inheritance arguments.
		/// </summary>
		/// <param name="strInherit">subTreeOnly|t, inherit|i|yes|y|"" or anything else for no inheritance</param>
		/// <param name="bInherits">true if the privilege propagates down the hierarchy</param>
		/// <param name="bInheritsAll">true if the privilege applies to the document itself</param>
		public static void ParseInheritFlags(string strInherit, out bool bInherits, out bool bInheritsAll)
		{
			// Unknown values, including "no" and "n", mean no propagation (Inherits false,
			// InheritsAll true); an empty string means both true. A null argument throws.
			switch (strInherit.ToLower())
			{
				case "t":
				case "subtreeonly":
				{
					bInherits = true;
					bInheritsAll = false;
					break;
				}
				case "i":
				case "inherit":
				case "y":
				case "yes":
				case "":
				{
					bInherits = true;
					bInheritsAll = true;
					break;
				}
				case "no":
				case "n":
				default:
				{
					bInherits = false;
					bInheritsAll = true;
					break;
				}
			}
		}

		// ------------------------------------------------------

		/// <summary>
		/// Parse a string representation of a privilege.
		/// Simple letters like r,w,f,e,s,c or full textual descriptions.
		/// </summary>
		/// <param name="strPrivs"></param>
		/// <returns></returns>
		public static Permissions ParsePrivileges(string strPrivs)
		{
			Permissions dxAccess = Permissions.None;

			// An empty input splits into one empty token and yields None. Tokens are not trimmed,
			// so "r, w" ignores " w".
			foreach (string strPriv in strPrivs.ToLower().Split(','))
			{
				if (strPriv == "r" || strPriv == "read")
				{
					dxAccess |= Permissions.View;
				}
				else if (strPriv == "s" || strPriv == "readsensitive")
				{
					dxAccess |= Permissions.Write;
				}
				else if (strPriv == "c" || strPriv == "control")
				{
					dxAccess |= Permissions.Read;
				}
				else if (strPriv == "e" || strPriv == "edit")
				{
					dxAccess |= Permissions.Delete;
				}
				else if (strPriv == "w" || strPriv == "write")
				{
					dxAccess |= Permissions.Modify;
				}
				else if (strPriv == "f" || strPriv == "full")
				{
					dxAccess |= Permissions.All;
				}
			}

			return dxAccess;
		}

		// ------------------------------------------------------

		/// <summary>
		/// Parse a string representation of a privilege.
		/// Simple letters like r,w,f,e,s,c or full textual descriptions.
		/// </summary>
		/// <param name="strPrivs"></param>
		/// <param name="dxAccess">access by reference</param>
		/// <returns>false if any token is unknown</returns>
		public static bool TryParsePrivileges(string strPrivs, out Permissions dxAccess)
		{
			Permissions requestedAccess = Permissions.None;

			// Unlike ParsePrivileges, any unknown or empty token fails the whole parse, so an
			// empty string returns false.
			foreach (string strPriv in strPrivs.ToLower().Split(','))
			{
				switch (strPriv)
				{
					case "r":
					case "read":
					{
						requestedAccess |= Permissions.View;
						break;
					}
					case "s":
					case "readsensitive":
					{
						requestedAccess |= Permissions.Write;
						break;
					}
					case "c":
					case "control":
					{
						requestedAccess |= Permissions.Read;
						break;
					}
					case "e":
					case "edit":
					{
						requestedAccess |= Permissions.Delete;
						break;
					}
					case "w":
					case "write":
					{
						requestedAccess |= Permissions.Modify;
						break;
					}
					case "f":
					case "full":
					{
						requestedAccess |= Permissions.All;
						break;
					}
					default:
					{
						dxAccess = Permissions.None;
						return false;
					}
				}
			}

			dxAccess = requestedAccess;

			return true;
		}

		// ------------------------------------------------------

		private static void GetAccessString(Permissions mask, string key, List<string> permissions, ref Permissions value)
		{
			if ((value & mask) == mask)
			{
				permissions.Add(key);

				value = value & ~mask;
			}
		}

		// ------------------------------------------------------

		/// <summary>
		/// Convert a privilege set to its compact string rep "w,e,r".
		/// (Uses the "short" letters;  long rep is simply XML elements).
		/// </summary>
		/// <param name="dxAccess"></param>
		/// <returns></returns>
		private static string DxAccessToString(Permissions dxAccess)
		{
			List<string> permissions = new List<string>();

			// Each match clears its bits, so a mask listed earlier absorbs any later mask whose
			// bits it covers; this order decides which letters appear.
			GetAccessString(Permissions.All, "f", permissions, ref dxAccess);
			GetAccessString(Permissions.Modify, "w", permissions, ref dxAccess);
			GetAccessString(Permissions.View, "r", permissions, ref dxAccess);
			GetAccessString(Permissions.Write, "s", permissions, ref dxAccess);
			GetAccessString(Permissions.Read, "c", permissions, ref dxAccess);
			GetAccessString(Permissions.Delete, "e", permissions, ref dxAccess);

			return string.Join(",", permissions);
		}

		// ------------------------------------------------------

		private static readonly string[] s_permissionStrings;

		static AccessRule()
		{
			// represent all possible access combinations "w,r,e" with current enum value
			s_permissionStrings = new string[16];

			for (int i = 0; i <= 15; ++i)
			{
				s_permissionStrings[i] = DxAccessToString((Permissions)i);
			}
		}

		// ------------------------------------------------------

		public static string PrivilegeNameOf(Permissions dxPrivs)
		{
			if ((int)dxPrivs >= 0 && (int)dxPrivs <= 15)
			{
				return s_permissionStrings[(int)dxPrivs];
			}

			return "";
		}

		// ------------------------------------------------------

		#region "Legacy parse methods"

		// Example: "allow:user:somewho:r,w,e"
		//
		public static bool TryParseRule(string strPriv, out AccessRule ace)
		{
			// Principal names cannot contain ':' since every colon starts a new token.
			string[] strTokens = strPriv.Split(':');

			// need at least four tokens, e.g. "allow","user","auser","r"
			if (strTokens.Length < 4 || string.IsNullOrEmpty(strTokens[2]) || string.IsNullOrEmpty(strTokens[3]))
			{
				ace = null;
				return false;
			}

			bool bDeny;
			bool bGroup;

			bool bInherit = true;
			bool bDescendentInherit = true;

			string id = strTokens[2];

			if (!ParseAllowDeny(strTokens[0], out bDeny))
			{
				ace = null;
				return false;
			}

			switch (strTokens[1].ToLower())
			{
				case "user":
				case "u":
				{
					bGroup = false;
					break;
				}
				case "group":
				case "g":
				{
					bGroup = true;
					break;
				}
				default:
				{
					ace = null;
					return false;
				}
			}

			if (strTokens.Length > 4)
			{
				// The out parameters are (Inherits, InheritsAll), which the constructor receives
				// as bDescendentInherit and bInherit. Without a fifth token both stay true; tokens
				// after the fifth are ignored.
				ParseInheritFlags(strTokens[4], out bDescendentInherit, out bInherit);
			}

			// The privilege token is parsed leniently: unknown letters are ignored, and a token
			// yielding None produces a rule that a rule set later drops as not well formed.
			ace = new AccessRule(id, bGroup, strTokens[3], bDeny, bInherit, bDescendentInherit);
			return true;
		}

		#endregion

		// ------------------------------------------------------

		public override string ToString()
		{
			return
					(IsDeny ? "d" : "a") + ":" +
					(IsGroup ? "g" : "u") + ":" +
					(Principal == null ? "" : Principal) + ":" +
					PrivilegeNameOf(Privileges) +
					((Inherits) ? ((InheritsAll) ? "" : ":t") : ":n");
		}

		// ------------------------------------------------------

		/// <summary>
		/// Test whether the two parts of the ACE's principal match.
		/// ACE principal:
		///		bGroup = true:  group name (null means reference the group everybody)
		///		bGroup = false: user name (null is invalid)
		/// </summary>
		/// <param name="strIdIn">user or group name</param>
		/// <param name="bGroup">if true <c>strIdIn</c> refers to a group, otherwise to a user</param>
		/// <returns></returns>
		public bool MatchesPrincipal(string strIdIn, bool bGroup)
		{
			// Equal group-flag,  equal name?

			return
				bGroup == this.IsGroup
				&& (strIdIn is null ? IsWildcard() : strIdIn.Equals(Principal, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Test whether the two parts of an ACE's principal match, treating a rule without a name as matching everyone.
		/// </summary>
		/// <param name="strIdIn">User *or* group name</param>
		/// <param name="bGroup">Indicates whether <c>strIdIn</c> is the name of a group</param>
		/// <returns></returns>
		public bool MatchesPrincipalOrWildcard(string strIdIn, bool bGroup)
		{
			// A wildcard rule matches any name of the same kind, including null.
			return
				bGroup == this.IsGroup
				&& (IsWildcard() || (!(strIdIn is null) && strIdIn.Equals(Principal, StringComparison.OrdinalIgnoreCase)));
		}

		// ------------------------------------------------------

		/// <summary>
		/// Test a ACE for matching a given subject (user name or group names)
		/// </summary>
		/// <param name="myUsers"></param>
		/// <returns></returns>
		public bool AppliesTo(AccessSubject myUsers)
		{
			return
				IsGroup
				? myUsers.Groups != null && myUsers.GroupSet.Contains(Principal.ToLower())
				: IsWildcard() || Principal.Equals(myUsers.Id, StringComparison.OrdinalIgnoreCase);
		}
	}

	// --------------------------------------------------------------

	/// <summary>
	/// ACL
	/// </summary>
	public class AccessRuleSet
	{
		private int m_hashCode;

		public readonly AccessRule[] Rules;

		// ------------------------------------------------------

		/// <summary>
		/// Construct a rule set from its compact string representation "a:u:name:r|d:g:group:w".
		/// </summary>
		/// <param name="strAcl"></param>
		/// <param name="acl"></param>
		/// <returns></returns>
		public static bool TryParseRules(string strAcl, out AccessRuleSet acl)
		{
			List<AccessRule> items = new List<AccessRule>();

			// A null or empty string gives an empty set; a single unparsable rule fails the whole
			// string.
			if (!string.IsNullOrEmpty(strAcl))
			{
				foreach (string strAce in strAcl.Split('|'))
				{
					if (!AccessRule.TryParseRule(strAce, out var ace))
					{
						acl = null;
						return false;
					}

					items.Add(ace);
				}
			}

			acl = new AccessRuleSet(items, false);
			return true;
		}

		// ------------------------------------------------------

		/// <summary>
		/// Construct an ACL from the child elements of an XML element.
		/// </summary>
		/// <param name="xml"></param>
		/// <param name="acl">null if no ACE was found</param>
		/// <returns></returns>
		public static bool TryReadRules(XmlElement xml, out AccessRuleSet acl)
		{
			List<AccessRule> items = new List<AccessRule>();

			foreach (XmlNode node in xml.ChildNodes)
			{
				// skip non-elements and any bogus elements, e.g. element comments
				if (!(node is XmlElement element) || !AccessRule.ParseAllowDeny(element.Name, out var bDeny))
					continue;

				// A missing privs attribute reads as empty and parses to None, so the rule is
				// dropped by the set constructor.
				var privs = element.GetAttribute("privs");

				var bDescendentInherit = true;
				var bInherit = true;

				if (element.HasAttribute("inherit"))
					AccessRule.ParseInheritFlags(element.GetAttribute("inherit").ToLower(), out bDescendentInherit, out bInherit);

				// An id attribute wins over group. A present but empty id yields a user wildcard,
				// while an empty group attribute skips the element.
				if (element.HasAttribute("id"))
				{
					items.Add(new AccessRule(element.GetAttribute("id"), false, privs, bDeny, bInherit, bDescendentInherit));
				}
				else if (element.HasAttribute("group") && !string.IsNullOrEmpty(element.GetAttribute("group")))
				{
					items.Add(new AccessRule(element.GetAttribute("group"), true, privs, bDeny, bInherit, bDescendentInherit));
				}
			}

			// Counts rules before the constructor filters them, so a non-null set with no rules
			// can still be returned.
			if (items.Count == 0)
			{
				acl = null;
				return true;
			}

			acl = new AccessRuleSet(items.ToArray(), false);
			return true;
		}

		// ------------------------------------------------------

		/// <summary>
		/// Construct an ACL from an XML specification.
		/// </summary>
		/// <param name="xml"></param>
		/// <param name="acl">null if no ACE was found</param>
		/// <returns></returns>
		public static bool TryReadRulesFromReader(XmlReader xml, out AccessRuleSet acl)
		{
			List<AccessRule> items = new List<AccessRule>();

			// The reader must be on the container element; on return it has moved to the node
			// after that element's end.
			if (xml.NodeType != XmlNodeType.Element)
				throw new ArgumentException("XmlReader not positioned on an Element");

			// "xml" is positioned on the parent node (container for ACE's, if any)
			if (!xml.IsEmptyElement)
			{
				var iChild = xml.Depth + 1;

				xml.Read();

				while (true)
				{
					if (xml.NodeType == XmlNodeType.EndElement)
						break;

					// Skip always lands on the next sibling, so every node examined is a direct
					// child of the container.
					Trace.Assert(xml.Depth == iChild);

					if (xml.NodeType != XmlNodeType.Element)
					{
						xml.Read();
						continue;
					}

					// skip any bogus elements, e.g. element comments
					//
					if (AccessRule.ParseAllowDeny(xml.Name, out var bDeny))
					{
						var privs = xml.GetAttribute("privs");

						var bDescendentInherit = true;
						var bInherit = true;

						// optional
						var value = xml.GetAttribute("inherit");

						if (value != null)
							AccessRule.ParseInheritFlags(value.ToLower(), out bDescendentInherit, out bInherit);

						value = xml.GetAttribute("id");

						if (value != null)
						{
							items.Add(new AccessRule(value, false, privs, bDeny, bInherit, bDescendentInherit));
						}
						else
						{
							value = xml.GetAttribute("group");

							if (!string.IsNullOrEmpty(value))
							{
								items.Add(new AccessRule(value, true, privs, bDeny, bInherit, bDescendentInherit));
							}
						}
					}

					// Skip moves past the whole child element, including any nested content,
					// whether or not it was a rule.
					xml.Skip();
				}
			}

			// we have either EmptyElement or exhausted the inner ace elements
			// advance to the node below the parent (could be any element)
			xml.Read();

			if (items.Count == 0)
			{
				acl = null;
				return true;
			}

			acl = new AccessRuleSet(items.ToArray(), false);
			return true;
		}

		// ------------------------------------------------------

		public void WriteRules(XmlWriter xml)
		{
			foreach (AccessRule ace in Rules)
			{
				xml.WriteStartElement(ace.IsDeny ? "deny" : "allow");
				// A user wildcard still gets an id attribute so reading yields a user rule; a
				// group rule without a name writes none.
				if (!(ace.IsGroup && ace.Principal == null))
				{
					xml.WriteAttributeString(ace.IsGroup ? "group" : "id", ace.Principal);
				}
				xml.WriteAttributeString("privs", AccessRule.PrivilegeNameOf(ace.Privileges));
				// The inherit attribute is written only when it differs from the default of both
				// flags set, which the readers assume when it is absent.
				if (!ace.Inherits || !ace.InheritsAll)
				{
					xml.WriteAttributeString("inherit", ace.Inherits ? (ace.InheritsAll ? "" : "t") : "n");
				}
				xml.WriteEndElement();
			}
		}

		// ------------------------------------------------------

		/// <summary>
		/// Compare the ACL with the ACE elements below an XML element and rewrite them if they differ.
		/// </summary>
		/// <param name="xml"></param>
		/// <returns>true if the XML element was updated to reflect this ACL instance</returns>
		public bool SyncXml(XmlElement xml)
		{
			var i = 0;
			var bChange = false;

			foreach (XmlNode node in xml.ChildNodes)
			{
				// skip bogus (non-ACE) elements, e.g. element comment
				//
				if (!(node is XmlElement actualNode) || !AccessRule.ParseAllowDeny(node.Name, out var bDenyxml) || !actualNode.HasAttribute("privs"))
				{
					// skip to the next subelement
					continue;
				}

				string id;

				var bGroupxml = false;

				if (actualNode.HasAttribute("id"))
				{
					var buffer = actualNode.GetAttribute("id");
					id = string.IsNullOrEmpty(buffer) ? null : buffer;
				}
				else
				{
					var buffer = actualNode.GetAttribute("group");

					if (!actualNode.HasAttribute("group") || string.IsNullOrEmpty(buffer))
					{
						// skip to the next subelement;  no name
						continue;
					}

					id = buffer;
					bGroupxml = true;
				}

				var accessxml = AccessRule.ParsePrivileges(actualNode.GetAttribute("privs"));

				var bInheritsxml = true;
				var bInheritsAllxml = true;

				if (actualNode.HasAttribute("inherit"))
					AccessRule.ParseInheritFlags(actualNode.GetAttribute("inherit").ToLower(), out bInheritsxml, out bInheritsAllxml);

				// More rule elements in the document than rules in this set forces a rewrite.
				if (Rules.Length <= i)
				{
					bChange = true;
					break;
				}

				var expected = Rules[i++];

				// MatchesPrincipal compares names case-insensitively, so a difference only in case
				// does not cause a rewrite.
				if (expected.IsDeny != bDenyxml || expected.Privileges != accessxml || !expected.MatchesPrincipal(id, bGroupxml)
					|| expected.Inherits != bInheritsxml || expected.InheritsAll != bInheritsAllxml)
				{
					bChange = true;
					break;
				}
			}

			// Fewer rule elements than rules also forces a rewrite.
			if (i != Rules.Length)
			{
				bChange = true;
			}

			if (bChange)
			{
				//  remove all content of the serialized xml
				xml.RemoveAll();

				//  insert all <allow/deny> from this ACL instance
				foreach (AccessRule ace in Rules)
				{
					XmlElement xmlACE = xml.OwnerDocument.CreateElement(ace.IsDeny ? "deny" : "allow");

					if (!ace.IsGroup || ace.Principal != null)
						xmlACE.SetAttribute(ace.IsGroup ? "group" : "id", ace.Principal);

					xmlACE.SetAttribute("privs", AccessRule.PrivilegeNameOf(ace.Privileges));

					if (!ace.Inherits || !ace.InheritsAll)
						xmlACE.SetAttribute("inherit", ace.Inherits ? (ace.InheritsAll ? "" : "t") : "n");

					xml.AppendChild(xmlACE);
				}
			}

			// true == updated, otherwise false
			return bChange;
		}

		// ------------------------------------------------------

		public static void LoadRulesFromXml(XmlElement xml, IConfigProvider provider)
		{
			// The element is only parsed when the provider has no settings yet. TryReadRules also
			// succeeds with a null set when no rule elements exist.
			if (provider.GetSettings() == null && TryReadRules(xml, out var acl))
				provider.SetSettings(acl);
		}

		// ------------------------------------------------------

		public static void LoadRulesFromReader(XmlReader xml, IConfigProvider provider)
		{
			// The reader is parsed before the provider is checked because parsing is what advances
			// the reader past the element; checking first could leave it positioned on the rule
			// container.
			if (TryReadRulesFromReader(xml, out var acl) && provider.GetSettings() == null)
				provider.SetSettings(acl);
		}

		// ------------------------------------------------------

		/// <summary>
		/// Test if the ACL has an ACE relating to a given principal and return it.
		/// </summary>
		/// <param name="strId">The name of the principal, usually a (group) name like
		/// <see cref="AccessRule.Principal"/> or a user name.</param>
		/// <param name="bGroup">Indicates whether <paramref name="strId"/> refers to a group.</param>
		/// <param name="items">An array of ACE's to be examined for a match.</param>
		/// <returns>Reference to ACE that matches the parameters;  null of no such ACE exists.</returns>
		public static AccessRule FindMatchingRule(string strId, bool bGroup, IEnumerable<AccessRule> items)
		{
			// The first matching rule in set order is returned, so an earlier wildcard hides a
			// later named rule of the same kind.
			foreach (var item in items)
				if (item.MatchesPrincipalOrWildcard(strId, bGroup))
					return item;

			return null;
		}

		// ------------------------------------------------------

		public AccessRule FindRule(string strId, bool bGroup) 
		{ 
			return FindMatchingRule(strId, bGroup, Rules);
		}

		// ------------------------------------------------------

		public override int GetHashCode()
		{
			int code = 0;

			if (Rules != null)
			{
				foreach (AccessRule ace in Rules)
				{
					// Order-dependent and wraps on overflow; equal sets have equal rule order, so
					// they hash alike.
					code = (code << 1) + ace.GetHashCode();
				}
			}

			return code;
		}

		// ------------------------------------------------------

		/// <summary>
		/// sorted (otherwise not deterministic), deny before allow
		/// </summary>
		/// <param name="items"></param>
		public AccessRuleSet(IEnumerable<AccessRule> items, bool isLocalSubscriptionAcl = true)
		{
			int code = 0;

			if (items is null)
			{
				Rules = new AccessRule[0];
			}
			else
			{
				var acl = new List<AccessRule>();

				// Deny rules are placed before allow rules, each group in input order, because the
				// Collect methods let the first matching rule decide each bit. Parsed sets pass
				// false and keep document order. Rules failing IsWellFormed are dropped in both
				// cases.
				if (isLocalSubscriptionAcl)
				{
					// deny, have to come first
					foreach (AccessRule ace in items)
					{
						if (ace.IsDeny && ace.IsWellFormed())
						{
							acl.Add(ace);
						}
					}

					// then all allow
					foreach (AccessRule ace in items)
					{
						if (!ace.IsDeny && ace.IsWellFormed())
						{
							acl.Add(ace);
						}
					}
				}
				else
				{
					// keep serialization order
					foreach (AccessRule ace in items)
					{
						if (ace.IsWellFormed())
						{
							acl.Add(ace);
						}
					}
				}

				Rules = acl.ToArray();
			}

			foreach (AccessRule ace in Rules)
			{
				// Order-independent sum, used in Equals only as a quick mismatch check.
				code += ace.GetHashCode();
			}

			m_hashCode = code;
		}

		// ------------------------------------------------------

		public override bool Equals(object obj)
		{
			AccessRuleSet acl = obj as AccessRuleSet;

			if (acl != null && acl.m_hashCode == m_hashCode &&
				acl.Rules != null &&
				Rules != null &&
				acl.Rules.Length == Rules.Length)
			{
				for (int i = 0; i < Rules.Length; ++i)
				{
					if ((Rules[i] == null) && (acl.Rules[i] == null))
						continue;

					if ((Rules[i] == null) || !Rules[i].Equals(acl.Rules[i]))
						return false;
				}

				return true;
			}

			return false;
		}

		// ------------------------------------------------------

		public override string ToString()
		{
			string buffer = "";

			bool first = true;

			foreach (AccessRule ace in Rules)
			{
				if (!first)
					buffer += "|";
				
				buffer += ace.ToString();
				first = false;
			}

			return buffer;
		}

		// ------------------------------------------------------

		#region "Top-level ACL-check precedence"

		/// <summary>
		/// Examine an <see cref="AccessRuleSet"/>'s enumerated ACEs for matches in principal
		/// (user name, groups[]),  accumulate privileges from them.
		/// </summary>
		/// <param name="me">The user/groups tuple to match against.</param>
		/// <param name="bIsPropagatingACE">If <b>false</b>, accepts <see cref="AccessRule"/> in the
		/// ACE with <see cref="AccessRule.InheritsAll"/> flag, otherwise <see cref="AccessRule.Inherits"/> flag.</param>
		/// <param name="grantedAccess">References the accumulated granted privileges collected to date.</param>
		/// <param name="remainingUngrantedPrivileges">References the accumulated yet-needed privileges collected to date.</param>
		/// <returns><b>true</b> indicates that all requested privileges have been collected,
		/// <b>false</b> that at least some privileges remained ungranted</returns>
		public bool CollectGrantedPrivileges(AccessSubject me, bool bIsPropagatingACE, ref Permissions grantedAccess, ref Permissions remainingUngrantedPrivileges)
		{
			foreach (var ace in Rules)
			{
				// Only bits still undecided count; a rule whose bits were all settled by earlier
				// rules is skipped.
				Permissions access = ace.Privileges & remainingUngrantedPrivileges;

				// skip unless inherit* flag and privilege is set
				if ((bIsPropagatingACE ? ace.Inherits : ace.InheritsAll) && access != 0
				// and unless ace is for this user (or a group that this user belongs to)
				&& ace.AppliesTo(me))
				{
					if (!ace.IsDeny)
						grantedAccess |= access;

					// Bits are cleared whether the rule allows or denies, so the first matching
					// rule decides each bit and later rules cannot change it. With remaining =
					// View|Modify, a deny for Modify followed by an allow for Modify leaves Modify
					// ungranted.
					remainingUngrantedPrivileges &= ~access;

					// Returning true means every requested bit was decided by some rule, not that
					// all were granted; a bit settled by a deny is removed from the remaining mask
					// without entering grantedAccess.
					if (remainingUngrantedPrivileges == Permissions.None)
						// all requested privileges have been collected;  exit w/o continue ACL loop
						return true;
				}
			}

			// not all requested privileges could be collected
			return false;
		}

		// ------------------------------------------------------

		// overload for iteration with two accumulations, one simple, one propagating
		//
		public bool CollectPrivileges(AccessSubject me, 
			ref Permissions grantedAccess, ref Permissions remainingUngrantedPrivileges,
			ref Permissions grantedPropagationAccess, ref Permissions remainingUngrantedPropagationPrivileges)
		{
			foreach (AccessRule ace in Rules)
			{
				Permissions access  = ace.Privileges & remainingUngrantedPrivileges;
				Permissions propagatingAccess = ace.Privileges & remainingUngrantedPropagationPrivileges;

				// a skip unless inherit* flag and privilege is set
				if ((!(ace.InheritsAll && (access != 0) || ace.Inherits && (propagatingAccess != 0)))
				    // b and unless ace is for this user (or a group that this user belongs to)
				    || !ace.AppliesTo(me))
				{
					continue;
				}

				//  InheritsAll (non-propagating) -->  accumulate privileges (for access to this document, itself)
				if (ace.InheritsAll)
				{
					if (!ace.IsDeny) grantedAccess |= access;
					remainingUngrantedPrivileges &= ~access;
				}
				//  Inherits, (propagating access)
				if (ace.Inherits)
				{
					if (!ace.IsDeny) grantedPropagationAccess |= propagatingAccess;
					remainingUngrantedPropagationPrivileges &= ~propagatingAccess;
				}

				// all requested privileges have been collected
				if (remainingUngrantedPropagationPrivileges == Permissions.None && remainingUngrantedPrivileges == Permissions.None)
					return true;
			}

			return false;
		}

		#endregion
	}

	#region "Everyone"
	// --------------------------------------------------------------

	public class AccessSubject
	{
		public readonly string Id;
		public readonly string[] Groups;

		// hashed group names
		public readonly HashSet<string> GroupSet;
		
		// ------------------------------------------------------

		public AccessSubject(string id, IEnumerable<string> groupNames)
		{
			if (id is null)
				throw new ArgumentNullException(nameof(id));

			// The id is stored lowercased; AppliesTo compares it case-insensitively anyway.
			Id = id.ToLower();

			if (groupNames != null && groupNames.Any())
			{
				var list = new List<string>();
				var set = new HashSet<string>();
				
				foreach (var g in groupNames)
				{
					if (!string.IsNullOrEmpty(g))
					{
						// Duplicates are detected case-insensitively; the first spelling is kept
						// in Groups while GroupSet holds the lowercase form.
						if (set.Add(g.ToLower()))
							list.Add(g);
					}
				}

				//  Do not store empty list/set
				if (set.Count > 0)
				{
					//  Store non-empty list/set

					this.Groups = list.ToArray();
					this.GroupSet = set;
				}
			}
		}

		// ------------------------------------------------------

		public override string ToString()
		{
			return Id;
		}

		// ------------------------------------------------------

		/// <summary>
		/// Parse command-line arguments dealing with the client's principal identification.
		/// </summary>
		/// <param name="str"></param>
		/// <param name="name">Username, stripped of any group-type prefix, if any.</param>
		/// <param name="isgroup">True if the input parameter used a group-type prefix.</param>
		/// <returns></returns>
		public static bool TryParseGroupSpec(string str, out string name, out bool isgroup)
		{
			// Splits at the first colon only, so "g:a:b" gives the group name "a:b". A string
			// without a colon is taken whole as a user name, even when empty.
			var tokens = str.Split(new char[] { ':' }, 2);

			//  user
			if (tokens.Length == 1)
			{
				name = str;
				isgroup = false;

				return true;
			}
			else
			{
				//  group
				if (tokens.Length == 2)
				{
					// The prefix is case-sensitive; any other prefix, or "g:" with an empty name,
					// fails.
					switch (tokens[0])
					{
						case "g":
						case "group":
						{
							if (!string.IsNullOrEmpty(tokens[1]))
							{
								name = tokens[1];
								isgroup = true;

								return true;
							}
							break;
						}
					}
				}
			}

			name = null;
			isgroup = false;

			return false;
		}
	}
	#endregion

	#region "Metadata query"
	// --------------------------------------------------------------

	internal class InstanceIdentity
	{
		public static readonly HttpClient Client = new HttpClient();

		// certificates used to verify the signature of the instance identity document
		private static List<string> s_trustRoots = new List<string>()
		{
			"MIIC7TCCAq0CCQCWukjZ5V4aZzAJBgcqhkjOOAQDMFwxCzAJBgNVBAYTAlVTMRkwFwYDVQQIExBXYXNoaW5ndG9uIFN0YXRlMRAwDgYDVQQHEwdTZWF0dGxlMSAwHgYDVQQKExdBbWF6b24gV2ViIFNlcnZpY2VzIExMQzAeFw0xMjAxMDUxMjU2MTJaFw0zODAxMDUxMjU2MTJaMFwxCzAJBgNVBAYTAlVTMRkwFwYDVQQIExBXYXNoaW5ndG9uIFN0YXRlMRAwDgYDVQQHEwdTZWF0dGxlMSAwHgYDVQQKExdBbWF6b24gV2ViIFNlcnZpY2VzIExMQzCCAbcwggEsBgcqhkjOOAQBMIIBHwKBgQCjkvcS2bb1VQ4yt/5eih5OO6kK/n1Lzllr7D8ZwtQP8fOEpp5E2ng+D6Ud1Z1gYipr58Kj3nssSNpI6bX3VyIQzK7wLclnd/YozqNNmgIyZecN7EglK9ITHJLP+x8FtUpt3QbyYXJdmVMegN6PhviYt5JH/nYl4hh3Pa1HJdskgQIVALVJ3ER11+Ko4tP6nwvHwh6+ERYRAoGBAI1jk+tkqMVHuAFcvAGKocTgsjJem6/5qomzJuKDmbJNu9Qxw3rAotXau8Qe+MBcJl/Uhhy1KHVpCGl9fueQ2s6IL0CaO/buycU1CiYQk40KNHCcHfNiZbdlx1E9rpUp7bnFlRa2v1ntMX3caRVDdbtPEWmdxSCYsYFDk4mZrOLBA4GEAAKBgEbmeve5f8LIE/GfMNmP9CM5eovQOGx5ho8WqD+aTebs+k2tn92BBPqeZqpWRa5P/+jrdKml1qx4llHWMXrs3IgIb6+hUIB+S8dz8/mmO0bpr76RoZVCXYab2CZedFut7qc3WUH9+EUAH5mwvSeDCOUMYQR7R9LINYwouHIziqQYMAkGByqGSM44BAMDLwAwLAIUWXBlk40xTwSw7HX32MxXYruse9ACFBNGmdX2ZBrVNGrN9N2f6ROk0k9K",
			"MIIC7zCCAq4CCQCO7MJe5Y3VLjAJBgcqhkjOOAQDMFwxCzAJBgNVBAYTAlVTMRkwFwYDVQQIExBXYXNoaW5ndG9uIFN0YXRlMRAwDgYDVQQHEwdTZWF0dGxlMSAwHgYDVQQKExdBbWF6b24gV2ViIFNlcnZpY2VzIExMQzAeFw0xOTAyMDMwMjIxMjFaFw00NTAyMDMwMjIxMjFaMFwxCzAJBgNVBAYTAlVTMRkwFwYDVQQIExBXYXNoaW5ndG9uIFN0YXRlMRAwDgYDVQQHEwdTZWF0dGxlMSAwHgYDVQQKExdBbWF6b24gV2ViIFNlcnZpY2VzIExMQzCCAbgwggEsBgcqhkjOOAQBMIIBHwKBgQDvQ9RzVvf4MAwGbqfXblCvCoVb9957OkLGn/04CowHXJ+vTBR7eyIa6AoXltsQXBOmrJswToFKKxT4gbuwjK7s9QQX4CmTRWcEgO2RXtZSVjOhsUQMh+yf7Ht4OVL97LWnNfGsX2cwjcRWHYgI7lvnuBNBzLQHdSEwMNq0Bk76PwIVAMan6XIEEPnwr4e6u/RNnWBGKd9FAoGBAOCGeSNmxpW4QFu4pIlAykm6EnTZKKHT87gdXkAkfoC5fAfOxxhnE2HezZHp9Ap2tMV58bWNvoPHvoKCQqwfm+OUBlAxC/3vqoVkKL2mG1KgUH9+hrtpMTkwO3RREnKe7I5Ox9qDimJpOihrL4I0dYvy9xUOoz+DzFAW8+ylWVYpA4GFAAKBgQDbnBAKSxWr9QHY6Dt+EFdGz6lAZLedeBKpaP53Z1DTO34J0C55YbJTwBTFGqPtOLxnUVDlGiD6GbmC80f3jvogPR1mSmGsydbNbZnbUEVWrRhe+y5zJ3g9qs/DWmDW0deEFvkhWVnLJkFJ9pdOu/ibRPH1lE2nz6pK7GbOQtLyHTAJBgcqhkjOOAQDAzAAMC0CFQCoJlwGtJQCcLoM4p/jtVFOj26xbgIUUS4pDKyHaG/eaygLTtFpFJqzWHc=",
			"MIIC7jCCAq4CCQCVWIgSmP8RhTAJBgcqhkjOOAQDMFwxCzAJBgNVBAYTAlVTMRkwFwYDVQQIExBXYXNoaW5ndG9uIFN0YXRlMRAwDgYDVQQHEwdTZWF0dGxlMSAwHgYDVQQKExdBbWF6b24gV2ViIFNlcnZpY2VzIExMQzAeFw0xOTAyMDUxMzA2MjFaFw00NTAyMDUxMzA2MjFaMFwxCzAJBgNVBAYTAlVTMRkwFwYDVQQIExBXYXNoaW5ndG9uIFN0YXRlMRAwDgYDVQQHEwdTZWF0dGxlMSAwHgYDVQQKExdBbWF6b24gV2ViIFNlcnZpY2VzIExMQzCCAbgwggEsBgcqhkjOOAQBMIIBHwKBgQDcwojQfgWdV1QliO0B8n6cLZ38VE7ZmrjZ9OQV//Gst6S1h7euhC23YppKXi1zovefSDwFU54zi3/oJ++qPHlP1WGL8IZ34BUgRTtG4TVolvp0smjkMvyRu5hIdKtzjV93Ccx15gVgyk+o1IEGfZ2Kbw/Dd8JfoPS7KaSCmJKxXQIVAIZbIaDFRGa2qcMkW2HWASyNDl7bAoGBANtzIdhfMq+l2I5iofY2oj3HI21Kj3LtZrWEg3W+/4rVhL3lTm0Nne1rl9yGujrjQwy5Zp9V4A/w9w2O10Lx4K6hj34Eefy/aQnZwNdNhv/FQP7Az0fju+Yl6L13OOHQrL0zQ+9cF7zEosekEnBQx3v6psNknKgD3Shgx+GO/LpCA4GFAAKBgQCVS7m77nuNAlZ8wvUqcooxXMPkxJFl54NxAsAul9KP9KN4svm0O3Zrb7t2FOtXRM8zU3TqMpryq1o5mpMPsZDg6RXo9BF7Hn0DoZ6PJTamkFA6md+NyTJWJKvXC7iJ8fGDBJqTciUHuCKr12AztQ8bFWsrTgTzPE3p6U5ckcgV1TAJBgcqhkjOOAQDAy8AMCwCFB2NZGWm5EDl86ayV3c1PEDukgQIAhQow38rQkN/VwHVeSW9DqEshXHjuQ=="
		};

		private bool _bQueryOnce;
		private Dictionary<string, object> _myInstanceInfo;

		// ------------------------------------------------------

		private byte[] Get()
		{
			try
			{
				var task = Client.GetStringAsync("http://169.254.169.254/latest/dynamic/instance-identity/pkcs7");

				// Any failure, including a non-success response, is swallowed and reported as
				// null.
				task.Wait(5000);

				var buffer = task.Result;

				var builder = new StringBuilder();

				// The armor lines are dropped and the remaining lines joined before Base64
				// decoding.
				foreach (var line in buffer.Split(new char[] { '\n' }) )
				{
					if (!line.Equals("-----BEGIN PKCS7-----") 
					 && !line.Equals("-----END PKCS7-----"))
						builder.Append(line);
				}

				return Convert.FromBase64String(builder.ToString());
			}
			catch
			{}

			return null;
		}

		// ------------------------------------------------------

		private string GetInstanceInfo()
		{
			var drivers_manual = Get();

			if (drivers_manual == null)
				return null;

			var signedCms = new SignedCms();

			try
			{
				signedCms.Decode(drivers_manual);
			}
			catch (CryptographicException)
			{
				return null;
			}

			// The identity text must be embedded in the signed message; a detached signature
			// carries no content to read.
			if (signedCms.Detached)
				return null;

			var verified = false;

			foreach (var cert in s_trustRoots)
			{
				X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(cert));

				try
				{
					// With verifySignatureOnly true, only the signature is checked against each
					// listed certificate, with no chain building; the first certificate that
					// verifies is accepted.
					signedCms.CheckSignature(new X509Certificate2Collection(certificate), true);
					verified = true;
					break;
				}
				catch (CryptographicException)
				{
				}
			}

			if (!verified)
				return null;

			return Encoding.UTF8.GetString(signedCms.ContentInfo.Content);
		}

		// ------------------------------------------------------

		public string InstanceId
		{
			get
			{
				if (!_bQueryOnce)
					LoadInstanceInfo();

				if (_myInstanceInfo != null
				&& _myInstanceInfo.TryGetValue("instanceId", out var value)
				&& value != null)
				{
					return value.ToString();
				}

				return "";
			}
		}

		// ------------------------------------------------------

		private void LoadInstanceInfo()
		{
			var buffer = GetInstanceInfo();

			// Set even when the query fails, so a failed lookup is not retried and the properties
			// keep returning an empty string.
			_bQueryOnce = true;

			if (string.IsNullOrEmpty(buffer))
				return;

			_myInstanceInfo = JsonConvert.DeserializeObject<Dictionary<string, object>>(buffer);
		}

		// ------------------------------------------------------

		public string MarketplaceProductCodes
		{
			get
			{
				if (!_bQueryOnce)
					LoadInstanceInfo();

				if (_myInstanceInfo != null
				&& _myInstanceInfo.TryGetValue("marketplaceProductCodes", out var value)
				&& value != null)
				{
					// A JSON array value comes back as its JSON text rather than a joined list.
					return value.ToString();
				}

				return "";
			}
		}
	}
	#endregion
}
