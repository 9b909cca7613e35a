using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ObtaLio
{
	/// <summary>
	/// Account identity with its group list. The id is stored lowercase, so comparisons against it
	/// should be caseless.
	/// </summary>
	public class AccountRecord
	{
		public readonly string id;
		public readonly string[] groups;
		public readonly HashSet<string> groups_lower;	// caseless matching now

		public AccountRecord(string id, IEnumerable<string> groups)
		{
			if(id == null)
				throw new ArgumentNullException("id");
			this.id = id.ToLower();
			// groups and groups_lower both stay null when the input is null, empty or holds only
			// null or empty names, so check for null before using either.
			if(groups != null && groups.Any())
			{
				List<string> valid = new List<string>();
				HashSet<string> set = new HashSet<string>();
				// Duplicates are compared caseless and the first spelling is kept, e.g.
				// "Admins","admins" gives groups ["Admins"] and groups_lower {"admins"}.
				foreach(string str in groups)
					if(!string.IsNullOrEmpty(str) && set.Add(str.ToLower()))
						valid.Add(str);
				if(set.Count > 0)
				{
					this.groups = valid.ToArray();
					groups_lower = set;
				}
			}
		}
		public override string ToString()
		{
			return id;
		}
		/// <summary>
		/// Splits the input string into optional group prefix (g: or group:)
		/// </summary>
		/// <param name="param">input string</param>
		/// <param name="id">username with no prefix</param>
		/// <param name="group">true if group was specified, false otherwise</param>
		/// <returns>true for any valid username or group, false for any invalid string</returns>
		public static bool SplitUserId(string param, out string id, out bool group)
		{
			// Splits at the first colon only, so "g:a:b" yields group id "a:b". The prefix match
			// is case-sensitive and param must be non-null.
			string[] strs = param.Split(new char[] { ':' }, 2);
			if(strs.Length == 1)
			{
				id = param;
				group = false;
				return true;
			}
			if(strs.Length==2)
			{
				string s = strs[0];
				if((s == "g" || s == "group") && !string.IsNullOrEmpty(strs[1]))
				{
					// process the group by ID - do not return the prefix
					id = strs[1];
					group = true;
					return true;
				}
			}
			id = null;
			group = false;
			return false;
		}
	}
}
