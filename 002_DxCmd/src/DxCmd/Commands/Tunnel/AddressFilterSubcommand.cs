/*
 * Defines the "addressfilter" command group (alias "adf") for managing tunnel address filters.
 * Each subcommand sends a filter's full desired state as XML built by CreateFilterXml. The edit
 * subcommands (add-rule, remove-rule, set-default-action) first fetch the current filter through
 * GetAddressFilter. They rebuild its rules as "address,action" strings joined by '|' and send them
 * back with the changed part, so existing rules survive an edit. The add subcommand builds the
 * filter only from its arguments, and remove sends just the name. Every handler returns 1 when
 * fetching or XML building fails.
 */
using ObtaLio;
using System;
using System.CommandLine;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace DxCmd.Commands.Tunnel
{
    class AddressFilterSubcommand : Subcommand
    {
        
        /// <summary>
        /// Each factory is listed by method group, so its options and handler are built when the
        /// subcommand is registered.
        /// </summary>
        internal AddressFilterSubcommand() : base("addressfilter", "Manage tunnel address filters.", new[] { "adf" })
        {
            AddRange(Add, AddRule, Get, Remove, RemoveRule, SetDefaultAction);
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Add()
        {
            string desc = "Add an address filter to the " + Context.Keyword.Cluster + " configuration. Address filters are added to tunnel origins to filter incoming connections.";
            var cmd = new DxCommand("add", desc, new[] { "update-addressfilter", "add-addressfilter" });

            // Filter name option, required below; its two null arguments are left to the option
            // type's defaults.
            var nameArg = new DxOption<string>(ParameterType.AddressFilter, null, null, true);

            var addrArg = new DxOption<string>(ParameterType.IpAddress, desc: "The IP address or subnet to create a rule for.");

            nameArg.IsRequired = true;
            addrArg.IsRequired = true;
  
            // The flag is off by default, so a rule allows the address unless the flag is given.
            var actionArg = new DxOption<bool>(ParameterType.Deny, desc: "Change the behavior of this rule to deny connections that " +
                "originate from the IP address or subnet specified in the '" + addrArg.Name + "' argument. If this option isn't provided, " +
                "the default behavior for this rule will be to allow connections that originate from the IP address or subnet.");

            // Shares the Deny parameter type with the rule flag, but is told apart by the
            // "--deny-all" alias and sets the filter's fallback action.
            var defArg = new DxOption<bool>(ParameterType.Deny, desc: "Change the default behavior of this address filter to " +
                "deny all connections that do not fit any rule. If this option isn't provided, the default behavior is to allow all " +
                "connections that do not fit a rule.", alias: "--deny-all");

            cmd.AddRange(nameArg, addrArg, actionArg, defArg);

            cmd.SetHandler(
                (name, addr, action, def) =>
                {
                    string filterXml = CreateFilterXml(new string[] { name, addr + "," + (!action ? "ACCEPT" : "DENY"), !def ? "ACCEPT" : "DENY" });

                    // CreateFilterXml returns null after an exception, so the command stops with
                    // exit code 1 instead of sending an empty filter.
                    if (string.IsNullOrEmpty(filterXml))
                    {
                        return Task.FromResult(1);
                    }

                    return cmd.Run(filterXml);
                }, nameArg, addrArg, actionArg, defArg);
            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand AddRule()
        {
            var (cmd, nameArg) = Shared.CreateOptTuple("add-rule", "Add a rule to an existing address filter.", new[] { "update-addressfilter" 
            }, ParameterType.AddressFilter);

            var addrArg = new DxOption<string>(ParameterType.IpAddress, desc: "The IP address or subnet to create a rule for.");
            addrArg.IsRequired = true;

            var actionArg = new DxOption<bool>(ParameterType.Deny, desc: "Change the behavior of this rule to deny connections that " +
                "originate from the IP address or subnet specified in the '" + addrArg.Name + "' argument. If this option isn't provided, " +
                "the default behavior for this rule will be to allow connections that originate from the IP address or subnet.");

            cmd.AddRange(nameArg, addrArg, actionArg);

            // Read-modify-write: the existing rules must be copied first, or the sent filter would
            // hold only the new rule.
            Func<string, string, bool, Task<int>> handler = async (name, addr, action) =>
            {
                AddressFilter? filter = await GetAddressFilter(name);

                if (filter == null)
                {
                    Utils.WriteError("Unable to retrieve address filter.");
                    return 1;
                }
                
                List<string> ruleStrs = new();
                foreach(AddressFilterRule rule in filter.Rules)
                {
                    // Existing rules are rewritten in the same "address,action" form that
                    // CreateFilterXml splits on ',' and '|'.
                    ruleStrs.Add(rule.AddressString + "," + rule.ActionString);
                }

                ruleStrs.Add(addr + "," + (!action ? "ACCEPT" : "DENY"));

                // The current default action is kept; CreateFilterXml uppercases whatever
                // DefaultAction.ToString() returns.
                string filterXml = CreateFilterXml(new string[] { name, string.Join("|", ruleStrs), filter.DefaultAction.ToString() });

                if (string.IsNullOrEmpty(filterXml))
                {
                    return 1;
                }

                return await cmd.Run(filterXml);

            };
            cmd.SetHandler(handler, nameArg, addrArg, actionArg);
            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Get()
        {

            var cmd = new DxCommand("get", "Get the details for one or more address filters.",
                new[] { "get-addressfilter", "get-addressfilters" });
            // Values pass through Shared.RemoveCommas, so names may be given as a comma-separated
            // list.
            DxOption<List<string>?> nameArg = new(ParameterType.AddressFilter,
                ar => Shared.RemoveCommas(ar));

            nameArg.EnableDxCompletions(true);

            var formatOpt = new DxOption<MessageFormat>(Utils.GetAllFormats());
            cmd.Add(nameArg);
            cmd.Add(formatOpt);

            cmd.SetHandler((names, format) =>
            {
                int r = 0;

                // With no names the command runs once with 1 in place of a name.
                if (names.Count == 0)
                {
                    return cmd.Run(format, 1);
                }

                foreach (var name in names)
                {
                    // Names run one at a time by blocking on each result. The loop stops at the
                    // first non-zero code, and that code is returned; later names are not tried.
                    r = cmd.Run(format, name).Result;
                    //break on bad return code
                    if (r != 0)
                        break;
                };

                return Task.FromResult(r);

            }, nameArg, formatOpt);
            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand Remove()
        {
            var (cmd, pName) = Shared.CreateArgTuple("remove", "Remove an address filter from the " + Context.Keyword.Cluster + " configuration.",
                new[] { "remove-addressfilter", "update-addressfilter" }, ParameterType.AddressFilter);

            cmd.Add(pName);
            // Only the name goes into the array, so the XML holds a bare filter element with no
            // rules or default. The extra 1 passed to Run goes along with it.
            cmd.SetHandler((name) =>
            {
                //no old filter
                var filterXml = CreateFilterXml(new string[] { name });

                if (string.IsNullOrEmpty(filterXml))
                {
                    return Task.FromResult(1);
                }

                return cmd.Run(1, filterXml);
            }, pName);

            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand RemoveRule()
        {
            var (cmd, nameArg) = Shared.CreateOptTuple("remove-rule", "Remove a rule from an existing address filter.", new[] { "update-addressfilter" },
                ParameterType.AddressFilter);

            var addrArg = new DxOption<string>(ParameterType.IpAddress, desc: "The IP address or subnet the rule applies to.");

            nameArg.IsRequired = true;
            addrArg.IsRequired = true;

            var actionArg = new DxOption<bool>(ParameterType.Deny, desc: "The behavior of the rule. If this option isn't provided, the command will look for a rule with 'ACCEPT' as the default action.");

            cmd.AddRange(nameArg, addrArg, actionArg);

            Func<string, string, bool, Task<int>> handler = async (name, addr, action) =>
            {

                AddressFilter? filter = await GetAddressFilter(name);

                if (filter == null)
                {
                    Utils.WriteError("Unable to retrieve address filter.");
                    return 1;
                }
                // Address and action are compared without regard to case, so "deny" on the server
                // matches the DENY the flags produce.
                StringComparison ignoreCase = StringComparison.OrdinalIgnoreCase;
                List<string> ruleStrs = new List<string>();
                string actionString = !action ? "ACCEPT" : "DENY";
                foreach (AddressFilterRule rule in filter.Rules)
                {
                    // Every rule matching both address and action is dropped, so duplicates of the
                    // same rule are all removed at once.
                    if ((rule.ActionString.Equals(actionString, ignoreCase))
                        && (rule.AddressString.Equals(addr, ignoreCase))) continue;

                    ruleStrs.Add(rule.AddressString + "," + rule.ActionString);
                }

                // If nothing was skipped, the list is as long as the original and no rule matched.
                // For example, 3 rules with one match leave 2, so 3 <= 2 is false and the update
                // goes ahead; with no match 3 <= 3 reports the error.
                if (filter.Rules.Length <= ruleStrs.Count)
                {
                    System.Console.WriteLine("Unable to find the given rule for filter '" + name + "'.");
                    return 1;
                }

                string filterXml = CreateFilterXml(new string[] { name, string.Join("|", ruleStrs), filter.DefaultAction.ToString() });

                if (string.IsNullOrEmpty(filterXml))
                {
                    return 1;
                }

                return await cmd.Run(filterXml);
            };
            cmd.SetHandler(handler, nameArg, addrArg, actionArg);
            return cmd;
        }

        [Products(Product.DxEnterprise | Product.DxOdyssey)]
        static DxCommand SetDefaultAction()
        {
            var (cmd, nameArg) = Shared.CreateOptTuple("set-default-action", "Set the default action for an address filter to 'ACCEPT ALL' or 'DENY ALL'.", new[] { "update-addressfilter" },
                ParameterType.AddressFilter);

            nameArg.IsRequired = true;
            var actionArg = new DxOption<bool>(ParameterType.Deny, desc: "Change the default behavior of this address filter to " +
                "deny all connections that do not fit a rule. If this option isn't provided, the default behavior will be set to allow all connections that do not fit a rule.");

            cmd.Add(nameArg);
            cmd.Add(actionArg);

            // Rules are copied unchanged; only the third slot, the default action, comes from the
            // flag.
            Func<string, bool, Task<int>> handler = async (name, action) =>
            {

                AddressFilter? filter = await GetAddressFilter(name);

                if (filter == null)
                {
                    Utils.WriteError("Unable to retrieve address filter.");
                    return 1;
                }

                List<string> ruleStrs = new List<string>();
                foreach (AddressFilterRule rule in filter.Rules)
                {
                    ruleStrs.Add(rule.AddressString + "," + rule.ActionString);
                }

                string filterXml = CreateFilterXml(new string[] { name, string.Join("|", ruleStrs), action ? "DENY" : "ACCEPT" });

                if (string.IsNullOrEmpty(filterXml))
                {
                    return 1;
                }

                return await cmd.Run(filterXml);
            };
            cmd.SetHandler(handler, nameArg, actionArg);
            return cmd;
        }

        /// <summary>
        /// Reads the whole virtual host configuration and looks the filter up by name. Returns null
        /// after writing an error when the request fails or the filter is absent.
        /// </summary>
        static async Task<AddressFilter?> GetAddressFilter(string filterName)
        {
            var doc = new XmlDocument();
            // The name is uppercased before the lookup, so lowercase input still finds a filter
            // stored in upper case.
            string filter = filterName.ToUpper();
            var mResult = await Connection.InvokeMessage("get-vhosts");

            if (mResult.Status != 0)
            {
                Utils.WriteError(mResult);
                return null;

            }
            // The first response parameter is loaded as the XML describing all virtual hosts.
            doc.LoadXml(mResult.Params[0]);

            if (DxVhostInfo.Load(doc).TryGetAddressFilter(filter, out AddressFilter? addrFilter))
            {
                return addrFilter;
            }
            return null;
        }

        /// <summary>
        /// Builds a root "addressfilters" element holding one "filter" element from a positional
        /// array. Slot 0 is the name, slot 1 holds '|'-separated "addr,action" rules, and slot 2 is
        /// the default action. Missing slots simply omit their elements.
        /// </summary>
        static string? CreateFilterXml(string[] filter)
        {
            try
            {
                using StringWriterWithEncoding strWriter = new();
                using (XmlWriter writer = XmlWriter.Create(strWriter))
                {
                    writer.WriteStartElement("addressfilters");

                    writer.WriteStartElement("filter");
                    writer.WriteAttributeString("name", filter[0]);

                    // An empty rule string writes no rule elements, which happens when a filter's
                    // last rule is removed.
                    if (filter.Length > 1 && !string.IsNullOrEmpty(filter[1]))
                    {
                        //rules
                        string[] rules = filter[1].Split('|');
                        foreach (var rule in rules)
                        {
                            var indivRule = rule.Split(',');
                            if (indivRule.Count() == 2)
                            {
                                writer.WriteStartElement("rule");
                                writer.WriteAttributeString("addr", indivRule[0]);
                                writer.WriteAttributeString("action", indivRule[1]);
                                writer.WriteEndElement();
                            }
                        }

                    }

                    if (filter.Length > 2)
                    {
                        writer.WriteStartElement("default");
                        // The default action is uppercased, so values like "Accept" from
                        // DefaultAction.ToString() are sent as "ACCEPT".
                        writer.WriteAttributeString("action", filter[2].ToUpper());
                        writer.WriteEndElement();
                    }

                    // The two end calls close "filter" and then "addressfilters", in reverse of
                    // their opening order.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                // The writer's using block has ended by this point, so the XML is flushed before
                // the string is read.
                return strWriter.ToString();
            }
            catch (Exception e)
            {
                // Any error while writing is reported and turned into a null return, which each
                // caller turns into exit code 1.
                Utils.WriteError(e);
            }
            return null;
        }


    }
}
