/*
 * Immutable access control entry (ACE) pairing an account or group id with a set of privileges, an
 * allow or deny action and inherit flags. It parses and prints a colon-separated text form and
 * parses the parts it shares with the XML readers. It answers whether the entry applies to a given
 * id or to an AccountRecord. A null id stands for the "Everyone" account. Equality and hashing
 * compare every field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaLio
{
	public class AclAceRecord
	{
		/// <summary>
		/// Null means "Everyone". The constructor turns an empty string into null, so "" never
		/// reaches here.
		/// </summary>
		public readonly string id;
		public readonly AclPrivilege privs;
		/// <summary>
		/// apply_self makes the entry govern the object it sits on. inherit makes it govern
		/// children of that object. ParseInheritMode always sets at least one of them.
		/// </summary>
		public readonly bool group, deny, apply_self, inherit;
		/// <summary>
		/// is this ace valid (not an empty entry and not null)?
		/// </summary>
		public bool IsValid
		{
			get
			{
				// A group entry needs a real id, while a user entry with a null id is the Everyone
				// entry. The entry must also reach the object or its children and grant or deny at
				// least one privilege. AclRecord drops entries that fail this.
				return (!string.IsNullOrEmpty(id) || !group) && (apply_self || inherit) && (privs != AclPrivilege.None);
			}
		}
		/// <summary>
		/// is this ace for the user named "Everyone"?
		/// </summary>
		public bool IsEveryone
		{
			get
			{
				return id == null;
			}
		}
		/// <summary>
		/// Computed once in the constructor, which is possible because every field it depends on is
		/// readonly.
		/// </summary>
		private int _hashcode;

		public AclAceRecord(string id, bool group, AclPrivilege privs, bool deny, bool apply_self, bool inherit)
		{
			this.id = string.IsNullOrEmpty(id) ? null : id;
			this.group = group;
			this.privs = privs;
			this.deny = deny;
			this.apply_self = apply_self;
			this.inherit = inherit;
			// Must run after all fields are assigned, because CalculateHash reads them.
			_hashcode = CalculateHash();
		}
		public AclAceRecord(string id, bool group, string privs, bool deny, bool apply_self, bool inherit) :
				this(id, group, GetPrivileges(privs), deny, apply_self, inherit)
		{
		}
		public override bool Equals(object obj)
		{
			// Ids are compared with != here, which is ordinal and case-sensitive, unlike IsId and
			// AppliesTo.
			AclAceRecord r = obj as AclAceRecord;
			if(r == null || r.id != id || r.privs != privs ||
					!(r.group == group && r.deny == deny && r.apply_self == apply_self && r.inherit == inherit))
				return false;
			return true;
		}
		public override int GetHashCode()
		{
			return _hashcode;
		}
		private int CalculateHash()
		{
			// The hash sums the id's hash, the numeric privilege bits and a distinct constant for
			// each true flag.
			return (id == null ? 0 : id.GetHashCode()) + ((int)privs) + (group ? 0x1092 : 0) + (deny ? 0xD10 : 0) + (apply_self ? 0x19FE : 0) + (inherit ? 0x54C : 0);
		}
		
		public static bool TryParseAction(string action, out bool deny)
		{
			// Matching is case-insensitive. For example, "DENY" and "D" both set deny to true. Any
			// other word returns false with deny set to false.
			switch(action.ToLower())
			{
				case "allow":
				case "a":
					deny = false;
					return true;
				case "deny":
				case "d":
					deny = true;
					return true;
			}
			deny = false;
			return false;
		}
		public static void ParseInheritMode(string mode, out bool inherit, out bool applyself)
		{
			switch(mode.ToLower())
			{
				case "inherit":
				case "yes":
				case "y":
				case "i":
				// An empty mode is treated like "inherit", so a present but blank inherit
				// attribute keeps both flags on.
				case "":
					inherit = true;
					applyself = true;
					break;
				case "subtreeonly":
				case "t":
					inherit = true;
					applyself = false;
					break;
				// For example, "n" or "no" lands here, and the entry then applies only to the
				// object itself.
				default: // this includes unknown values
					inherit = false;
					applyself = true;
					break;
			}
		}
		/// <summary>
		/// must be called only with non-null strings; unknown privileges are ignored
		/// </summary>
		public static AclPrivilege GetPrivileges(string privstr)
		{
			AclPrivilege priv = AclPrivilege.None;
			// For example, "r,W" becomes Read|Write. Because the flags are OR-ed, duplicates such
			// as "r,read" are harmless.
			foreach(string str in privstr.ToLower().Split(','))
			{
				switch(str)
				{
				    case "read":			case "r":	priv |= AclPrivilege.Read; break;
				    case "readsensitive":	case "s":	priv |= AclPrivilege.ReadSensitive; break;
				    case "control":			case "c":	priv |= AclPrivilege.Control; break;
				    case "edit":			case "e":	priv |= AclPrivilege.Edit; break;
				    case "write":			case "w":	priv |= AclPrivilege.Write; break;
				    case "full":			case "f":	priv |= AclPrivilege.All; break;
				}
			}
			return priv;
		}
		public static bool TryParsePrivileges(string privstr, out AclPrivilege priv_out)
		{
			AclPrivilege priv = AclPrivilege.None;
			foreach(string str in privstr.ToLower().Split(','))
			{
				switch(str)
				{
				    case "read":			case "r":	priv |= AclPrivilege.Read; break;
				    case "readsensitive":	case "s":	priv |= AclPrivilege.ReadSensitive; break;
				    case "control":			case "c":	priv |= AclPrivilege.Control; break;
				    case "edit":			case "e":	priv |= AclPrivilege.Edit; break;
				    case "write":			case "w":	priv |= AclPrivilege.Write; break;
				    case "full":			case "f":	priv |= AclPrivilege.All; break;
					// Unlike GetPrivileges, one unknown token rejects the whole string, and an
					// empty string also fails because Split yields a single empty token.
					default:
						priv_out = AclPrivilege.None;
						return false;
				}
			}
			priv_out = priv;
			return true;
		}
		private static void CheckAddPrivilegeString(AclPrivilege priv, string str, List<string> privstr, ref AclPrivilege val)
		{
			// A privilege is emitted only when all of its bits remain, and those bits are then
			// cleared so later checks cannot emit them again.
			if((val & priv) == priv)
			{
				privstr.Add(str);
				val &= ~priv;
			}
		}
		private static string GeneratePrivilegeString(AclPrivilege privs)
		{
			List<string> privstr = new List<string>();
			// All is tested first, so a value holding every bit of All prints as "f". Only the
			// remaining bits are then named individually.
			CheckAddPrivilegeString(AclPrivilege.All, "f", privstr, ref privs);
			CheckAddPrivilegeString(AclPrivilege.Write, "w", privstr, ref privs);
			CheckAddPrivilegeString(AclPrivilege.Read, "r", privstr, ref privs);
			CheckAddPrivilegeString(AclPrivilege.ReadSensitive, "s", privstr, ref privs);
			CheckAddPrivilegeString(AclPrivilege.Control, "c", privstr, ref privs);
			CheckAddPrivilegeString(AclPrivilege.Edit, "e", privstr, ref privs);
			return string.Join(",", privstr);
		}
		/// <summary>
		///  lookup table, one for each 4-bit privilege combo
		/// </summary>
		private readonly static string[] _priv_strings = new string[16];
		/// <summary>
		/// Fills the 16-entry table once, so PrivilegeString is a plain lookup.
		/// </summary>
		static AclAceRecord()
		{
			for(int i=0;i<=15;i++)
				_priv_strings[i] = GeneratePrivilegeString((AclPrivilege)i);
		}
		public static string PrivilegeString(AclPrivilege privs)
		{
			// Values outside 0..15 have no table entry and print as an empty string.
			return ((int)privs >= 0 && (int)privs <= 15) ? _priv_strings[(int)privs] : "";
		}
		public static bool TryParse(string input, out AclAceRecord result)
		{
			// Expected layout is action:user-or-group:id:privs[:inherit]. For example,
			// "d:g:admins:r,w:t" gives deny, group "admins", Read|Write, and inherit without
			// apply_self.
			string[] strs = input.Split(':');
			// Both the id and the privilege field must be non-empty, and any fields after the
			// fifth are ignored.
			if(strs.Length < 4 || string.IsNullOrEmpty(strs[2]) || string.IsNullOrEmpty(strs[3]))
			{
				result = null;
				return false;
			}
			bool deny, group;
			// defaults for inherit and apply_self... these apply to the legacy string "ug:id:privs"
			bool inherit = true;
			bool applyself = true;
			string id = strs[2];
			if(!TryParseAction(strs[0], out deny))
			{
				result = null;
				return false;
			}
			switch(strs[1].ToLower())
			{
				case "user":		case "u":	group = false; break;
				case "group":		case "g":	group = true;  break;
				default:
					result = null;
					return false;
			}
			if(strs.Length > 4)
				ParseInheritMode(strs[4], out inherit, out applyself);
			// Privileges go through GetPrivileges, so unknown tokens are dropped here rather than
			// rejected.
			result = new AclAceRecord(id, group, strs[3], deny, applyself, inherit);
			return true;
		}
		public override string ToString()
		{
			// Output is the reverse of TryParse. Inheritance adds nothing when both flags are on,
			// ":t" for subtree only and ":n" when inherit is off.
			return string.Format(
					"{0}:{1}:{2}:{3}{4}", 
					deny ? "d" : "a",	group ? "g" : "u",
					id == null ? "" : id,	PrivilegeString(privs),
					inherit ?
							(apply_self ? "" : ":t") : ":n");
		}
		public bool IsId(string id, bool group)
		{
			// Exact identity check: a null id matches only the Everyone entry, whereas AppliesTo
			// lets Everyone match any id.
			if(group != this.group)
				return false;
			// ID of "Everyone" is represented by null
			return id != null ? id.Equals(this.id, StringComparison.OrdinalIgnoreCase) : IsEveryone;
		}
		public bool AppliesTo(string id, bool group)
		{
			// The group flag must match, so a user Everyone entry never applies to a group lookup.
			return group == this.group && (IsEveryone || (id != null && id.Equals(this.id, StringComparison.OrdinalIgnoreCase)));
		}
		/// <summary>
		/// checks if this ACE applies to the user
		/// </summary>
		public bool AppliesTo(AccountRecord user)
		{
			// A user entry matches by id or as Everyone. A group entry matches when the user's
			// lower-cased group set holds the lower-cased id.
			if (!this.group)
				return IsEveryone || id.Equals(user.id, StringComparison.OrdinalIgnoreCase);
			// check group membership
			return user.groups != null && user.groups_lower.Contains(id.ToLower());
		}
	}
}
