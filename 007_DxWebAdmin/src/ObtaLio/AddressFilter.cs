using System;
using System.Net;
using System.Text;
using System.Xml;
using System.Collections.Generic;

namespace ObtaLio
{
	/// <summary>
	/// This object is used to represent an access rule for the service
	/// endpoints.
	/// </summary>
	public sealed class AddressFilter
	{
		/// <summary>
		/// This array specifies the access control rules for the service
		/// endpoints.  The rules are evaluated according to the order that
		/// they appear in the array.  <see cref="DefaultAction"/> is used
		/// if no rules apply to the connection.
		/// </summary>
		public AddressFilterRule[] Rules = null;

		/// <summary>
		/// This property defines the default action when the connection
		/// does not match any rules.
		/// </summary>
		public AddressFilterAction DefaultAction = AddressFilterAction.Accept;

		// private member used to cache the hash code
		private int _hash = 0;

		// private member used to guarantee hash code is calculated at most
		// once
		private bool _hash_calc = false;

		/// <summary>
		/// This property returns true if the AddressFilter object is not
		/// specific to any hosts or subnets, i.e. the AddressFilter
		/// constitutes the default action for all hosts.
		/// </summary>
		public bool IsGeneric
		{
			get
			{
				// A filter with no rules but a Deny default is not generic. Only an empty filter
				// that accepts everything counts as generic.
				return (Rules == null || Rules.Length == 0)
					&& DefaultAction == AddressFilterAction.Accept;
			}
		}

		/// <summary>
		/// TryParse(string) and Append both use this separator, so the text form only round-trips
		/// while the two agree.
		/// </summary>
		private const char rule_delim = ';';

		/// <summary>
		/// Default constructor, creates empty filter.
		/// </summary>
		public AddressFilter()
		{
			Rules = new AddressFilterRule[0];
			DefaultAction = AddressFilterAction.Accept;
		}

		/// <summary>
		/// This constructor creates an address filter with no rules.
		/// </summary>
		/// <param name="action">
		/// This is an AddressFilterAction object that indicates the default
		/// action for the AddressFilter.
		/// </param>
		public AddressFilter(AddressFilterAction action)
		{
			Rules = new AddressFilterRule[0];
			DefaultAction = action;
		}

		/// <summary>
		/// This method is used to parse the text representation of an
		/// address filter.
		/// </summary>
		/// <param name="text">
		/// This is a string object that contains a text representation of
		/// the address filter.
		/// </param>
		/// <param name="result">
		/// The parsed AddressFilter is assigned to this out parameter.
		/// </param>
		/// <returns>
		/// Returns true on success, otherwise returns false.
		/// </returns>
		public static bool TryParse(string text, out AddressFilter result)
		{
			AddressFilter filter = new AddressFilter();
			List<AddressFilterRule> list =
				new List<AddressFilterRule>();

			// Empty segments, such as those from ";;" or a trailing ";", are skipped. A null text
			// throws here.
			foreach (string rule_text in
				 text.Split(rule_delim))
			{
				if (String.IsNullOrEmpty(rule_text))
					continue;

				AddressFilterRule rule;
				// One unparseable rule fails the whole parse, and no partial filter is returned.
				if (!AddressFilterRule.TryParse(rule_text, out rule))
				{
					result = null;
					return false;
				}
				// A generic rule is stored as the default action, not as a rule. This mirrors
				// Append, which writes a trailing "-" for a Deny default.
				if (rule.IsGeneric)
				{
					// ignore any more rules after generic rule
					filter.DefaultAction = rule.action;
					break;
				}
				else
				{
					list.Add(rule);
				}
			}

			// With no rules, Rules keeps the empty array from the constructor rather than becoming
			// null.
			if (list.Count > 0)
			{
				filter.Rules = list.ToArray();
			}

			result = filter;
			return true;
		}

		/// <summary>
		/// This method is used to parse the XML representation of an
		/// address filter.
		/// </summary>
		/// <param name="elem">
		/// This is an XmlElement object whose "rule" and "default" child
		/// elements describe the address filter.
		/// </param>
		/// <param name="result">
		/// The parsed AddressFilter is assigned to this out parameter.
		/// </param>
		/// <returns>
		/// Returns true on success, otherwise returns false.
		/// </returns>
		public static bool
		TryParse(XmlElement elem, out AddressFilter result)
		{
			AddressFilter filter = new AddressFilter();
			List<AddressFilterRule> list =
				new List<AddressFilterRule>();
			// Only element children are read and unknown names are ignored. Rules keep document
			// order, which is their evaluation order. A later "default" element overrides an
			// earlier one.
			foreach (XmlNode node in elem.ChildNodes)
			{
				XmlElement rule_elem = node as XmlElement;
				if (rule_elem == null)
					continue;

				switch (rule_elem.Name)
				{
				case "rule":
				{
					AddressFilterRule rule;
					if (!AddressFilterRule.TryParse(rule_elem, out rule))
					{
						result = null;
						return false;
					}
					list.Add(rule);
					break;
				}
				case "default":
				{
					// Without an action attribute, the default stays Accept.
					if (rule_elem.HasAttribute("action"))
					{
						AddressFilterRule.ParseRuleAction(
							rule_elem.GetAttribute("action"),
							ref filter.DefaultAction);
					}
					break;
				}
				default:
					continue;
				}
			}

			if (list.Count > 0)
			{
				filter.Rules = list.ToArray();
			}

			result = filter;
			return true;
		}

		/// <summary>
		/// This method filters the address according to the rules
		/// defined in this object.
		/// </summary>
		/// <param name="addr">
		/// This is an IPEndPoint object that represents the address
		/// to filter.
		/// </param>
		/// <returns>
		/// Returns an AddressFilterAction object that indicates the action
		/// that should be taken on the address based the rules defined in
		/// this object.
		/// </returns>
		public AddressFilterAction FilterAddress(IPEndPoint addr)
		{
			// The first matching rule wins, so changing rule order changes the result.
			if (Rules != null)
			{
				// iterate through the rules in the list
				foreach (AddressFilterRule rule in Rules)
				{
					// check to see if the rule applies to this address
					if (rule.AppliesTo(addr))
					{
						// return the action in the matching rule
						return rule.action;
					}
				}
			}

			// return the default action if no rule matches
			return DefaultAction;
		}

		/// <summary>
		/// This method logically appends the contents of this object
		/// to a StringBuilder.
		/// </summary>
		/// <param name="sb">
		/// This is a StringBuilder object to which the internal representation
		/// of this object is to be appended.
		/// </param>
		public void Append(StringBuilder sb)
		{
			// An Accept default is never written because parsing assumes it. An empty Accept
			// filter encodes as "" and an empty Deny filter as "-". Two rules with Deny encode as
			// "r1;r2;-".
			if (Rules == null || Rules.Length == 0)
			{
				if (DefaultAction == AddressFilterAction.Deny)
					sb.Append("-");
				return;
			}

			Rules[0].Append(sb);
			for (int i = 1; i < Rules.Length; i++)
			{
				sb.Append(rule_delim);
				Rules[i].Append(sb);
			}
			if (DefaultAction == AddressFilterAction.Deny)
			{
				sb.Append(rule_delim);
				sb.Append("-");
			}
		}

		/// <summary>
		/// This method encodes this object to its string representation.
		/// </summary>
		/// <returns>
		/// Returns a string object that contains the text representation of
		/// this object.
		/// </returns>
		public string Encode()
		{
			StringBuilder sb = new StringBuilder();
			this.Append(sb);
			return sb.ToString();
		}

		/// <summary>
		/// This method overrides the stirng output of the object.
		/// </summary>
		/// <returns>
		/// Returns the string representation of this object.
		/// </returns>
		public override string ToString()
		{
			return Encode();
		}

		/// <summary>
		/// This method returns true if the object parameter is equal to
		/// this object according to the rules of object equality.
		/// </summary>
		/// <param name="obj">
		/// This is an object to compare with this object.
		/// </param>
		/// <returns>
		/// Returns true in the event that the object parameter is equal to
		/// this object, otherwise returns false.
		/// </returns>
		public override bool Equals(object obj)
		{
			AddressFilter af = obj as AddressFilter;
			if (af == null) return false;

			if (DefaultAction != af.DefaultAction) return false;
			// A null Rules array and an empty one compare as equal.
			int num_rules = Rules == null ? 0 : Rules.Length;
			int other_num_rules = af.Rules == null ? 0 : af.Rules.Length;
			if (num_rules != other_num_rules) return false;

			for (int i = 0; i < num_rules; i++)
			{
				if (!Rules[i].Equals(af.Rules[i])) return false;
			}

			return true;
		}

		/// <summary>
		/// This method returns the hash code for this object.
		/// </summary>
		/// <returns>
		/// Returns the hash code.
		/// </returns>
		public override int GetHashCode()
		{
			// The hash is computed once and cached. Rules and DefaultAction must not change after
			// hashing, or the hash will disagree with Equals. Summing makes it order-independent,
			// while Equals still compares rule order.
			if (!_hash_calc)
			{
				int hash = (int)DefaultAction;
				foreach (AddressFilterRule rule in Rules)
				{
					hash += rule.GetHashCode();
				}

				_hash = hash;
				_hash_calc = true;
			}

			return _hash;
		}
	}
}
