/*
 * Holds the built-in defaults and lookup helpers for the node database object. Static tables list
 * the global settings, the performance and allocation policy types, the ACL container for each
 * record type, and an application-type registry that the static constructor fills. Reset puts
 * every per-instance collection into its empty, unobtained state, and the public constructor calls
 * it. Application lookups build an uppercase "prefix:NAME" key from the registry, then scan the
 * vhosts for one that holds the key and contains the node. Node membership checks the vhost's own
 * nodes first, then the vhosts that are members of a super group.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

#nullable enable

namespace ObtaLio
{
    /// <summary>
    /// Wrapper for the DXVHOST node database.
    /// </summary>
    public partial class DxVhostInfo : PermissionedObject
    {
        /// <summary>
        /// Default (global) dxvhost setting records.
        /// </summary>
        public static GlobalSettingInfo[] KnownGlobalSettings = new GlobalSettingInfo[]
        {
            new GlobalSettingInfo { ID = "cluster.description", Name = "GroupDescription", Category = "General", ValueType = "string", DefaultValue = "", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The server group description." },
            new GlobalSettingInfo { ID = "timeout.clientlogin", Name = "ClientLoginTimeout", Category = "Timeouts", ValueType = "int", DefaultValue = "14", FeaturesRequired = "CLUST,NAT,TUN", ServiceOwner = "dxvhost", Description = "Remote client login timeout, in seconds.", Internal = true },
            new GlobalSettingInfo { ID = "timeout.ags", Name = "AgsTimeout", Category = "Timeouts", ValueType = "int", DefaultValue = "30", FeaturesRequired = "AGS", ServiceOwner = "dxvhost", Description = "The duration the system will wait for an availability group to initialize after adding an availability group, in seconds.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "timeout.pathrecheck", Name = "PathRecheckTimeout", Category = "Timeouts", ValueType = "int", DefaultValue = "120", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The duration the system path watcher will wait before re-checking application paths, in seconds. This is also the maximum duration the system will take to notice an inaccessible path.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "timeout.vhost_retry", Name = "VhostRetryTimeout", Category = "Timeouts", ValueType = "int", DefaultValue = "120", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The duration the system will wait after a Vhost start failure before attempting another, in seconds.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "delay.stopnode", Name = "DelayStopNode", Category = "Timeouts", ValueType = "int", DefaultValue = "2", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The deactivation delay of an IP address after the address is removed (prevents false-positive duplicate addresses), in seconds.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "delay.startnode", Name = "DelayStartNode", Category = "Timeouts", ValueType = "int", DefaultValue = "4", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The activation delay of an IP address after the address is added, in seconds.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "timeout.script", Name = "ScriptTimeout", Category = "Timeouts", ValueType = "int", DefaultValue = "300", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The timeout period for a pre/post script to complete before taking actions, in seconds.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "timeout.docker", Name = "DockerTimeout", Category = "Timeouts", ValueType = "int", DefaultValue = "5", FeaturesRequired = "DCK", ServiceOwner = "dxvhost", Description = "The timeout period for a Docker container to return a running state after the container is added to a Vhost, in seconds.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "timeout.filesystem", Name = "FileSystemTimeout", Category = "Timeouts", ValueType = "int", DefaultValue = "120", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The timeout period for a system path to appear before taking action, in seconds.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "timeout.sql", Name = "SqlServerConnectTimeout", Category = "Timeouts", ValueType = "int", DefaultValue = "45", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The timeout period for connecting to SQL Server, in seconds.  0 = timeout disabled.", Products = "DxEnterprise,DxPlus" },
            new GlobalSettingInfo { ID = "timeout.sql.startup", Name = "SqlServerStartupTimeout", Category = "Timeouts", ValueType = "int", DefaultValue = "300", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The timeout period for SQL Server to start, in seconds.  0 = timeout disabled.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "timeout.sql.shutdown", Name = "SqlServerShutdownTimeout", Category = "Timeouts", ValueType = "int", DefaultValue = "300", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The timeout period for SQL Server to cleanly shut down, in seconds.  0 = timeout disabled.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "timeout.scriptupgrade", Name = "ScriptUpgradeTimeout", Category = "Timeouts", ValueType = "int", DefaultValue = "0", FeaturesRequired = "SQL", ServiceOwner = "dxvhost", Description = "The timeout period for a starting SQL instance to complete script upgrade mode, in seconds.  0 = timeout disabled.", Products = "DxEnterprise", Internal = true },
            new GlobalSettingInfo { ID = "timeout.createprocess", Name = "CreateProcessTimeout", Category = "Timeouts", ValueType = "int", DefaultValue = "30", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The timeout period for creating a new worker process, in seconds.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "instance.regexcept", Name = "SQLRegistryReplicationExceptions", Category = "General", ValueType = "string", DefaultValue = "", FeaturesRequired = "SQL", ServiceOwner = "dxvhost", Description = "List of registry paths and prefixes to exclude from replication, comma-delimited.  Syntax: <+|-><S|V>:<subpath>.  \"+\" causes <subpath> to be excluded from replication, \"-\" causes <subpath> to be included.  \"S\" indicates that <subpath> refers to a key, \"V\" a value.", Products = "DxEnterprise", Internal = true },
            new GlobalSettingInfo { ID = "activation.enabled", Name = "AutoReactivateEnabled", Category = "Licensing", ValueType = "bool", DefaultValue = "false", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "Enable or disable automatic re-activation." },
            new GlobalSettingInfo { ID = "activation.server", Name = "AutoReactivateServer", Category = "Licensing", ValueType = "string", DefaultValue = "activation.example", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "Server to use for automatic re-activation.", Internal = true },
            new GlobalSettingInfo { ID = "http.enabled", Name = "HttpEnabled", Category = "General", ValueType = "bool", DefaultValue = "true", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "Enable or disable the built-in HTTP server used for web administration.", Internal = true },
            new GlobalSettingInfo { ID = "http.port", Name = "HttpPort", Category = "General", ValueType = "int", DefaultValue = "7985", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "Listening port for built-in HTTP server used for web administration.", Internal = true },
            new GlobalSettingInfo { ID = "admin.session.maxage", Name = "AdminSessionMaxAge", Category = "General", ValueType = "int", DefaultValue = "900", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "Maximum age of administration session cookie, in seconds."},
            new GlobalSettingInfo { ID = "sql.agentalert.enabled", Name = "SqlAgentAlertsEnabled", Category = "SQL", ValueType = "bool", DefaultValue = "true", FeaturesRequired = "SQL", ServiceOwner = "dxvhost", Description = "Enable availability alerts for SQL Agent.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "sql.domainname", Name = "SqlDomainName", Category = "SQL", ValueType = "string", DefaultValue = "", FeaturesRequired = "SQL", ServiceOwner = "dxvhost", Description = "Domain suffix to use when connecting to SQL Server with Kerberos authentication", Products = "DxEnterprise,DxPlus" },
            new GlobalSettingInfo { ID = "sql.connectionredundancy", Name = "SqlConnectionRedundancy", Category = "SQL", ValueType = "int", DefaultValue = "1", FeaturesRequired = "SQL", ServiceOwner = "dxvhost", Description = "Number of redundant connections to retain for SQL Server health monitoring.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "use.agsmonitor2", Name = "UseAgsMonitor2", Category = "AGS", ValueType = "bool", DefaultValue = "false", FeaturesRequired = "AGS", ServiceOwner = "dxvhost", Description = "Use sp_server_diagnostics health monitoring for Availability Groups. Note: run 'dxcli reload-monitored-ags <target_node>' to commit.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "ags.demotedelay", Name = "DemoteDelay", Category = "AGS", ValueType = "int", DefaultValue = "3", FeaturesRequired = "AGS", ServiceOwner = "dxvhost", Description = "The duration the system waits after issuing a demotion for Availability Groups, in seconds, to allow all replicas to sync.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "ags.demoteoffline", Name = "DemoteOffline", Category = "AGS", ValueType = "bool", DefaultValue = "true", FeaturesRequired = "AGS", ServiceOwner = "dxvhost", Description = "Whether to set the primary replica offline on demotion for Availability Groups.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "ags.quorum", Name = "AgsQuorum", Category = "AGS", ValueType = "bool", DefaultValue = "false", FeaturesRequired = "AGS", ServiceOwner = "dxvhost", Description = "Enable or disable automatic quorum for Availability Groups.", Products = "DxEnterprise", Internal = true },
            new GlobalSettingInfo { ID = "ags.dbhealthcheck", Name = "AgsDbHealthCheck", Category = "AGS", ValueType = "bool", DefaultValue = "false", FeaturesRequired = "AGS", ServiceOwner = "dxvhost", Description = "Enable or disable database-level health checking for Availability Groups.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "ags.writelease", Name = "AgsWriteLease", Category = "AGS", ValueType = "bool", DefaultValue = "false", FeaturesRequired = "AGS", ServiceOwner = "dxvhost", Description = "Enable or disable write lease feature when creating Availability Groups.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "quorum.size", Name = "QuorumSize", Category = "Quorum", ValueType = "string", DefaultValue = "0", FeaturesRequired = "CLUST", ServiceOwner = "dxvhost", Description = "The required quorum size to be active. Value can be either number of alive members, a percent of the alive members, or the maximum down members. Default is zero (0).\n  E.g.\n    (1) = at least one alive member required\n    (-2) = up to two down members are allowed\n    (75%) = at least 75% of alive members required" },
            new GlobalSettingInfo { ID = "cluster.maintenance_mode", Name = "GroupMaintenanceMode", Category = "General", ValueType = "bool", DefaultValue = "false", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "Administratively disable automatic failovers for the entire group." },
            new GlobalSettingInfo { ID = "allocator.enabled", Name = "AllocatorEnabled", Category = "Allocation Settings", ValueType = "bool", DefaultValue = "true", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "Enable or Disable allocation.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "allocator.alerts", Name = "AllocatorAlerts", Category = "Allocation Settings", ValueType = "bool", DefaultValue = "true", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "Enable or Disable allocation alerts.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "interval.processor", Name = "IntervalProcessor", Category = "Sampling Intervals", ValueType = "int", DefaultValue = "120", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The duration the processor is sampled to calculate average use, in seconds.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "interval.memory", Name = "IntervalMemory", Category = "Sampling Intervals", ValueType = "int", DefaultValue = "1", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The duration the system memory is sampled to calculate average use, in seconds.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "interval.disk", Name = "IntervalDisk", Category = "Sampling Intervals", ValueType = "int", DefaultValue = "120", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The duration the disk I/O is sampled to calculate average use, in seconds.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "interval.network", Name = "IntervalNetwork", Category = "Sampling Intervals", ValueType = "int", DefaultValue = "120", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The duration the network is sampled to calculate average use, in seconds.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "interval.eventfilter", Name = "IntervalEventFilter", Category = "Sampling Intervals", ValueType = "int", DefaultValue = "15", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The duration to collect additional matching events for global alert policies before sending an email message, in seconds.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "perf_broadcast.enabled", Name = "PerfBroadcastEnabled", Category = "Broadcast Settings", ValueType = "bool", DefaultValue = "false", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "Enable or Disable performance statistics broadcast. True via UDP. False via TCP.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "garp.enable", Name = "GratuitousARP", Category = "Broadcast Settings", ValueType = "bool", DefaultValue = "true", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "Enable or Disable sending gratuitous ARP. Currently implemented on Linux only.", Products = "DxEnterprise", Internal=true },
            new GlobalSettingInfo { ID = "pathwatcher.enable", Name = "PathWatcher", Category = "Storage Management", ValueType = "bool", DefaultValue = "true", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "Enable or Disable Pathwatcher.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "diskwatcher.enable", Name = "DiskWatcher", Category = "Storage Management", ValueType = "bool", DefaultValue = "true", FeaturesRequired = "STO", ServiceOwner = "dxvhost", Description = "Enable or Disable failover based on availability of Vhost diskgroups.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "limit.processes", Name = "MaxProcesses", Category = "System Settings", ValueType = "int", DefaultValue = "10", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The number of processes the system allows to be worked on in parallel.", Products = "DxEnterprise" },
            new GlobalSettingInfo { ID = "witness.interval", Name = "WitnessInterval", Category = "Witness", ValueType = "int", DefaultValue = "5", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The interval to re-validate access to the witness, in seconds.", Internal = true },
            new GlobalSettingInfo { ID = "witness.timeout", Name = "WitnessTimeout", Category = "Witness", ValueType = "int", DefaultValue = "120", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The time to wait to acquire the witness before shutting down active applications, in seconds.", Internal = true },
            new GlobalSettingInfo { ID = "witness.path", Name = "WitnessPath", Category = "Witness", ValueType = "string", DefaultValue = "", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "The network share(s) used as cluster witness. Applicable for cluster with host-based bi-directional replication. Delimited by comma.\ne.g. \\\\server1\\share1", Internal = true },
            new GlobalSettingInfo { ID = "witness.user", Name = "WitnessUser", Category = "Witness", ValueType = "string", DefaultValue = "", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "User account used to access witness share(s) (e.g. Domain\\userName)", Internal = true },
            new GlobalSettingInfo { ID = "witness.password", Name = "WitnessUserPassword", Category = "Witness", ValueType = "string", DefaultValue = "", FeaturesRequired = "", ServiceOwner = "dxvhost", Description = "User password used to access witness share(s).", Internal = true }
        };

        /// <summary>
        /// Reset all settings to unobtained state.
        /// </summary>
        private void Reset()
        {
            // Each collection is replaced with a new, empty instance rather than cleared. Any
            // dictionary a caller obtained before Reset keeps its old contents and is detached
            // from this object.
            vhosts = new Dictionary<string, VhostRecord>();
            contacts = new Dictionary<string, ContactRecord>();
            policies = new Dictionary<PolicyId, PolicyRecord>();
            intervals = new Dictionary<string, int>();
            authenticators = new Dictionary<string, AuthenticatorRecord>();
            globalsettings = new Dictionary<string, string>();
            tunnels = new Dictionary<string, TunnelRecord>();
            addressfilters = new Dictionary<string, AddressFilter>();
            clients = new Dictionary<string, ClientRecord>();
            clientgroups = new Dictionary<string, ClientGroupRecord>();
            // The credential store is also rebuilt, so no credential loaded before Reset survives
            // it.
            credentials = new CredentialStore();
            // The ACL container array has fourteen slots and only slot 0 is filled here. Every
            // other slot stays null until other code assigns it.
            acl_containers = new PermissionedObject[14];
            // Slot 0 refers to this database object itself, so permissions at that slot are
            // checked against the object's own Acl.
            acl_containers[0] = this;
            // No SMTP configuration exists after Reset; it stays null until one is loaded.
            smtp = null;
            sqlags = new Dictionary<string, SqlAgRecord>();
            // The sequence value is set to the largest ulong rather than zero, as part of the
            // unobtained state that Reset establishes.
            seq = ulong.MaxValue;
            // The object's own Acl is cleared together with the containers, so no permissions
            // carry over from before Reset.
            Acl = null;
        }

        /// <summary>
        /// Returns the application description for the object a performance policy targets, or null
        /// when no policy has that id.
        /// </summary>
        public string PerfAlertDetails(PolicyId pid)
        {
            PolicyRecord pr = null;

            // ApplicationDescription is reached only after TryGetPolicy succeeds, so pr is never
            // null when it is dereferenced.
            if (TryGetPolicy(pid, out pr))
                return ApplicationDescription(pr.ObjectIdentity);


            return null;
        }

        /// <summary>
        /// Finds the application with the given id on any vhost that the node belongs to, either
        /// directly or through a super-group member vhost. The first match in Vhosts enumeration
        /// order wins.
        /// </summary>
        public ApplicationRecord GetApplicationForNode(string appid, string node)
        {
            ApplicationRecord app = null;

            // The whole id, prefix included, is uppercased because application keys are matched in
            // uppercase. A null appid throws here.
            var appname = appid.ToUpper();
            foreach (var vhost in Vhosts)
            {
                // The application key is tested before membership, so the more costly node walk
                // only runs for vhosts that hold the application. If the key is found but the node
                // is not a member, app keeps a value, but the loop goes on and the final return is
                // an explicit null.
                if (vhost.Applications.TryGetValue(appname, out app) && NodeBelongsToVhost(vhost, node))
                    return app;
            }

            // Reached when no vhost both holds the application and contains the node.
            return null;
        }

        /// <summary>
        /// Resolves an application by its policy object type and bare name, building the prefixed
        /// key from the registry entry for that type.
        /// </summary>
        public ApplicationRecord GetApplicationForNode(PolicyObjectType apptype, string appname, string node)
        {
            // Example: a registered prefix_name "ab" with appname "Sales" gives "ab:SALES". The
            // other overload then uppercases it to "AB:SALES".
            if (_app_type_ids.TryGetValue(apptype, out var appreg))
                return GetApplicationForNode($"{appreg.prefix_name}:{appname.ToUpper()}", node);

            // Returns null when the type was never registered; no vhost search is made in that
            // case.
            return null;
        }

        /// <summary>
        /// Typed lookup that finds the registry entry by the CLR record type, so callers need not
        /// pass a prefix or policy type.
        /// </summary>
        public T GetApplicationForNode<T>(string appname, string node)
            where T : ApplicationRecord
        {
            // The base ApplicationRecord type has no single prefix, so callers must ask for a
            // concrete registered subclass.
            Trace.Assert(typeof(T) != typeof(ApplicationRecord));

            // The "as T" cast yields null if the record found under the key is not a T, so a
            // mismatch and a miss look the same to callers.
            if (_app_reg_info.TryGetValue(typeof(T), out var appreg))
                return GetApplicationForNode($"{appreg.prefix_name}:{appname.ToUpper()}", node) as T;

            // default(T) is null here because T is constrained to a reference type.
            return default(T);
        }

        /// <summary>
        /// Returns the failover target through which a node belongs to a vhost. That target is the
        /// node's own entry when the node is listed directly. For a super group, it is the member
        /// entry of the sub-vhost that contains the node.
        /// </summary>
        public FailoverTarget GetFailoverTargetForNode(VhostRecord vh, string node)
        {
            // The direct node list is checked first, so a node listed both directly and in a
            // member vhost resolves to its direct entry.
            if (vh.TryGetNode(node, out var target))
                return target;

            // Only super groups are searched through their members. For any other vhost, a node
            // not listed directly is not a member.
            if (vh.SuperGroup)
            {
                // Members are checked in order, and the first member vhost that contains the node
                // is returned.
                foreach (var member in vh.Members)
                {
                    // Only Vhost-type members whose name resolves through TryGetVhost are
                    // inspected, and other members are skipped. The sub-vhost is checked with its
                    // own TryGetNode only, so a node that sits inside a super group nested within
                    // this one is not found.
                    if (member.Type == FailoverTargetType.Vhost && TryGetVhost(member.Name, out var subvhost) && subvhost.TryGetNode(node, out target))
                        return member;
                }
            }

            // Null means the node belongs neither to the vhost nor to any member vhost that
            // resolves.
            return null;
        }

        /// <summary>
        /// Membership test used by GetApplicationForNode; it is true exactly when a failover target
        /// can be found.
        /// </summary>
        public bool NodeBelongsToVhost(VhostRecord vh, string node)
        {
            // Super-group membership counts, so a node inside a member vhost belongs to the outer
            // vhost too.
            return GetFailoverTargetForNode(vh, node) != null;
        }

        /// <summary>
        /// This creates a collection of properties used to define each registered performance policy result type.
        /// </summary>
        static Dictionary<string, PerfPolicyTypeInfo> _perf_policy_types = new Dictionary<string, PerfPolicyTypeInfo>()
        {
            {"processor-consumption", new PerfPolicyTypeInfo("processor", true, PolicyObjectType.System)},
            {"system-free-memory", new PerfPolicyTypeInfo("memory", true, PolicyObjectType.System)},
            {"system-networking", new PerfPolicyTypeInfo("network", true, PolicyObjectType.System)},
            {"system-disk-io", new PerfPolicyTypeInfo("disk", true, PolicyObjectType.System)},

            {"instance-processor", new PerfPolicyTypeInfo("processor", false,  PolicyObjectType.SqlInstance)},
            {"instance-working-set", new PerfPolicyTypeInfo("memory", false, PolicyObjectType.SqlInstance)},
            {"instance-networking", new PerfPolicyTypeInfo("network", false, PolicyObjectType.SqlInstance)},
            {"instance-disk-io", new PerfPolicyTypeInfo("disk", false, PolicyObjectType.SqlInstance)},

            {"service-processor", new PerfPolicyTypeInfo("processor", false,  PolicyObjectType.Service)},
            {"service-working-set", new PerfPolicyTypeInfo("memory", false, PolicyObjectType.Service)},
            {"service-networking", new PerfPolicyTypeInfo("network", false, PolicyObjectType.Service)},
            {"service-disk-io", new PerfPolicyTypeInfo("disk", false, PolicyObjectType.Service)},
            
            {"docker-processor", new PerfPolicyTypeInfo("processor", false,  PolicyObjectType.Docker)},
            {"docker-working-set", new PerfPolicyTypeInfo("memory", false, PolicyObjectType.Docker)},
            {"docker-networking", new PerfPolicyTypeInfo("network", false, PolicyObjectType.Docker)},
            {"docker-disk-io", new PerfPolicyTypeInfo("disk", false, PolicyObjectType.Docker)}
        };

        /// <summary>
        /// Allocation policy types use the same resource, system-constraint and object-type shape
        /// as the performance types. Only the system rows carry the constraint flag set to true,
        /// and each object type covers processor, memory, network and disk.
        /// </summary>
        static Dictionary<string, PerfPolicyTypeInfo> _alloc_policy_types = new Dictionary<string, PerfPolicyTypeInfo>()
        {
            {"alloc-node-processor", new PerfPolicyTypeInfo("processor", true, PolicyObjectType.System)},
            {"alloc-node-memory", new PerfPolicyTypeInfo("memory", true, PolicyObjectType.System)},
            {"alloc-node-network", new PerfPolicyTypeInfo("network", true, PolicyObjectType.System)},
            {"alloc-node-disk", new PerfPolicyTypeInfo("disk", true, PolicyObjectType.System)},

            {"alloc-instance-processor", new PerfPolicyTypeInfo("processor", false, PolicyObjectType.SqlInstance)},
            {"alloc-instance-memory", new PerfPolicyTypeInfo("memory", false, PolicyObjectType.SqlInstance)},
            {"alloc-instance-network", new PerfPolicyTypeInfo("network", false, PolicyObjectType.SqlInstance)},
            {"alloc-instance-disk", new PerfPolicyTypeInfo("disk", false, PolicyObjectType.SqlInstance)},

            {"alloc-service-processor", new PerfPolicyTypeInfo("processor", false, PolicyObjectType.Service)},
            {"alloc-service-memory", new PerfPolicyTypeInfo("memory", false, PolicyObjectType.Service)},
            {"alloc-service-network", new PerfPolicyTypeInfo("network", false, PolicyObjectType.Service)},
            {"alloc-service-disk", new PerfPolicyTypeInfo("disk", false, PolicyObjectType.Service)},
            
            {"alloc-docker-processor", new PerfPolicyTypeInfo("processor", false, PolicyObjectType.Docker)},
            {"alloc-docker-memory", new PerfPolicyTypeInfo("memory", false, PolicyObjectType.Docker)},
            {"alloc-docker-network", new PerfPolicyTypeInfo("network", false, PolicyObjectType.Docker)},
            {"alloc-docker-disk", new PerfPolicyTypeInfo("disk", false, PolicyObjectType.Docker)}
        };

        /// <summary>
        /// The instance property returns the shared static sequence, so every instance reports the
        /// same performance policy types.
        /// </summary>
        public IEnumerable<(string performance_policy_type, string resource, bool system_constraint, PolicyObjectType object_type)> PerfPolicyInfo => PerfPolicyInfoDefault;
        /// <summary>
        /// Select is lazy, so the tuples are re-projected from the dictionary on each enumeration.
        /// This initializer relies on _perf_policy_types appearing above it in the same file,
        /// because static initializers run in textual order and Select rejects a null source.
        /// </summary>
        public static readonly IEnumerable<(string performance_policy_type, string resource, bool system_constraint, PolicyObjectType object_type)> PerfPolicyInfoDefault = _perf_policy_types
            .Select(p => (p.Key, p.Value.Resource, p.Value.SystemConstraint, p.Value.ObjectType));

        /// <summary>
        /// Returns the shared static allocation sequence, just as PerfPolicyInfo does for
        /// performance types.
        /// </summary>
        public IEnumerable<(string performance_policy_type, string resource, bool system_constraint, PolicyObjectType object_type)> AllocPolicyInfo => AllocPolicyInfoDefault;
        /// <summary>
        /// This also depends on _alloc_policy_types being initialized earlier in the same file, for
        /// the same textual-order reason.
        /// </summary>
        public static readonly IEnumerable<(string performance_policy_type, string resource, bool system_constraint, PolicyObjectType object_type)> AllocPolicyInfoDefault = _alloc_policy_types
            .Select(p => (p.Key, p.Value.Resource, p.Value.SystemConstraint, p.Value.ObjectType));

        /// <summary>
        /// Builds an XML counter list from the performance policy types only; allocation types are
        /// not included. A fixed "system-down" counter with system scope always comes first.
        /// </summary>
        public static string BuildPolicyMetadata()
        {
            var sb = new System.Text.StringBuilder();

            // The opening tags are written once here and closed only after the loop, so the loop
            // output must stay inside result and counters.
            sb.Append("<?xml version=\"1.0\"  ?><result><counters>");
            sb.Append("<counter scope=\"system\">system-down</counter>");

            // The scope is "system" only for the System object type. Every other type, including
            // Service and Docker, is reported as "instance".
            foreach (var ppt in _perf_policy_types)
                sb.Append($"<counter scope=\"{(ppt.Value.ObjectType == PolicyObjectType.System ? "system" : "instance")}\" resource=\"{ppt.Value.Resource}\">{ppt.Key}</counter>");

            // Closes counters and then result, in the reverse order they were opened.
            sb.Append("</counters></result>");

            return sb.ToString();
        }

        #region Ordinary construction

        /// <summary>
        /// Create a default dxvhost object.
        /// </summary>
        public DxVhostInfo() : this(false) { }

        /// <summary>
        /// With skip_init true, no collection is created and every field stays null, so the caller
        /// must fill them before use. The public constructor always passes false.
        /// </summary>
        private DxVhostInfo(bool skip_init)
        {
            // The default path runs Reset, so a newly built object starts with empty collections
            // and a single filled ACL slot.
            if (!skip_init)
                Reset();
        }

        /// <summary>
        /// A static single-character array holding '=', so the same separator array can be reused
        /// on each call instead of being rebuilt.
        /// </summary>
        static readonly char[] _path_arg_sep = { '=' };
        
        /// <summary>
        /// Maps a record's exact CLR type to its ACL container id; subclasses match only if they
        /// are listed themselves. ClientRecord and ClientGroupRecord share the Clients container,
        /// while CredentialStore and MiscAclContainer both map to Root.
        /// </summary>
        static Dictionary<Type, AclContainerId> _object_acl_container_names = new Dictionary<Type, AclContainerId>()
        {
            { typeof(VhostRecord), AclContainerId.Vhosts },
            { typeof(PolicyRecord), AclContainerId.Policies },
            { typeof(WitnessRecord), AclContainerId.Witnesses },
            { typeof(AuthenticatorRecord), AclContainerId.Authenticators },
            { typeof(ClientRecord), AclContainerId.Clients },
            { typeof(ClientGroupRecord), AclContainerId.Clients },
            { typeof(TunnelRecord), AclContainerId.Tunnels },
            { typeof(AddressFilter), AclContainerId.AddressFilters },
            { typeof(SqlAgRecord), AclContainerId.SqlAgs },
            { typeof(CredentialStore), AclContainerId.Root },
            { typeof(MiscAclContainer), AclContainerId.Root }
        };

        /// <summary>
        /// Singleton object for detecting references to a container that has not had a value set for it yet.
        /// </summary>
        static readonly PermissionedObject _missing_container_sentinel = new MiscAclContainer();

        #endregion
        #region Application configuration structures

        /// <summary>
        /// Registry keyed by one of the two names passed to RegisterApplicationType.
        /// </summary>
        static Dictionary<string, ApplicationRegistrationInfo> _app_element_types = new Dictionary<string, ApplicationRegistrationInfo>();
        /// <summary>
        /// Registry keyed by the other registration name.
        /// </summary>
        static Dictionary<string, ApplicationRegistrationInfo> _app_prefix_types = new Dictionary<string, ApplicationRegistrationInfo>();
        /// <summary>
        /// Registry keyed by policy object type, read by the GetApplicationForNode overload that
        /// takes a PolicyObjectType.
        /// </summary>
        static Dictionary<PolicyObjectType, ApplicationRegistrationInfo> _app_type_ids = new Dictionary<PolicyObjectType, ApplicationRegistrationInfo>();
        /// <summary>
        /// Registry keyed by CLR record type, read by the generic GetApplicationForNode.
        /// </summary>
        static Dictionary<Type,ApplicationRegistrationInfo> _app_reg_info = new Dictionary<Type, ApplicationRegistrationInfo>();

        /// <summary>
        /// The static constructor runs after all static field initializers and before any static
        /// member is accessed or any instance is created. The registries therefore already exist,
        /// empty, when registration starts.
        /// </summary>
        static DxVhostInfo()
        {
            // Seven application types are registered, each with its record type, two names and its
            // policy object type. A type left out here makes every GetApplicationForNode overload
            // return null for it.
            RegisterApplicationType(typeof(InstanceRecord), "instance", "SQL", PolicyObjectType.SqlInstance);
            RegisterApplicationType(typeof(ServiceRecord), "service", "SVC", PolicyObjectType.Service);
            RegisterApplicationType(typeof(FileshareRecord), "fileshare", "VFS", PolicyObjectType.FileShare);
            RegisterApplicationType(typeof(DockerRecord), "docker", "DCK", PolicyObjectType.Docker);
            RegisterApplicationType(typeof(AgsRecord), "ags", "AGS", PolicyObjectType.Ags);
            RegisterApplicationType(typeof(PgsqlReplicationRecord), "pgsql-replication", "PGR", PolicyObjectType.PgsqlReplication);
            RegisterApplicationType(typeof(PgsqlSharedDiskRecord), "pgsql-shared", "PGS", PolicyObjectType.PgsqlSharedDisk);
        }

        #endregion
    }
}
