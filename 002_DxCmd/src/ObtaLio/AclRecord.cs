/*
 * Ordered list of ACEs that forms an access control list (ACL). It is built from the text form or
 * from XML through an XmlElement or a forward-only XmlReader, written back as XML, and merged into
 * an existing element only when it differs. ApplyPrivileges walks the entries in order and lets
 * the first applying entry decide each privilege bit. Callers can carry the value and mask across
 * several ACLs up an object hierarchy. ParseObjectAcl attaches a parsed list to a
 * PermissionedObject.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Text;
using System.Linq;

namespace ObtaLio
{
	public class AclRecord
	{
		/// <summary>
		/// Holds only entries that passed IsValid. With the default constructor sort, every deny
		/// entry precedes every allow entry.
		/// </summary>
		public readonly AclAceRecord[] access_list;
		
		/// <summary>
		/// Order-independent sum of the entry hashes, used by Equals as a quick reject.
		/// </summary>
		private int     _hashcode;

		public AclRecord(IEnumerable<AclAceRecord> aces, bool sort_deny_first=true)
		{
			if(aces != null)
			{
				List<AclAceRecord> a = new List<AclAceRecord>();
				// Two passes keep the relative order of deny entries and of allow entries, while
				// moving all denies ahead so a deny wins any bit it shares with an allow.
				if(sort_deny_first)
				{
					foreach(AclAceRecord ace in aces)
						if(ace.deny && ace.IsValid)
							a.Add(ace);
					foreach(AclAceRecord ace in aces)
						if(!ace.deny && ace.IsValid)
							a.Add(ace);
				} else {
					foreach(AclAceRecord ace in aces)
						if(ace.IsValid)
							a.Add(ace);
				}
				access_list = a.ToArray();
			} else
				access_list = new AclAceRecord[0];
			int hash = 0;
			foreach(AclAceRecord ace in access_list)
				hash += ace.GetHashCode();
			_hashcode = hash;
		}
		public override bool Equals(object obj)
		{
			AclRecord acl = obj as AclRecord;
			// Differing sums mean differing lists. Matching sums still need the element-by-element
			// check below.
			if(acl == null || acl._hashcode != this._hashcode ||
					(acl.access_list == null && this.access_list != null) ||
					(acl.access_list != null && (this.access_list == null || this.access_list.Length != acl.access_list.Length)))
				return false;
			if(this.access_list != null)
			{
				for(int i=0;i<this.access_list.Length;i++)
				{
					if((this.access_list[i] == null && acl.access_list[i] != null) ||
							(this.access_list[i] != null && !this.access_list[i].Equals(acl.access_list[i])))
						return false;
				}
			}
			return true;
		}
		public override int GetHashCode()
		{
			int hash = 0;
			if(access_list != null)
			{
				// The shift makes this result depend on entry order, unlike the stored _hashcode.
				foreach(AclAceRecord ace in access_list) hash = (hash<<1) + ace.GetHashCode();
			}
			return hash;
		}
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			bool first = true;
			foreach(AclAceRecord ace in access_list)
			{
				if(!first) sb.Append('|');
				sb.Append(ace.ToString());
				first = false;
			}
			return sb.ToString();
		}
		public static bool TryParse(string aclstr, out AclRecord acl)
		{
			List<AclAceRecord> list = new List<AclAceRecord>();
			if(!string.IsNullOrEmpty(aclstr))
			{
				// Entries are separated by '|', and a single unparsable entry makes the whole ACL
				// fail with a null result.
				foreach(string str in aclstr.Split('|'))
				{
					if(!AclAceRecord.TryParse(str, out AclAceRecord ace))
					{
						acl = null;
						return false;
					}
					list.Add(ace);
				}
			}
			// No sort, so the text order is kept. Entries that parse but are not valid are still
			// dropped by the constructor.
			acl = new AclRecord(list, false);
			return true;
		}
		public static bool TryParse(XmlElement elem, out AclRecord acl)
		{
			List<AclAceRecord> list = new List<AclAceRecord>();
			// Only children named allow, a, deny or d (any case) count, and other nodes are
			// silently ignored.
			foreach(XmlNode n in elem.ChildNodes)
			{
				XmlElement e = n as XmlElement;
				if(e != null && AclAceRecord.TryParseAction(e.Name, out bool deny))
				{
					string privs = e.GetAttribute("privs");
					bool apply_self = true, inherit = true;
					if(e.HasAttribute("inherit"))
						AclAceRecord.ParseInheritMode(e.GetAttribute("inherit").ToLower(), out inherit, out apply_self);
					// An id attribute takes precedence over group. An empty id becomes the
					// Everyone entry, while an empty group is skipped.
					if(e.HasAttribute("id"))
						list.Add(new AclAceRecord(e.GetAttribute("id"), false, privs, deny, apply_self, inherit));
					else if(e.HasAttribute("group"))
					{
						string g = e.GetAttribute("group");
						if(!string.IsNullOrEmpty(g))
							list.Add(new AclAceRecord(g, true, privs, deny, apply_self, inherit));
					}
				}
			}
			// if no aces, return null, but return success
			if(list.Count == 0)
			{
				// Success with a null ACL means the element held no usable entries.
				acl = null;
				return true;
			}
			acl = new AclRecord(list.ToArray(), false);
			return true;
		}
		/// <summary>
		/// on error, throws InvalidOperationException (invalid XML), ArgumentException (invalid AclRecord)
		/// </summary>
		public static bool TryParse(XmlReader xr, out AclRecord acl)
		{
			List<AclAceRecord> list = new List<AclAceRecord>();
			if(xr.NodeType != XmlNodeType.Element)
				throw new ArgumentException("XmlReader not positioned on an Element");
			// An empty element has no children to read, so only the final Read below is needed.
			if(!xr.IsEmptyElement)
			{
				int d = xr.Depth + 1;
				// Moves to the first child, which sits at depth d. The loop then steps sibling by
				// sibling until the parent's end tag.
				xr.Read(); // read the first child 
				while(xr.NodeType != XmlNodeType.EndElement)
				{
					Trace.Assert(xr.Depth == d); // this loop is broken if depth != d anywhere around here...
					if(xr.NodeType != XmlNodeType.Element)
					{
						xr.Read();
						continue;
					}
					// here we're positioned on an XmlElement - its contents will also be skipped
					string action = xr.Name;
					if(AclAceRecord.TryParseAction(action, out bool deny))
					{
						string privs = xr.GetAttribute("privs");
						bool apply_self = true, inherit = true;
						string str = xr.GetAttribute("inherit");
						if(str != null)
							AclAceRecord.ParseInheritMode(str.ToLower(), out inherit, out apply_self);
						str = xr.GetAttribute("id");
						if(str != null)
							list.Add(new AclAceRecord(str, false, privs, deny, apply_self, inherit));
						else if((str = xr.GetAttribute("group")) != null)
						{
							if(!string.IsNullOrEmpty(str))
								list.Add(new AclAceRecord(str, true, privs, deny, apply_self, inherit));
						}
					}
					// Moves past the whole child element including its content, leaving the reader
					// on the next sibling or on the parent's end tag.
					xr.Skip();
				}
			}
			// Consumes the end tag, or the empty element itself, so the caller's reader sits just
			// past the ACL element.
			xr.Read();
			// if no aces, return null, but return success
			if(list.Count == 0)
			{
				acl = null;
				return true;
			}
			acl = new AclRecord(list.ToArray(), false);
			return true;
		}
		public void WriteXml(XmlWriter xw)
		{
			foreach(AclAceRecord ace in access_list)
			{
				xw.WriteStartElement(ace.deny ? "deny" : "allow");
				// The Everyone entry is written as an id attribute without text, which the readers
				// turn back into a null id.
				if(!ace.group || !string.IsNullOrEmpty(ace.id))
					xw.WriteAttributeString(ace.group ? "group" : "id", ace.id);
				xw.WriteAttributeString("privs", AclAceRecord.PrivilegeString(ace.privs));
				// Inheritance is written only when it differs from the default of both flags on:
				// "t" for subtree only, "n" for no inheritance.
				if(!ace.inherit || !ace.apply_self)
					xw.WriteAttributeString("inherit", ace.inherit ? (ace.apply_self ? "" : "t") : "n");
				xw.WriteEndElement();
			}
		}
		// updates the elem, or returns false if it was already up-to-date
		public bool MergeToXml(XmlElement elem)
		{
			// nace counts the usable existing children compared so far, and dm is set once any
			// difference is seen.
			int nace = 0;
			bool dm = false;
			foreach(XmlNode n in elem.ChildNodes)
			{
				XmlElement e = n as XmlElement;
				if(e == null || !AclAceRecord.TryParseAction(e.Name, out bool deny) || !e.HasAttribute("privs"))
					continue;
				string id;
				bool group = false;
				if(e.HasAttribute("id"))
				{
					if(string.IsNullOrEmpty(id = e.GetAttribute("id")))
						id = null;
				}
				else if(e.HasAttribute("group"))
				{
					if(string.IsNullOrEmpty(id = e.GetAttribute("group")))
						continue;
					group = true;
				}
				else
					continue;
				AclPrivilege privs = AclAceRecord.GetPrivileges(e.GetAttribute("privs"));
				// More usable children than entries means the element differs.
				if(access_list.Length < ++nace)
				{
					dm = true;
					break;
				}
				AclAceRecord ace = access_list[nace - 1];
				// Only action, privileges and identity are compared, and children are matched to
				// entries by position.
				if(ace.deny != deny || ace.privs != privs || !ace.IsId(id, group))
				{
					dm = true;
					break;
				}
			}
			// true if number of aces changed
			if(nace != access_list.Length)
				dm = true;
			// On any difference the element is rebuilt from scratch in list order.
			if(dm)
			{
				// XmlElement.RemoveAll clears the element's attributes as well as its children.
				elem.RemoveAll();
				foreach(AclAceRecord ace in this.access_list)
				{
					XmlElement e = elem.OwnerDocument.CreateElement(ace.deny ? "deny" : "allow");
					if(!ace.group || !string.IsNullOrEmpty(ace.id))
						e.SetAttribute(ace.group ? "group" : "id", ace.id);
					e.SetAttribute("privs", AclAceRecord.PrivilegeString(ace.privs));
					if(!ace.inherit || !ace.apply_self)
						e.SetAttribute("inherit", ace.inherit ? (ace.apply_self ? "" : "t") : "n");
					elem.AppendChild(e);
				}
			}
			return dm;
		}
		public static void ParseObjectAcl(XmlElement aclelem, PermissionedObject obj)
		{
			// An ACL the object already has is kept, so only the first one parsed is attached.
			if (obj.Acl == null && AclRecord.TryParse(aclelem, out AclRecord acl))
				obj.Acl = acl;
		}
		public static void ParseObjectAcl(XmlReader xr, PermissionedObject obj)
		{
			// The reader is parsed even when the object already has an ACL, so the reader always
			// ends up past the element.
			if(AclRecord.TryParse(xr, out AclRecord acl)) { 
				if(obj.Acl == null)
				    obj.Acl = acl;
			}
		}
		/// <summary>
		/// on entry, value and mask hold a previous set of privileges and their associated mask of modified values
		/// the mask is the bit field of which ACEs have been found so far
		///   if obj.IsChild==true, applies the inherit ACEs
		///   else applies the self ACEs
		/// returns true to indicate a mask-complete state (all privileges have been found) - the caller should exit immediately
		/// </summary>
		public bool ApplyPrivileges(AccountRecord user, bool is_child, ref AclPrivilege value, ref AclPrivilege mask)
		{
			foreach(AclAceRecord ace in access_list)
			{
				// Only bits still in the mask can be decided. For example, with mask Read|Write, a
				// deny Write entry that applies leaves value alone and shrinks mask to Read. A
				// later allow Read|Write entry then adds Read to value, and the mask empties.
				AclPrivilege p = ace.privs & mask;
				if((is_child ? ace.inherit : ace.apply_self) && p != AclPrivilege.None && ace.AppliesTo(user))
				{
					if(!ace.deny) value |= p;
					// A bit leaves the mask as soon as one entry decides it, so later entries and
					// later ACLs cannot change it.
					mask &= ~p;
					if(mask == AclPrivilege.None)
						return true;
				}
			}
			return false;
		}
		/// <summary>
		///  returns true if ACL determination is done and caller should stop looking at the tree, returns false if caller should keep checking hierarchy
		///  modifies obj_value, obj_mask, sub_value, sub_mask in the method signature
		/// </summary>
		public bool ApplyPrivileges(AccountRecord user, ref AclPrivilege obj_value, ref AclPrivilege obj_mask, ref AclPrivilege sub_value, ref AclPrivilege sub_mask)
		{
			foreach(AclAceRecord ace in access_list)
			{
				// One pass settles the object's own privileges through apply_self and the
				// privileges of its children through inherit, each with its own mask.
				AclPrivilege op = ace.privs & obj_mask, sp = ace.privs & sub_mask;

				bool d_op = ace.apply_self && op != AclPrivilege.None;
				bool d_sp = ace.inherit && sp != AclPrivilege.None;
				// An entry counts if it decides a still-open bit for either target.
				if((d_op || d_sp) && ace.AppliesTo(user))
				{
					if(d_op)
					{
						if(!ace.deny)
							obj_value |= op;
						obj_mask &= ~op;
					}
					if(d_sp)
					{
						if(!ace.deny)
							sub_value |= sp;
						sub_mask &= ~sp;
					}
					// stop checking if we've found all privileges
					if(sub_mask == AclPrivilege.None && obj_mask == AclPrivilege.None)
						return true;
				}
			}
			return false;
		}
		public static AclAceRecord FindAce(string id, bool group, IEnumerable<AclAceRecord> aces)
		{
			// Returns the first entry in list order that applies, so an Everyone entry of the same
			// kind matches any id it comes before.
			foreach(AclAceRecord ace in aces)
				if(ace.AppliesTo(id, group))
					return ace;
			return null;
		}
		public AclAceRecord FindAce(string id, bool group)
		{
			return FindAce(id, group, access_list);
		}
	}
}
