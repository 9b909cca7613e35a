using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Collections.Generic;

namespace ObtaLio
{
    #region IP Address Filter

    /// <summary>
    /// Represents a set of addresses in a set of filters.
    /// </summary>
    public struct AddressFilterRule
    {
        /// <summary>
        /// Address to match, taking the mask into consideration;
        /// or <c>null</c> to match all addresses.
        /// </summary>
        public IPAddress Address;
        /// <summary>
        /// Mask to apply to addresses before match.
        /// </summary>
        public IPAddress Mask;
        /// <summary>
        /// First port to match, or <c>0</c> to match all ports.
        /// </summary>
        public int PortMin;
        /// <summary>
        /// Last port to match (inclusive, range ends), or <c>65535</c> to match all ports.
        /// </summary>
        public int PortMax;
        /// <summary>
        /// Action to perform on connection that matches the connection spec.
        /// </summary>
        public AddressFilterAction action;

        const char AddressSeparator = ':';
        const char MaskSeparator = '/';
        const char PortSeparator = '-';

        /// <summary>
        /// Convert the address and port part of the filter spec to its textual form.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public string AddressString
        {
            get
            {
            StringBuilder res = new StringBuilder();
            AppendAddress(res);
            return res.ToString();
            }
        }

        /// <summary>
        /// Get the “action” string this spec would use in XML terms.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public string ActionString
        {
            get
            {
            switch (action)
            {
                case AddressFilterAction.Accept:
                    return "accept";
                case AddressFilterAction.Deny:
                    return "deny";
                default:
                    return null;
            }
            }
        }

        /// <summary>
        /// Determine whether this is a match-all specification.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public bool IsGeneric
        {
            get
            {
            return Address == null && Mask == null && PortMin == 0 && PortMax == 65535;
            }
        }

        /// <summary>
        /// Parse a textual specification.
        /// </summary>
        /// <param name="input">String to parse.</param>
        /// <param name="result">Result structure to fill.</param>
        /// <returns>True if parsing succeeded. False if not.</returns>
        public static bool TryParseAddress(string input, ref AddressFilterRule result)
        {
            IPAddress address = null;
            IPAddress mask = null;
            int portFrom = 0;
            int portTo = 65535;

            // Syntax:
            //   <address>                  ::= <ipv4> | <ipv6>
            //   <subnet>                   ::= <ipv4>/<smalldecimal> | <ipv6>/<smalldecimal>
            //   <subnet_or_address>        ::= <address> | <subnet>
            //   <port_spec>                ::= :<decimal>-<decimal> | :<decimal>
            //   <addr_port_spec>           ::= <subnet_or_address> | <subnet_or_address><port_spec> | <port_spec>

            // Parse port spec.
            int sep = input.LastIndexOf(AddressSeparator);
            bool hasPort;
            if (sep >= 0 && sep < input.Length - 1)
            {
                // An IPv6 address without brackets only has a port if a mask precedes the last separator.
                int prevSep;
                if (sep != 0 && input[sep - 1] != ']' &&
                    (prevSep = input.LastIndexOf(AddressSeparator, sep - 1)) >= 0)
                    hasPort = input.LastIndexOf(MaskSeparator, sep - 1) > prevSep;
                else
                    hasPort = true;
            }
            else
                hasPort = false;

            if (hasPort)
            {
                string portspec = input.Substring(sep + 1);
                string[] portrange = portspec.Split(PortSeparator);
                if (portrange.Length == 1)
                {
                    if (!(Int32.TryParse(portrange[0], out portFrom) && portFrom >= 0)
                        || portFrom > 65535)
                        return false;
                    portTo = portFrom;
                    input = input.Substring(0, sep);
                }
                else if (portrange.Length == 2)
                {
                    if (!(Int32.TryParse(portrange[0], out portFrom) && portFrom >= 0 && portFrom <= 65535
                        && Int32.TryParse(portrange[1], out portTo) && portTo >= 0 && portTo <= 65535)
                        || portTo < portFrom)
                        return false;
                    input = input.Substring(0, sep);
                }
                else
                    return false;
            }

            // Parse IP and mask.
            if (input.Length > 0)
            {
                string maskspec = null;

                sep = input.LastIndexOf(MaskSeparator);
                if (sep > 0 && sep < input.Length - 1)
                {
                    maskspec = input.Substring(sep + 1);
                    input = input.Substring(0, sep);
                }

                if (input.Length == 0 || !IPAddress.TryParse(input, out address))
                    return false;

                if (!String.IsNullOrEmpty(maskspec))
                {
                    int maskbits;
                    if (Int32.TryParse(maskspec, out maskbits) && maskbits >= 0)
                    {
                        mask = MaskFromBits(address, maskbits);
                    }
                    else if (IPAddress.TryParse(maskspec, out mask))
                    {
                        if (mask.AddressFamily != address.AddressFamily)
                            return false;
                        byte[] maskbytes = mask.GetAddressBytes();
                        bool nonZero = false;
                        for (int i = maskbytes.Length - 1; i >= 0; i--)
                            if (maskbytes[i] != 255) {
                                nonZero = true;
                                break;
                            }
                        if (!nonZero)
                            mask = null;
                    }
                    else
                        return false;

                    address = MaskAddress(address, mask);
                }
            }

            result.Address = address;
            result.Mask = mask;
            result.PortMin = portFrom;
            result.PortMax = portTo;

            return true;
        }

        public static bool ParseRuleAction(string input, ref AddressFilterAction result)
        {
            switch (input.ToLower())
            {
                case "accept":
                case "allow":
                    result = AddressFilterAction.Accept;
                    return true;

                case "reject":
                case "deny":
                    result = AddressFilterAction.Deny;
                    return true;

                default:
                    result = AddressFilterAction.Deny;
                    return false;
            }
        }

        /// <summary>
        /// Parse a textual filter specification such as the values generated by <see cref="ToString"/>.
        /// </summary>
        /// <param name="input">The textual specification of the filter to parse.</param>
        /// <param name="result">Filter value to be constructed.</param>
        /// <returns>Success of operation. If the filter specification is faulty, will return False.</returns>
        public static bool TryParse(string input, out AddressFilterRule result)
        {
            result = new AddressFilterRule();
            if (String.IsNullOrEmpty(input))
                return false;

            // <spec>                     ::= <addr_port_spec> | -<addr_port_spec> | +<addr_port_spec>
            if (input[0] == '-')
            {
                result.action = AddressFilterAction.Deny;
                input = input.Substring(1);
            }
            else if (input[0] == '+')
            {
                result.action = AddressFilterAction.Accept;
                input = input.Substring(1);
            }

            return TryParseAddress(input, ref result);
        }

        /// <summary>
        /// <para>Parses a filter from an XML element.</para>
        /// <para>The XML element must contain all the necessary info to build a filter.</para>
        /// </summary>
        /// <param name="element">XML element to parse from.</param>
        /// <param name="result">Filter value to be constructed.</param>
        /// <returns>Success of operation. If the XML element is faulty, will return False.</returns>
        public static bool TryParse(XmlElement element, out AddressFilterRule result)
        {
            result = default(AddressFilterRule);
            if (!element.HasAttribute("action")
                || !ParseRuleAction(element.GetAttribute("action"), ref result.action))
            {
                // Bad spec.
                return false;
            }

            if (element.HasAttribute("addr")
                && !TryParseAddress(element.GetAttribute("addr"), ref result))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// <para>Parses a filter from an XML element.</para>
        /// <para>The XML element must contain all the necessary info to build a filter.</para>
        /// </summary>
        /// <param name="reader">XML reader in a position where the current element is the one to parse filter from.</param>
        /// <param name="result">Filter value to be constructed.</param>
        /// <returns>Success of operation. If the element is faulty, will return False.</returns>
        public static bool TryReadRule(XmlReader reader, out AddressFilterRule result)
        {
            result = default(AddressFilterRule);

            string actionstr = reader.GetAttribute("action");
            if (actionstr == null
                || !ParseRuleAction(actionstr, ref result.action))
            {
                // Bad spec. Skip it.
                reader.Skip();
                return false;
            }

            string addrstr = reader.GetAttribute("addr");
            if (addrstr != null
                && !TryParseAddress(addrstr, ref result))
            {
                reader.Skip();
                return false;
            }

            reader.Skip();
            return true;
        }

        /// <summary>
        /// <para>Init filter spec with address, mask and port range.</para>
        /// </summary>
        public AddressFilterRule(IPAddress address, IPAddress mask, int portFrom, int portTo, AddressFilterAction action)
        {
            Mask = mask;
            if (address != null && mask != null)
                Address = MaskAddress(address, mask);
            else
                Address = address;
            PortMin = portFrom;
            PortMax = portTo;
            this.action = action;
        }

        /// <summary>
        /// <para>Init simple filter spec with mask bits and single port.</para>
        /// </summary>
        public AddressFilterRule(IPAddress address, int maskBits, int port, AddressFilterAction action)
        {
            Mask = MaskFromBits(address, maskBits);
            Address = MaskAddress(address, Mask);
            PortMin = port;
            PortMax = port;
            this.action = action;
        }

        /// <summary>
        /// <para>Init simple filter spec with a single address.</para>
        /// </summary>
        public AddressFilterRule(IPAddress address, AddressFilterAction action)
        {
            byte[] bytes = address.GetAddressBytes();
            Mask = MaskFromBits(address, bytes.Length * 8);
            Address = address;
            PortMin = 0;
            PortMax = 65535;
            this.action = action;
        }

        /// <summary>
        /// <para>Init simple filter spec with address and mask.</para>
        /// </summary>
        public AddressFilterRule(IPAddress address, IPAddress mask, AddressFilterAction action)
        {
            Address = MaskAddress(address, mask);
            Mask = mask;
            PortMin = 0;
            PortMax = 65535;
            this.action = action;
        }

        /// <summary>
        /// <para>Copy constructor.</para>
        /// </summary>
        public AddressFilterRule(AddressFilterRule filter)
        {
            Address = filter.Address;
            Mask = filter.Mask;
            PortMin = filter.PortMin;
            PortMax = filter.PortMax;
            action = filter.action;
        }

        private static IPAddress MaskAddress(IPAddress input, IPAddress mask)
        {
            if (mask == null)
                return input;

            byte[] inputBytes = input.GetAddressBytes();
            byte[] maskBytes = mask.GetAddressBytes();

            for (int i = 0; i < inputBytes.Length; i++)
                inputBytes[i] &= maskBytes[i];

            return new IPAddress(inputBytes);
        }

        private static void UnmaskIpv4(IPAddress input, out int bits, out IPAddress mask)
        {
            byte[] maskBytes = input.GetAddressBytes();
            byte mbi = 0;
            byte mbits = (byte)(maskBytes.Length * 8);
            int scanOrder = maskBytes.Length - 1;

            while (mbi < mbits)
            {
                if (maskBytes[scanOrder - mbi / 8] == 0)
                {
                    mbi += 8;
                }
                else
                {
                    if ((maskBytes[scanOrder - mbi / 8] & (1 << (mbi & 7))) == 0)
                        mbi += 1;
                    else /* corresponding bit set */
                    {
                        break;
                    }
                }
            }

            bits = mbits - mbi;

            while (mbi < mbits)
            {
                if (maskBytes[scanOrder - mbi / 8] == 255)
                {
                    mbi += 8;
                }
                else
                {
                    if ((maskBytes[scanOrder - mbi / 8] & (1 << (mbi & 7))) > 0)
                        mbi += 1;
                    else
                    {
                        break;
                    }
                }
            }

            if (mbi != mbits)
                mask = input;
            else
                mask = null;
        }

        private static IPAddress MaskFromBits(IPAddress address, int bits)
        {
            byte[] addrBytes = address.GetAddressBytes();
            if (bits >= addrBytes.Length * 8)
                return null;

            for (int i = 0; i < addrBytes.Length; i++)
            {
                if (bits >= 8)
                    addrBytes[i] = 255;
                else if (bits > 0)
                    addrBytes[i] = (byte)(255 & ~((1 << (8 - bits)) - 1));
                else
                    addrBytes[i] = 0;

                bits -= 8;
            }

            return new IPAddress(addrBytes);
        }

        /// <summary>
        /// Match filter spec to endpoint.
        /// </summary>
        public bool AppliesTo(IPEndPoint input)
        {
            if (input.Port != 0
                && (input.Port < PortMin || input.Port > PortMax))
                return false;

            if (Address == null)
                return true;

            if (input.AddressFamily != Address.AddressFamily)
                return false;

            if (Mask == null)
                return Address.Equals(input.Address);

            byte[] inputBytes = input.Address.GetAddressBytes();
            byte[] resultsBytes = Address.GetAddressBytes();
            byte[] maskBytes = Mask.GetAddressBytes();

            for (int i = 0; i < inputBytes.Length; i++)
                if (((inputBytes[i] ^ resultsBytes[i]) & maskBytes[i]) != 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Match filter spec to address.
        /// </summary>
        public bool Matches(IPAddress input)
        {
            return AppliesTo(new IPEndPoint(input, 0));
        }

        /// <summary>
        /// Get string representation of the address and port part of the filter specification.
        /// </summary>
        public void AppendAddress(StringBuilder output)
        {
            bool ranged = PortMin > 0 || PortMax < 65535;

            if (Address != null)
            {
                if (Mask != null)
                {
                    output.Append(Address);
                    output.Append(MaskSeparator);
                    IPAddress maskAddr;
                    int maskBits;
                    UnmaskIpv4(Mask, out maskBits, out maskAddr);
                    if (maskAddr != null)
                    {
                        if (ranged && maskAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                        {
                            output.Append("[");
                            output.Append(maskAddr);
                            output.Append("]");
                        }
                        else
                            output.Append(maskAddr);
                    }
                    else
                        output.Append(maskBits);
                }
                else
                {
                    if (ranged && Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        output.Append("[");
                        output.Append(Address);
                        output.Append("]");
                    }
                    else
                        output.Append(Address);
                }
            }

            // Don't output redundant data...
            if (ranged)
            {
                output.Append(AddressSeparator);
                output.Append(PortMin);
                if (PortMin != PortMax) {
                    output.Append(PortSeparator);
                    output.Append(PortMax);
                }
            }
        }

        /// <summary>
        /// Get string representation of the filter specification, including the deny prefix.
        /// </summary>
        public void Append(StringBuilder output)
        {
            if (action == AddressFilterAction.Deny)
                output.Append("-");

            AppendAddress(output);
        }

        /// <summary>
        /// Get string representation of the filter specification, including the deny prefix.
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            Append(result);
            return result.ToString();
        }

        /// <summary>
        /// Compare equality to specified object.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (!(obj is AddressFilterRule))
                return false;

            return IsSameAs((AddressFilterRule)obj);
        }

        /// <summary>
        /// Compare equality to specified filter specification.
        /// </summary>
        public bool IsSameAs(AddressFilterRule obj)
        {
            if (action != obj.action || PortMin != obj.PortMin || PortMax != obj.PortMax)
                return false;

            if (Address != null)
            {
                if (!Address.Equals(obj.Address))
                    return false;
                if (Mask != null)
                {
                    if (!Mask.Equals(obj.Mask))
                        return false;
                }
                else if (obj.Mask != null)
                    return false;
            }
            else if (obj.Address != null)
                return false;

            return true;
        }

        /// <summary>
        /// Hash the values in the filter specification for use with Hashtable and Dictionary.
        /// </summary>
        public override int GetHashCode()
        {
            return (Address == null ? 0 :
                    Address.GetHashCode() + (Mask == null ? 0 : Mask.GetHashCode())
                   ) + PortMin + PortMax + (int)action;
        }
    }

    /// <summary>
    /// Represents a filter collection to be applied to address by order.
    /// </summary>
    public sealed class AddressFilter
    {
        /// <summary>
        /// Name of the filter.
        /// </summary>
        public string Name;
        /// <summary>
        /// List of filter decisions.
        /// </summary>
        public AddressFilterRule[] Rules;
        /// <summary>
        /// Default decision if no rule matches.
        /// </summary>
        public AddressFilterAction DefaultAction;

        // these are computed on first need, and then cached
        private int _computedHashCode;
        private bool _computedHashCodeSet;

        private const char RuleSeparator = ';';

        /// <summary>
        /// Check that this filter always accepts any connection.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public bool IsGeneric
        {
            get
            {
            return (Rules == null || Rules.Length == 0)
                && DefaultAction == AddressFilterAction.Accept;
            }
        }

        /// <summary>
        /// Create an empty filter that accepts everything.
        /// </summary>
        public AddressFilter(string name = null)
        {
            Name = name;
            Rules = new AddressFilterRule[0];
            DefaultAction = AddressFilterAction.Accept;
        }

        /// <summary>
        /// Create an empty filter with the specified default decision.
        /// </summary>
        public AddressFilter(AddressFilterAction defaultAction)
        {
            Rules = new AddressFilterRule[0];
            DefaultAction = defaultAction;
        }

        /// <summary>
        /// Create filter from textual filter specification.
        /// </summary>
        /// <param name="input">Semi-colon-separated filter specification to parse.</param>
        /// <param name="output">Resulting filter.</param>
        /// <returns>True on success, False on parse error or unrecognised input.</returns>
        public static bool TryParse(string input, out AddressFilter output)
        {
            AddressFilter result = new AddressFilter((string)null);

            List<AddressFilterRule> list = new List<AddressFilterRule>();

            // Layout:
            //   <layout>                   ::= <spec> {';' <spec>}

            foreach (string part in input.Split(RuleSeparator))
            {
                if (string.IsNullOrEmpty(part))
                    continue; // empty section

                AddressFilterRule spec;
                if (!AddressFilterRule.TryParse(part, out spec))
                {
                    output = null;
                    return false; // parse failure
                }

                if (spec.IsGeneric) // Once we've gotten this far we say all that's left is the default.
                {
                    result.DefaultAction = spec.action;
                    break;
                }

                list.Add(spec);
            }

            if (list.Count > 0)
                result.Rules = list.ToArray();

            output = result;
            return true;
        }

        /// <summary>
        /// Create filter from XML element.
        /// </summary>
        /// <param name="input">XML element in a filter format.</param>
        /// <param name="output">Resulting filter.</param>
        /// <returns>True on success, False on parse error or unrecognised input.</returns>
        public static bool TryParse(XmlElement input, out AddressFilter output)
        {
            string name = input.GetAttribute("name");
            if (String.IsNullOrEmpty(name))
            {
                output = null;
                return false;
            }

            AddressFilter result = new AddressFilter(name);

            List<AddressFilterRule> list = new List<AddressFilterRule>();

            foreach (XmlNode childNode in input.ChildNodes)
            {
                XmlElement childElem = childNode as XmlElement;
                if (childElem == null)
                    continue;

                switch (childElem.Name)
                {
                    case "rule":
                        {
                            AddressFilterRule spec;
                            if (!AddressFilterRule.TryParse(childElem, out spec))
                            {
                                output = null;
                                return false;
                            }
                            list.Add(spec);
                        }
                        break;

                    case "default":
                        // Unrecognised actions inside default element
                        // are assumed to be typos and default is assumed to be unchanged.
                        if (childElem.HasAttribute("action"))
                            AddressFilterRule.ParseRuleAction(childElem.GetAttribute("action"),
                                            ref result.DefaultAction);
                        break;
                }
            }

            if (list.Count > 0)
                result.Rules = list.ToArray();

            output = result;
            return true;
        }

        /// <summary>
        /// Create filter from XML reader in idle state over an XML element.
        /// </summary>
        /// <param name="reader">XML reader in idle state over the element.</param>
        /// <param name="output">Resulting filter.</param>
        /// <returns>True on success, False on parse error or unrecognised input.</returns>
        public static bool TryParse(XmlReader reader, out AddressFilter output)
        {
            string name = reader.GetAttribute("name");
            if (String.IsNullOrEmpty(name))
            {
                // Empty name, return failure.
                reader.Skip();
                output = null;
                return false;
            }

            AddressFilter result = new AddressFilter(name);

            List<AddressFilterRule> list = new List<AddressFilterRule>();

            bool wereErrors = false;

            if (!reader.IsEmptyElement)
            {
                wereErrors = false;
                int parentDepth = reader.Depth;
                reader.Read();
                while (true)
                {
                    if (reader.NodeType == XmlNodeType.EndElement)
                        break; // end of filter element

                    Trace.Assert(reader.Depth == parentDepth + 1);
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        // Comment, text...
                        reader.Read();
                        continue;
                    }

                    switch (reader.Name)
                    {
                        case "rule":
                            {
                                AddressFilterRule spec;
                                if (!AddressFilterRule.TryReadRule(reader, out spec))
                                    wereErrors = true;
                                list.Add(spec);
                            }
                            break;

                        case "default":
                            // Unrecognised actions inside default element
                            // are assumed to be typos and default is assumed to be unchanged.
                            string actionstr = reader.GetAttribute("action");
                            if (actionstr != null)
                                AddressFilterRule.ParseRuleAction(actionstr,
                                                ref result.DefaultAction);
                            reader.Skip();
                            break;

                        default:
                            reader.Skip();
                            break;
                    }
                }

                Trace.Assert(parentDepth == reader.Depth);
            }
            reader.Read();

            if (wereErrors)
            {
                output = null;
                return false;
            }

            if (list.Count > 0)
                result.Rules = list.ToArray();

            output = result;
            return true;
        }

        /// <summary>
        /// Save filter to XML writer.
        /// </summary>
        /// <param name="output">XML writer to write to.</param>
        public void WriteToXml(XmlWriter output)
        {
            output.WriteStartElement("filter");
            output.WriteAttributeString("name", Name);

            foreach (AddressFilterRule spec in this.Rules)
            {
                output.WriteStartElement("rule");
                output.WriteAttributeString("action", spec.ActionString);
                output.WriteAttributeString("addr", spec.AddressString);
                output.WriteEndElement();
            }

            if (this.DefaultAction != AddressFilterAction.Accept)
            {
                // Only a deny default is written.
                output.WriteStartElement("default");
                output.WriteAttributeString("action", "deny");
                output.WriteEndElement();
            }

            output.WriteEndElement();
        }

        /// <summary>
        /// Match endpoint to filter.
        /// </summary>
        /// <param name="input">Endpoint to check.</param>
        /// <returns>Filter decision.</returns>
        public AddressFilterAction FilterAddress(IPEndPoint input)
        {
            if (this.Rules != null)
                foreach (AddressFilterRule spec in this.Rules)
                    if (spec.AppliesTo(input))
                        return spec.action;

            return this.DefaultAction;
        }

        /// <summary>
        /// Get string representation of a filter.
        /// </summary>
        /// <param name="output">Output buffer.</param>
        public void Append(StringBuilder output)
        {
            if (this.Rules == null || this.Rules.Length == 0)
            {
                if (this.DefaultAction == AddressFilterAction.Deny)
                    output.Append("-");
            }
            else
            {
                this.Rules[0].Append(output);
                for (int i = 1; i < this.Rules.Length; i++)
                {
                    output.Append(RuleSeparator);
                    this.Rules[i].Append(output);
                }

                if (this.DefaultAction == AddressFilterAction.Deny)
                {
                    output.Append(RuleSeparator);
                    output.Append("-");
                }
            }
        }

        /// <summary>
        /// Get string representation of a filter.
        /// </summary>
        public string Encode()
        {
            StringBuilder output = new StringBuilder();
            Append(output);
            return output.ToString();
        }

        /// <summary>
        /// Get string representation of a filter.
        /// </summary>
        public override string ToString()
        {
            return Encode();
        }

        /// <summary>
        /// Compare equality with another filter.
        /// </summary>
        public override bool Equals(object other)
        {
            AddressFilter otherFilter = other as AddressFilter;
            if (otherFilter == null)
                return false;
            if (this.DefaultAction != otherFilter.DefaultAction)
                return false;
            int count = (this.Rules == null) ? 0 : this.Rules.Length;
            if (count != ((otherFilter.Rules == null) ? 0 : otherFilter.Rules.Length))
                return false;
            for (int i = 0; i < count; i++)
                if (!Rules[i].IsSameAs(otherFilter.Rules[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// Get hash code.
        /// </summary>
        /// <returns>Hash code.</returns>
        public override int GetHashCode()
        {
            if (!this._computedHashCodeSet)
            {
                int result = (int)this.DefaultAction;
                foreach (AddressFilterRule spec in this.Rules) result += spec.GetHashCode();
                this._computedHashCode = result;
                this._computedHashCodeSet = true;
            }
            return this._computedHashCode;
        }
    }

    #endregion
}
