/*
 * Builds the "policy" command tree for a cluster command line, in two forms. One form holds add
 * and update commands for allocation, performance and system policies of one object kind. The
 * other holds add and update commands for notification filters, plus get and remove. Each add or
 * update handler builds an ordered list of strings (type key, ID, description, counter, object
 * name, threshold, email, script, priority, enabled flag, then vhost or filter entries) and passes
 * it to cmd.Run. When an option is left off, the handler uses the value from the existing record
 * that ClusterData.TryGetPolicyRecord returns. That is how an update keeps the fields it does not
 * name.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.CommandLine.Completions;
using System.Linq;
using System.Threading.Tasks;

using ObtaLio;
using static ObtaLio.DxVhostInfo;
using static ObtaLio.PolicyObjectType;

namespace DxCmd.Commands.Policy
{
    /// <summary>
    /// One instance serves one object kind, held in Kind, or serves notification filters when built
    /// with the parameterless constructor.
    /// </summary>
    public class PolicySubcommand : Subcommand
    {
        /// <summary>
        /// Only the first constructor sets Kind, so ObjectType and GetCounters depend on that
        /// constructor having been used.
        /// </summary>
        public ParameterType Kind { get; private set; }
        /// <summary>
        /// GetCounters uses this to filter the default counter tables down to counters for this
        /// kind of object.
        /// </summary>
        public PolicyObjectType ObjectType => Kind.ToPolicyObjectType();

        /// <summary>
        /// Registers add-/update- commands for each policy type. Example: with Kind = Node the
        /// commands are add-allocation, add-performance, add-system, update-allocation,
        /// update-performance and update-system, six in all. Any other kind gets only the four
        /// allocation and performance commands.
        /// </summary>
        public PolicySubcommand(ParameterType obj, string? description = null)
            : base("policy", description ?? $"Add, update, and remove policies for {obj.ToHelpString()}s.")
        {
            Kind = obj;

            Add(AddPolicy(PolicyType.Allocation));
            Add(AddPolicy(PolicyType.Performance));
            
            if (Kind == ParameterType.Node)
                Add(AddPolicy(PolicyType.System));
            
            Add(UpdatePolicy(PolicyType.Allocation));
            Add(UpdatePolicy(PolicyType.Performance));
            
            if (Kind == ParameterType.Node)
                Add(UpdatePolicy(PolicyType.System));
        }

        /// <summary>
        /// Builds the filter-style variant: notification add/update plus get and remove, none of
        /// which use Kind.
        /// </summary>
        public PolicySubcommand()
            : base("policy", "Add and update notification policies, remove policies, and get policy details.")
        {
            Add(AddFilter());
            Add(GetPolicy());
            Add(Remove());
            Add(UpdateFilter());
        }


        [Products(Product.DxEnterprise)]
        static DxCommand Remove(string? name = null)
        {
            // "remove-policy" is an alias, so the command answers to either name.
            DxCommand cmd = new(name ?? "remove", "Remove a policy.", new string[] { "remove-policy" });
            DxOption<PolicyType> typeOpt = new(ParameterType.Type, $"The type of policy to remove. Acceptable values: {string.Join(", ", Enum.GetNames(typeof(PolicyType)))}");
            DxOption<string> policyOpt = new(ParameterType.Policy);
            policyOpt.EnableDxCompletions(true, false, null);
            typeOpt.IsRequired = true;
            policyOpt.IsRequired = true;
            cmd.Add(policyOpt);
            cmd.Add(typeOpt);
            // The handler receives its values in the order of the options passed after it
            // (typeOpt, then policyOpt). So the lambda's "policy" parameter is the PolicyType and
            // "id" is the policy ID string.
            cmd.SetHandler(async (policy, id) =>
            {
                // Maps the enum to the record type keys used elsewhere in this class. ALLOC, PERF
                // and SYSTEM match the keys from GetCounters, and FILTER matches the notification
                // handler. An unlisted value yields an empty string.
                var trimmedPolicy = policy switch
                {
                    PolicyType.Allocation => "ALLOC",
                    PolicyType.Performance => "PERF",
                    PolicyType.System => "SYSTEM",
                    PolicyType.Notification => "FILTER",
                    _ => "",
                };
                return await cmd.Run(trimmedPolicy, id);
            }, typeOpt, policyOpt);
            return cmd;
        }

        [Products(Product.DxEnterprise)]
        static DxCommand AddFilter() => CreateFilterCommand("add");
        [Products(Product.DxEnterprise)]
        static DxCommand UpdateFilter() => CreateFilterCommand("update");



        [Products(Product.DxEnterprise)]
        static DxCommand GetPolicy(string? cmdName = null)
        {
            // The ID option is optional here, so one command serves both a single lookup and a
            // full listing.
            DxCommand cmd = new(cmdName ?? "get", "Get the details for one or all policies.", new string[] { "get-policy", "get-policies" });
            DxOption<string> policyOpt = new(ParameterType.Policy);
            policyOpt.EnableDxCompletions(false, false, null);
            DxOption<MessageFormat> formatOpt = new(Utils.GetAllFormats());
            cmd.Add(policyOpt);
            cmd.Add(formatOpt);
            // The middle argument is 1 when no ID was given (all policies) and 0 when an ID was
            // given; Run interprets that flag.
            cmd.SetHandler((id, format) => cmd.Run(format, string.IsNullOrEmpty(id) ? 1 : 0, id), policyOpt, formatOpt);
            return cmd;
        }


        /// <summary>
        /// Produces "add-notification" or "update-notification", with the alias "add-policy" or
        /// "update-policy", sharing one handler that builds a FILTER record.
        /// </summary>
        static DxCommand CreateFilterCommand(string action)
        {
            var cmd = new DxCommand($"{action}-notification", $"{action.Capitalize()} a {Context.Keyword.Cluster} notification policy.", new[] { $"{action}-policy" });

            (DxOption<string> descOpt, DxOption<List<string>> emailOpt, DxOption<bool> disabledOpt, DxOption<string> guidOpt) = GetBaseOpts(action);

            // Severity names are parsed into FilterSeverity values, which the handler later writes
            // as integer codes.
            var severityOpt = new DxOption<List<FilterSeverity>>(ParameterType.Severity, ar => Shared.RemoveEnumCommas<FilterSeverity>(ar), false, $"One or more severity levels that trigger a notification. If no severity level is provided, alerts will be triggered for all {Context.Keyword.Cluster} events. Acceptable values: {string.Join(", ", Enum.GetNames(typeof(DxComLogSeverity)))}");

            // Each target option turns every token into "app=" plus the identity that
            // ToAppIdentity produces for that kind. These strings go straight into the filter
            // list.
            DxOption<List<string>> MakeAppOption(ParameterType k)
            {
                var opt = new DxOption<List<string>>(k, result => result.Tokens.Select(t => $"app={k.ToAppIdentity(t.Value)}").ToList(), multi: false, helpText: GetAppHelpText(k));
                // Only on add may the option appear with no value; on update the default arity
                // applies.
                if (action.Equals("add")) 
                    opt.Arity = ArgumentArity.ZeroOrOne;

                // The validator splits each converted value at ':' and uppercases the second part.
                // It then checks that part against the completion list for the kind, so each
                // converted value must contain a ':'. A null list throws instead of validating.
                opt.AddValidator(result => Shared.Validate(result, result.Option.Arity.MaximumNumberOfValues, false, "option", result.GetValueOrDefault<List<string>>()?.Select(s => s.Split(':')[1].ToUpper()).ToList() ?? throw new NullReferenceException(), CompletionParser.GetCompletionList(k)));
                return opt;
            }

            var dockerOpt = MakeAppOption(ParameterType.Docker);
            var nodeOpt = MakeAppOption(ParameterType.Node);
            var vhostOpt = MakeAppOption(ParameterType.Vhost);
            var instanceOpt = MakeAppOption(ParameterType.Instance);
            var serviceOpt = MakeAppOption(ParameterType.Service);
            var agOpt = MakeAppOption(ParameterType.AvailabilityGroup);
            var fsOpt = MakeAppOption(ParameterType.FileShare);

            // An update must name the policy it changes. On add, a missing ID is replaced by a new
            // GUID when the record is built.
            if (!action.Equals("add"))
                guidOpt.IsRequired = true;

            cmd.AddRange(guidOpt, severityOpt, dockerOpt, nodeOpt, vhostOpt, instanceOpt, serviceOpt, agOpt, fsOpt, descOpt, emailOpt, disabledOpt);

            cmd.SetHandler((Func<InvocationContext, Task<int>>)(async (ctx) =>
            {
                ParseResult result = ctx.ParseResult;
                // A null OptionResult means the option was not on the command line. Each field
                // below then falls back to the stored record instead of being cleared.
                OptionResult? emailResult = result.FindResultFor(emailOpt);
                OptionResult? descResult = result.FindResultFor(descOpt);
                OptionResult? disabledResult = result.FindResultFor(disabledOpt);
                OptionResult? severityResult = result.FindResultFor(severityOpt);
                OptionResult? dockerResult =     result.FindResultFor(dockerOpt);
                OptionResult? nodeResult =       result.FindResultFor(nodeOpt);
                OptionResult? vhostResult =      result.FindResultFor(vhostOpt);
                OptionResult? instanceResult =   result.FindResultFor(instanceOpt);
                OptionResult? serviceResult =    result.FindResultFor(serviceOpt);
                OptionResult? agResult =         result.FindResultFor(agOpt);
                OptionResult? fsResult =         result.FindResultFor(fsOpt);
                string? guid = result.GetValue(guidOpt);

                // On add this lookup may run with a null ID. The result is still used to prefill
                // fields if a record with the given ID exists.
                var existingPolicy = await ClusterData.TryGetPolicyRecord("FILTER", guid!);
                if (existingPolicy is null && !action.Equals("add"))
                {
                    Console.WriteLine($"Could not retrieve policy information using ID {guid}");
                    return 1;
                }

                // Fixed positional layout shared with the performance/allocation handler, with
                // empty slots where a filter has nothing. The enabled slot inverts --disable:
                // passing it as true writes "False". If the option is absent and no record exists,
                // the slot is "True".
                List<string> newPolicy = new() { "FILTER", (guid ??= Guid.NewGuid().ToString()), 
                
                    (descResult is not null ? result.GetValue(descOpt) : existingPolicy?.Properties.FirstOrDefault(p => p.Key.Equals("description")).Value) ?? "",

                    "", "", "", // no counter, object name, or threshold for a filter policy
                    
                    emailResult is not null ? string.Join(",", result.GetValue(emailOpt) ?? Enumerable.Empty<string>()) : existingPolicy?.Actions.FirstOrDefault(a => a.Key.Equals("email")).Value?.Param ?? "",

                    "", "", // no script or priority for a filter policy

                    disabledResult is not null ? (!result.GetValue(disabledOpt)).ToString(): existingPolicy?.Enabled.ToString() ?? "True",
                };

                // Each slot is either the new option value or the first stored filter that matches
                // the key or app identity for that kind. Example: --severity Warning Critical
                // gives "severity=1,severity=3".
                List<string?> filters = new() {
                    severityResult is not null ? string.Join(",", result.GetValue(severityOpt)?.Select(s => $"severity={(int)s}") ?? new List<string>()) : existingPolicy?.Filters.FirstOrDefault(f => f.Contains("severity=")),
                    
                    dockerResult is not null ? string.Join(",", result.GetValue(dockerOpt) ?? new()) : existingPolicy?.Filters.FirstOrDefault(f => f.Contains("docker=") || FilterMatchesApp(f, dockerOpt.Kind)),
                    nodeResult is not null ? string.Join(",", result.GetValue(nodeOpt) ?? new()) : existingPolicy?.Filters.FirstOrDefault(f => f.Contains("node=") || FilterMatchesApp(f, nodeOpt.Kind)),
                    vhostResult is not null ? string.Join(",", result.GetValue(vhostOpt) ?? new()) : existingPolicy?.Filters.FirstOrDefault(f => f.Contains("vhost=") || FilterMatchesApp(f, vhostOpt.Kind)),
                    serviceResult is not null ? string.Join(",", result.GetValue(serviceOpt) ?? new()) : existingPolicy?.Filters.FirstOrDefault(f => f.Contains("service=") || FilterMatchesApp(f, serviceOpt.Kind)),
                    instanceResult is not null ? string.Join(",", result.GetValue(instanceOpt) ?? new()) : existingPolicy?.Filters.FirstOrDefault(f => f.Contains("instance=") || FilterMatchesApp(f, instanceOpt.Kind)),
                    agResult is not null ? string.Join(",", result.GetValue(agOpt) ?? new()) : existingPolicy?.Filters.FirstOrDefault(f => f.Contains("ags=") || FilterMatchesApp(f, agOpt.Kind)),
                    fsResult is not null ? string.Join(",", result.GetValue(fsOpt) ?? new()) : existingPolicy?.Filters.FirstOrDefault(f => f.Contains("fileshare=") || FilterMatchesApp(f, fsOpt.Kind))
                };
                // Slots that are null or empty are dropped, so a filter neither given nor stored
                // does not appear. The remaining filters follow the fixed fields in the order
                // listed above.
                newPolicy.AddRange(filters.Where(s => !string.IsNullOrEmpty(s))!);

                int status = await cmd.Run(newPolicy);
                return status;
            }));

            return cmd;
        }

        /// <summary>
        /// Shared by both command builders so description, email, disable and ID options behave
        /// alike for every policy type.
        /// </summary>
        static (DxOption<string>, DxOption<List<string>>, DxOption<bool> /* disabled */, DxOption<string> /* guid */) GetBaseOpts(string action)
        {
            var descOpt = new DxOption<string>(ParameterType.Description, null, ParameterType.Policy.ToHelpString());
            var disabledOpt = new DxOption<bool>(ParameterType.Disable, action == "add" ? "Create the policy, but do not enable it." : "Disable this policy.");
            var guidOpt = new DxOption<string>(ParameterType.Policy);
            // Update completes from existing policy IDs; add instead explains that an ID is
            // optional.
            if (action.Equals("update"))
                guidOpt.EnableDxCompletions(true, false, null);
            else
                guidOpt.Description = $"An ID to assign to the policy. If an ID is not provided, the command will generate a GUID on your behalf.";
            // Email addresses are split on commas by RemoveCommas and joined back with commas when
            // the record is built.
            var emailOpt = new DxOption<List<string>>(ParameterType.Email, ar => Shared.RemoveCommas(ar), false, $"The email addresses to send the alert to.");

            return (descOpt, emailOpt, disabledOpt, guidOpt);
        }
    
        DxCommand AddPolicy(PolicyType policyType)     => CreatePolicyCommand("add", policyType);
        DxCommand UpdatePolicy(PolicyType policyType)  => CreatePolicyCommand("update", policyType);
        
        /// <summary>
        /// Example: action "update" with PolicyType.Performance gives the command
        /// "update-performance" with the alias "update-policy".
        /// </summary>
        DxCommand CreatePolicyCommand(string action, PolicyType policyType)
        {
            var cmd = new DxCommand($"{action}-{policyType.ToString().ToLower()}", $"{action.Capitalize()} {policyType.ToString().ToLower().PrefixArticle()} policy for {Kind.ToHelpString().PrefixArticle()}.", new[] { $"{action}-policy" });
            // Key is the record type written first in the record (PERF, ALLOC or SYSTEM). Value is
            // the list of counter names offered for completion and help.
            var counters = GetCounters(policyType);

            var (descOpt, emailOpt, disabledOpt, guidOpt) = GetBaseOpts(action);
            var scriptOpt = new DxOption<string>(ParameterType.Path, "The full path to a script to invoke when the policy is triggered.");
            var priorityOpt = new DxOption<int>(ParameterType.Priority, "The priority level for this policy.");
            ExtensionMethods.FromRange(priorityOpt, 0, 4);
            // The default makes the priority result exist even when the user omits it. The handler
            // checks IsImplicit so that an update does not overwrite the stored priority with 0.
            priorityOpt.SetDefaultValue(0);

            priorityOpt.AddValidator(result =>
            {
                if (result.GetValueOrDefault<int>() < 0 || result.GetValueOrDefault<int>() > 5)
                    result.ErrorMessage = "Priority must be an integer between 0-5.";
            });

            // The object name option takes its parameter type from Kind, so its name and
            // completions follow the object kind.
            var nameOpt = new DxOption<string>(Kind, null, null, true);
            nameOpt.EnableDxCompletions(true, false, null);
            nameOpt.IsRequired = true;
            var vhostOpt = new DxOption<string>(ParameterType.Vhost);
            vhostOpt.EnableDxCompletions(true, false, null);
            vhostOpt.IsRequired = true;

            var counterOpt = new DxOption<string>(ParameterType.Counter, $"The performance counter or type of resource to monitor. Acceptable values: {string.Join(", ", counters.Value)}");
            counterOpt.AddCompletions(counters.Value);
            counterOpt.ArgumentHelpName = counterOpt.Name;
            counterOpt.IsRequired = true;
            // The parser needs the counter to pick a unit. It takes the counter from the option
            // or, on update where the counter option is not registered, from the stored record.
            // Disk and network counters become GB. Memory counters without "%" become MB.
            // Working-set counters without "%" reach the GB branch, because the unit test looks
            // only for "memory". Processor and other counters pass through unchanged.
            var thresholdOpt = new DxOption<string>(ParameterType.Threshold,
                result =>
                {
                    string? guid = result.GetValue(guidOpt);
                    // The lookup is asynchronous but parse delegates are synchronous, so .Result
                    // blocks until the record is read.
                    string? counter = result.GetValue(counterOpt) ?? ClusterData.TryGetPolicyRecord(counters.Key, guid)?.Result?.Counter;
                    var thresh = result.Tokens[0].Value;
                    switch (counter)
                    {
                        case null:
                            return thresh;
                        case var c when c.Contains("disk") || c.Contains("network"):
                        case var c2 when (c2.Contains("memory") || c2.Contains("working-set")) && !thresh.Contains("%"):
                            try
                            {
                                return new ByteSize(thresh).ConvertAndRound(counter.Contains("memory") ? ByteSize.SizeUnit.MB : ByteSize.SizeUnit.GB).ToString();
                            }
                            catch (FormatException)
                            {
                                return thresh; // not a size: the validator below refuses it
                            }
                        default:
                            return thresh;
                    }
                },
                multi: false, helpText: "The performance threshold that triggers an alert.");

            // Runs after parsing and skips the check when either the counter or the threshold
            // cannot be found. ValidatePolicyThreshold decides, and the counter name only picks
            // the error text.
            thresholdOpt.AddValidator(result =>
            {
                string? guid = result.GetValue(guidOpt);
                string? counter = result.GetValue(counterOpt);
                if (counter is null) counter = ClusterData.TryGetPolicyRecord(counters.Key, guid).Result?.Counter;
                var thresh = result.GetValue(thresholdOpt);
                if (counter is null || thresh is null) return;
                bool validity = DxVhostInfo.ValidatePolicyThreshold(counters.Key, counter, thresh);
                if (!validity)
                {
                    switch (counter)
                    {
                        case var c when c.Contains("processor"):
                            result.ErrorMessage = $"{counter} must be a percentage 0-100%.";
                            break;
                        case var c2 when c2.Contains("memory") || c2.Contains("working-set"):
                            result.ErrorMessage = $"{counter} must be a percentage 0-100% or a size.";
                            break;
                        default:
                            result.ErrorMessage = $"{counter} must be a size.";
                            break;
                    };
                }
            });


            // Update registers only the ID and threshold here. Counter, object name and vhost then
            // always come from the stored record. Add requires the object, vhost, counter and
            // threshold.
            if (action.Equals("update"))
            {
                guidOpt.IsRequired = true;
                cmd.AddRange(guidOpt, thresholdOpt);
            }
            else
            {
                thresholdOpt.IsRequired = true;
                cmd.AddRange(nameOpt, vhostOpt, counterOpt, thresholdOpt, guidOpt);
            }

            cmd.AddRange(priorityOpt, scriptOpt, descOpt, emailOpt, disabledOpt);
            
            // Command-level check on the ID. An update must find an existing record. An add fails
            // if a record with the given ID already exists.
            cmd.AddValidator(result =>  // validation to ensure guid checks out
            {
                string? guid = result.GetValue(guidOpt);
                DxVhostInfo.PolicyRecord? record = ClusterData.TryGetPolicyRecord(counters.Key, guid).Result;
                if (record is null && action.Equals("update"))
                {
                    result.ErrorMessage = $"Could not retrieve policy information using ID {guid}"; return;
                }
                else if (record is not null && action.Equals("add"))
                {
                    result.ErrorMessage = $"Policy '{guid}' already exists. Use the 'update' command for this policy to change it.";
                    return;
                }
            });

            cmd.SetHandler((Func<InvocationContext, Task<int>>)(async ctx =>
            {
                ParseResult result = ctx.ParseResult;
                OptionResult? nameResult = result.FindResultFor(nameOpt);
                OptionResult? vhostResult = result.FindResultFor(vhostOpt);
                OptionResult? counterResult = result.FindResultFor(counterOpt);
                OptionResult? thresholdResult = result.FindResultFor(thresholdOpt);
                OptionResult? priorityResult = result.FindResultFor(priorityOpt);
                OptionResult? scriptResult = result.FindResultFor(scriptOpt);
                OptionResult? descResult = result.FindResultFor(descOpt);
                OptionResult? emailResult = result.FindResultFor(emailOpt);
                OptionResult? disabledResult = result.FindResultFor(disabledOpt);
                string? guid = result.GetValue(guidOpt);

                // On add without an ID this lookup runs with null. Any record it returns is used
                // only for fallbacks.
                var existingPolicy = await ClusterData.TryGetPolicyRecord(counters.Key, guid!);
                
                // Counter, object name and threshold throw when neither given nor stored, since
                // the record cannot be built without them. The object name and vhost are
                // uppercased. Priority is read from the stored "qos" action unless it was set
                // explicitly.
                List<string> newPolicy = new() { counters.Key, (guid ??= Guid.NewGuid().ToString()), 
                
                    (descResult is not null ? result.GetValue(descOpt) : existingPolicy?.Properties.FirstOrDefault(p => p.Key.Equals("description")).Value) ?? "",
                    
                    (counterResult is not null ? result.GetValue(counterOpt) : existingPolicy?.Counter) ?? throw new NullReferenceException(nameof(counterOpt)),
                    (nameResult is not null ? result.GetValue(nameOpt) : existingPolicy?.ObjectName)?.ToUpper() ?? throw new NullReferenceException(nameof(nameOpt)),
                    (thresholdResult is not null ? result.GetValue(thresholdOpt) : existingPolicy?.Properties.FirstOrDefault(p => p.Key.Equals("threshold")).Value) ?? throw new NullReferenceException(nameof(thresholdOpt)),

                    emailResult is not null ? string.Join(",", result.GetValue(emailOpt) ?? Enumerable.Empty<string>()) : existingPolicy?.Actions.FirstOrDefault(a => a.Key.Equals("email")).Value?.Param ?? "",
                    
                    (scriptResult is not null ? result.GetValue(scriptOpt) : existingPolicy?.Actions.FirstOrDefault(a => a.Key.Equals("script")).Value?.Param) ?? "",

                    priorityResult is not null && !(priorityResult.IsImplicit && action.Equals("update")) ? result.GetValue(priorityOpt).ToString() : existingPolicy?.Actions.FirstOrDefault(a => a.Key.Equals("qos")).Value?.Param ?? "",
                    
                    disabledResult is not null ? (!result.GetValue(disabledOpt)).ToString() : existingPolicy?.Enabled.ToString() ?? "True",

                    (vhostResult is not null ? result.GetValue(vhostOpt)?.ToUpper() : existingPolicy?.Vhost) ?? "", // none read back for a node (system constraint) policy
                    

                }!;

                // Unlike the filter handler, this one passes the list as an array.
                int status = await cmd.Run(newPolicy.ToArray());
                return status;
            }));


            return cmd;
        }

        /// <summary>
        /// Perf and Alloc keep only default table entries whose fourth item equals ObjectType,
        /// returning their first item as the counter name. System offers only "system-down". Any
        /// other type, such as Notification, throws.
        /// </summary>
        KeyValuePair<string, string[]>  GetCounters(PolicyType policyType) => policyType switch
        {
            PolicyType.Performance => new("PERF", DxVhostInfo.PerfPolicyInfoDefault.Where(i => i.Item4 == ObjectType).Select(i => i.Item1).ToArray()),
            PolicyType.Allocation =>  new("ALLOC", DxVhostInfo.AllocPolicyInfoDefault.Where(i => i.Item4 == ObjectType).Select(i => i.Item1).ToArray()),
            PolicyType.System => new("SYSTEM", new[] { "system-down" }),
            _ => throw new NotImplementedException(Kind.ToHelpString()),
        };

        internal static string GetAppHelpText(ParameterType obj) => $"The names of one or more {obj.ToHelpString()}s this policy will apply to.";

        /// <summary>
        /// Uses the identity produced for a null name as a marker for the kind, and matches any
        /// stored filter that contains it.
        /// </summary>
        internal static bool FilterMatchesApp(string s, ParameterType k) => s.Contains(k.ToAppIdentity(null));

        /// <summary>
        /// The integer values are what the notification handler writes into "severity=N" filter
        /// entries.
        /// </summary>
        private enum FilterSeverity
        {
            Information = 0,
            Warning = 1,
            Error = 2,
            Critical = 3,
        }
    }
}
