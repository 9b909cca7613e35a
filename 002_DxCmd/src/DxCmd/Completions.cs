/*
 * Runs admin commands against the cluster, parses their XML replies into records and turns those
 * records into shell completion items for command-line parameters. ClusterData holds one cached
 * Task per query: the first access starts the command, and later accesses await the same task.
 * CompletionParser starts one generator task per data source, chosen by product. Each generator
 * awaits its ClusterData task and appends items to a per-ParameterType list under a shared lock.
 * Completion delegates block until the generator that fills the requested kind has finished, then
 * optionally keep only items whose Detail string matches key/value filters. After a failure, a
 * shared flag makes later lookups return at once.
 */
using ObtaLio;
using System;
using System.Collections.Generic;
using System.CommandLine.Completions;
using System.Linq;
using System.Threading.Tasks;

namespace DxCmd
{
    /// <summary>
    /// Lazily fetched, process-wide cluster data. Each property returns the same Task on every
    /// access after the first, so the result and any fault are shared by all awaiters.
    /// </summary>
    public static class ClusterData
    {
        /// <summary>
        /// Cached query tasks, null until the matching property is first read.
        /// </summary>
        private static Task<DxVhostInfo> _dxVhostInfo;
        private static Task<DxClusterInfo> _dxClusterInfo;
        private static Task<List<GlobalSettingInfo>> _globalSettingsInfo;
        private static Task<List<ContactInfo>> _contactInfo;
        private static Task<Dictionary<string, List<DiskInfo>>> _diskInfo;
        private static Task<Dictionary<string, List<InstanceInfo>>> _instanceInfo;

        /// <summary>
        /// The ?? operator returns the stored task if there is one, otherwise starts the query and
        /// stores it. Because the Task is cached rather than its result, a faulted query stays
        /// cached and every later await rethrows the same failure.
        /// </summary>
        public static Task<DxVhostInfo> Vhosts => _dxVhostInfo ?? (_dxVhostInfo = GetDxVhostInfo());
        public static Task<DxClusterInfo> Cluster => _dxClusterInfo ?? (_dxClusterInfo = GetDxClusterInfo());
        public static Task<List<GlobalSettingInfo>> GlobalSettings => _globalSettingsInfo ?? (_globalSettingsInfo = GetGlobalSettingInfo());
        public static Task<List<ContactInfo>> Contacts => _contactInfo ?? (_contactInfo = GetContactInfo());
        public static Task<Dictionary<string, List<DiskInfo>>> Disks => _diskInfo ?? (_diskInfo = GetDiskInfo());
        public static Task<Dictionary<string, List<InstanceInfo>>> Instances => _instanceInfo ?? (_instanceInfo = GetInstanceInfo());

        /// <summary>
        /// Set just before RunCommand throws, after the server's error text has already been
        /// printed.
        /// </summary>
        public static bool ExceptionThrown { get; private set; }

        /// <summary>
        /// Opens an admin session, submits one command and awaits its completion. It returns the
        /// XML carried in the first parameter of the final response.
        /// </summary>
        private static async Task<System.Xml.XmlDocument> RunCommand(string action)
        {
            var session = await Connection.GetSession(new ConnectionConfig(false, true, 30000, MessageFormat.Text, "admin", null));
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            DxComMessage msg = new DxComMessage(action, DxComMessageType.Command);
            DxComCommandContext cmd = new DxComCommandContext(msg);
            session.SubmitCommand(cmd);
            await cmd;
            // A nonzero status is a failure, and Params[0] then holds the message text instead of
            // XML.
            if (cmd.final_response.Status != 0)
            {
                // A "not supported" reply yields an empty XmlDocument with no root element.
                // ContactInfo, DiskInfo and InstanceInfo.Load then find no nodes and return empty
                // collections instead of failing.
                if (cmd.final_response.Params[0].Contains("not supported"))
                {
                    return doc;
                }

                // Any other failure is fatal for this query. The thrown message names the action,
                // for example "Failed to run command 'get-disks'".
                ExceptionThrown = true;
                Utils.WriteError(cmd.final_response.Params[0]);
                throw new Exception($"Failed to run command '{action}'");
            }

            // LoadXml throws XmlException if the success payload is not well-formed XML.
            doc.LoadXml(cmd.final_response.Params[0]);
            return doc;
        }

        /// <summary>
        /// Each Get method pairs one command string with the Load parser of the matching record
        /// type.
        /// </summary>
        private static async Task<DxVhostInfo> GetDxVhostInfo()
        {
            return DxVhostInfo.Load(await RunCommand("get-vhosts"));
        }

        private static async Task<DxClusterInfo> GetDxClusterInfo()
        {
            return DxClusterInfo.Load(await RunCommand("get-cluster-nodes"));
        }

        private static async Task<List<GlobalSettingInfo>> GetGlobalSettingInfo()
        {
            // Copies the sequence returned by Load into a new List so the property type is fixed.
            return new List<GlobalSettingInfo>(GlobalSettingInfo.Load(await RunCommand("list-globalsettings-xml")));
        }

        private static async Task<List<ContactInfo>> GetContactInfo()
        {
            return ContactInfo.Load(await RunCommand("get-contacts"));
        }

        private static async Task<Dictionary<string, List<DiskInfo>>> GetDiskInfo()
        {
            return DiskInfo.Load(await RunCommand("get-disks"));
        }

        private static async Task<Dictionary<string, List<InstanceInfo>>> GetInstanceInfo()
        {
            return InstanceInfo.Load(await RunCommand("cluster-get-sql-instances"));
        }

        /// <summary>
        /// Returns null for a null or empty guid without touching vhost data. Otherwise it returns
        /// whatever TryGetPolicy puts in its out parameter, ignoring its bool result.
        /// </summary>
        public static async Task<DxVhostInfo.PolicyRecord> TryGetPolicyRecord(string policy, string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }

            // Upper-casing the guid means "ab12" and "AB12" build the same key.
            DxVhostInfo.PolicyId policyId = new DxVhostInfo.PolicyId(policy, guid.ToUpper());

            (await Vhosts).TryGetPolicy(policyId, out DxVhostInfo.PolicyRecord rec);

            return rec;
        }

        /// <summary>
        /// Awaiting Vhosts may start the get-vhosts command. An unknown name throws
        /// KeyNotFoundException with the name as its message.
        /// </summary>
        internal static async Task<DxVhostInfo.VhostRecord> GetVhostRecord(string vhostName)
        {
            if (!(await Vhosts).TryGetVhost(vhostName, out DxVhostInfo.VhostRecord rec))
            {
                throw new KeyNotFoundException(vhostName);
            }

            return rec;
        }
    }

    /// <summary>
    /// Contact name and e-mail, built directly or from a contact element.
    /// </summary>
    public class ContactInfo
    {
        public readonly string Name;
        public readonly string Email;

        public ContactInfo(string name, string email)
        {
            Name = name;
            Email = email;
        }

        /// <summary>
        /// XmlElement.GetAttribute returns an empty string for a missing attribute, so absent
        /// values become "" rather than null.
        /// </summary>
        public ContactInfo(System.Xml.XmlElement element)
        {
            Name = element.GetAttribute("name");
            Email = element.GetAttribute("email");
        }

        /// <summary>
        /// Reads every contact element under the contacts root. A document without them, including
        /// the empty one from an unsupported command, gives an empty list.
        /// </summary>
        public static List<ContactInfo> Load(System.Xml.XmlDocument doc)
        {
            List<ContactInfo> contacts = new List<ContactInfo>();
            var nodes = doc.SelectNodes("/contacts/contact");
            if (nodes != null && nodes.Count > 0)
            {
                foreach (System.Xml.XmlElement node in nodes)
                {
                    contacts.Add(new ContactInfo((System.Xml.XmlElement)node));
                }
            }
            return contacts;
        }
    }

    /// <summary>
    /// One disk as reported for a cluster node, with the volumes that its partitions refer to.
    /// </summary>
    public class DiskInfo
    {
        public readonly string ID;
        public readonly string Label;
        public readonly bool Managed;
        public readonly bool Online;
        public readonly bool Unsupported;
        public readonly UInt64 Size;
        public readonly List<VolumeInfo> Volumes;

        public DiskInfo(string id, bool managed, bool online, bool unsupported, UInt64 size, string label = null, List<VolumeInfo> volumes = null)
        {
            ID = id;
            Label = label;
            Managed = managed;
            Online = online;
            Unsupported = unsupported;
            Size = size;
            // A null volume list is replaced with an empty one, so this constructor never leaves
            // Volumes null.
            Volumes = volumes == null ? new List<VolumeInfo>() : volumes;
        }

        /// <summary>
        /// The volumes argument is the full list of volume elements for the disk's node. Only
        /// volumes referenced by this disk's parts are kept.
        /// </summary>
        public DiskInfo(System.Xml.XmlElement element, System.Xml.XmlNodeList volumes)
        {
            ID = element.GetAttribute("id");
            Label = element.HasAttribute("label") ? element.GetAttribute("label") : null;
            // These flags are true unless the attribute is exactly "0". A missing attribute reads
            // as "" and therefore counts as true.
            Managed = element.GetAttribute("managed") != "0";
            Online = element.GetAttribute("online") != "0";
            Unsupported = element.GetAttribute("unsupported") != "0";
            // A missing or non-numeric size makes UInt64.Parse throw, which aborts the whole Load.
            Size = UInt64.Parse(element.GetAttribute("size"));
            Volumes = new List<VolumeInfo>();

            // Gathers the volid of each part that has one. Parts without volid are ignored.
            var partNodes = element.SelectNodes("parts/part");
            List<string> IDs = new List<string>();
            if (partNodes != null && partNodes.Count > 0)
            {
                foreach (System.Xml.XmlElement node in partNodes)
                {
                    if (node.HasAttribute("volid"))
                    {
                        IDs.Add(node.GetAttribute("volid"));
                    }
                }
            }

            // Keeps volumes in the order of the node's volume list, not the order of the parts.
            // With part volids V1 and V3 and node volumes V1, V2, V3, Volumes becomes [V1, V3].
            if (IDs.Count > 0 && volumes != null)
            {
                foreach (System.Xml.XmlElement node in volumes)
                {
                    string id = node.GetAttribute("id");
                    if (IDs.Contains(id))
                    {
                        Volumes.Add(new VolumeInfo(node));
                    }

                }
            }
        }

        /// <summary>
        /// Builds one entry per node element, keyed by its name attribute. A node without disks
        /// maps to an empty list, and a repeated node name makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public static Dictionary<string, List<DiskInfo>> Load(System.Xml.XmlDocument doc)
        {
            Dictionary<string, List<DiskInfo>> disksByNode = new Dictionary<string, List<DiskInfo>>();
            var nodes = doc.SelectNodes("/nodes/node");
            if (nodes != null && nodes.Count > 0)
            {
                foreach (System.Xml.XmlElement node in nodes)
                {
                    List<DiskInfo> disks = new List<DiskInfo>();
                    string name = node.GetAttribute("name");
                    var diskNodes = node.SelectNodes("disk");
                    if (diskNodes != null && diskNodes.Count > 0)
                    {
                        foreach (System.Xml.XmlElement diskNode in diskNodes)
                        {
                            // Every disk of a node receives that same node's volume elements and
                            // filters them by its own parts.
                            disks.Add(new DiskInfo(diskNode, node.SelectNodes("volume")));
                        }
                    }
                    disksByNode.Add(name, disks);
                }
            }
            return disksByNode;
        }
    }

    /// <summary>
    /// One volume, with optional label, filesystem type and free space.
    /// </summary>
    public class VolumeInfo
    {
        public readonly string ID;
        public readonly string Type;
        public readonly string Label;
        public readonly string FsType;
        public readonly bool Managed;
        public readonly bool Online;
        public readonly UInt64 Size;
        public readonly UInt64? Available;

        public VolumeInfo(string id, string type, bool managed, bool online, UInt64 size, string label = null, string fsType = null, UInt64? available = null)
        {
            ID = id;
            Label = label;
            Type = type;
            FsType = fsType;
            Managed = managed;
            Online = online;
            Size = size;
            Available = available;
        }

        public VolumeInfo(System.Xml.XmlElement element)
        {
            ID = element.GetAttribute("id");
            Label = element.HasAttribute("label") ? element.GetAttribute("label") : null;
            Type = element.GetAttribute("type");
            FsType = element.HasAttribute("fstype") ? element.GetAttribute("fstype") : null;
            Managed = element.GetAttribute("managed") != "0";
            // Online is derived from the status text: anything other than exactly "Offline" counts
            // as online, including a missing status.
            Online = element.GetAttribute("status") != "Offline";
            Size = UInt64.Parse(element.GetAttribute("size"));
            // Available stays null when the attribute is absent. A present but non-numeric value
            // throws.
            Available = element.HasAttribute("available") ? UInt64.Parse(element.GetAttribute("available")) : null;
        }
    }

    /// <summary>
    /// One SQL instance on a node, read from the name, data and version attributes.
    /// </summary>
    public class InstanceInfo
    {
        public readonly string Name;
        public readonly string DataPath;
        public readonly string Version;

        public InstanceInfo(string name, string dataPath, string version)
        {
            Name = name;
            DataPath = dataPath;
            Version = version;
        }

        public InstanceInfo(System.Xml.XmlElement element)
        {
            Name = element.GetAttribute("name");
            DataPath = element.GetAttribute("data");
            Version = element.GetAttribute("version");
        }

        /// <summary>
        /// Follows the same layout as DiskInfo.Load: instance elements under each node, an empty
        /// list for a node without any, and an exception on a duplicate node name.
        /// </summary>
        public static Dictionary<string, List<InstanceInfo>> Load(System.Xml.XmlDocument doc)
        {
            Dictionary<string, List<InstanceInfo>> instancesByNode = new Dictionary<string, List<InstanceInfo>>();
            var nodes = doc.SelectNodes("/nodes/node");
            if (nodes != null && nodes.Count > 0)
            {
                foreach (System.Xml.XmlElement node in nodes)
                {
                    List<InstanceInfo> instances = new List<InstanceInfo>();
                    string name = node.GetAttribute("name");
                    var diskNodes = node.SelectNodes("instance");
                    if (diskNodes != null && diskNodes.Count > 0)
                    {
                        foreach (System.Xml.XmlElement diskNode in diskNodes)
                        {
                            instances.Add(new InstanceInfo(diskNode));
                        }
                    }
                    instancesByNode.Add(name, instances);
                }
            }
            return instancesByNode;
        }
    }

    /// <summary>
    /// Builds and serves completion lists. Generator tasks fill lists asynchronously, and lookups
    /// wait only for the generator that owns the requested kind.
    /// </summary>
    internal static class CompletionParser
    {
        /// <summary>
        /// Indexed by (int)ParameterType. The array length is the number of enum values, so the
        /// indexing holds only while the enum values run contiguously from zero.
        /// </summary>
        private static readonly List<CompletionItem>[] _completionList;
        private static readonly object _lock;
        /// <summary>
        /// Generator tasks, each assigned once when first needed and awaited again by later
        /// lookups.
        /// </summary>
        private static Task _vhostTask;
        private static Task _clusterTask;
        private static Task _gsTask;
        private static Task _contactTask;
        private static Task _diskTask;
        private static Task _instanceTask;
        /// <summary>
        /// Once set, GetKindCompletions stops waiting and GetCompletionList returns empty lists.
        /// </summary>
        private static bool _completionsFailed = false;

        static CompletionParser()
        {
            _lock = new object();
            _completionList = new List<CompletionItem>[Enum.GetValues<ParameterType>().Length];
            for (int i = 0; i < _completionList.Length; i++)
            {
                _completionList[i] = new List<CompletionItem>();
            }
        }

        /// <summary>
        /// Awaiting here lets the caller see the first generator failure. DxOdyssey and DxPlus
        /// share one generator set, and any other product throws NotImplementedException.
        /// </summary>
        internal static async Task GenerateCompletions(Product product)
        {
            switch (product)
            {
                case Product.DxEnterprise:
                    await GenerateDxEnterpriseCompletions();
                    break;
                case Product.DxOdyssey:
                case Product.DxPlus:
                    await GenerateDxOdysseyCompletions();
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Generators can resume on different threads after their awaits, so every append to a
        /// shared list is serialized by _lock. Value becomes the item label with kind "Value", and
        /// sort and insert text are left null.
        /// </summary>
        private static void AddCompletion(ParameterType obj, string value, string detail = null, string documentation = null)
        {
            lock (_lock)
            {
                _completionList[(int)obj].Add(
                    new CompletionItem(value, "Value", null, null, documentation, detail));
            }
        }

        /// <summary>
        /// Starts instance and disk generation alongside the shared set, so all queries run at
        /// once. Failures then surface in the order the tasks are awaited.
        /// </summary>
        private static async Task GenerateDxEnterpriseCompletions()
        {
            if (_instanceTask == null)
            {
                _instanceTask = GenerateInstanceCompletions();
            }

            if (_diskTask == null)
            {
                _diskTask = GenerateDiskCompletions();
            }

            // Not stored here, but the method it calls stores its own tasks, so repeated calls
            // reuse work already started.
            Task wsfcTask = GenerateDxOdysseyCompletions();
            await _instanceTask;
            await _diskTask;
            await wsfcTask;
        }

        private static async Task GenerateDxOdysseyCompletions()
        {
            if (_vhostTask == null)
            {
                _vhostTask = GenerateVhostCompletions();
            }

            if (_clusterTask == null)
            {
                // _vhostTask must be assigned before this starts, because
                // GenerateClusterCompletions requires it to be non-null once its own query
                // finishes.
                _clusterTask = GenerateClusterCompletions();
            }

            if (_gsTask == null)
            {
                _gsTask = GenerateGlobalSettingCompletions();
            }

            if (_contactTask == null)
            {
                _contactTask = GenerateContactCompletions();
            }

            await _vhostTask;
            await _clusterTask;
            await _gsTask;
            await _contactTask;
        }

        private static async Task GenerateVhostCompletions()
        {
            var info = await ClusterData.Vhosts;
            foreach (var vhost in info.Vhosts)
            {
                // Builds the members suffix from non-null members. For members A and B it becomes
                // "|members=A,B". With no members it stays null, and concatenating null adds
                // nothing.
                string members = null;
                foreach (var member in vhost.Members)
                {
                    if (member != null)
                    {
                        members = members == null ? $"|members={member.Id}" : $"{members},{member.Id}";
                    }
                }

                // The detail looks like "exvhost=False|members=A,B". The bool is formatted as True
                // or False, which bool.Parse in ParseCompletionsDetails reads back.
                AddCompletion(ParameterType.Vhost, vhost.Name, documentation: null, detail: $"exvhost={vhost.SuperGroup}" + members);

                // Vhosts are offered as "VHOST:"-prefixed members only for Product.DxEnterprise,
                // and only when SuperGroup is false.
                if (Context.Keyword.Product == Product.DxEnterprise && !vhost.SuperGroup)
                {
                    AddCompletion(ParameterType.Member, "VHOST:" + vhost.Name, null, null);
                }

                // Only these four application types produce completions. Applications of any other
                // type are skipped.
                foreach (var app in vhost.Applications.Values)
                {
                    switch (app.Type)
                    {
                        case PolicyObjectType.Ags:
                            AddCompletion(ParameterType.AvailabilityGroup, app.Name, null, null);
                            break;
                        case PolicyObjectType.Docker:
                            AddCompletion(ParameterType.Docker, app.Name, null, null);
                            break;
                        case PolicyObjectType.FileShare:
                            AddCompletion(ParameterType.FileShare, app.Name, null, null);
                            break;
                        case PolicyObjectType.Service:
                            AddCompletion(ParameterType.Service, app.Name, null, null);
                            break;
                    }
                }
            }

            // The remaining record sets each add one item per record, with no detail or
            // documentation.
            foreach (DxVhostInfo.ClientRecord client in info.Clients)
            {
                AddCompletion(ParameterType.RemoteClient, client.user);
            }

            foreach (DxVhostInfo.ClientGroupRecord group in info.ClientGroups)
            {
                AddCompletion(ParameterType.RemoteClientGroup, group.name);
            }

            foreach (AddressFilter filter in info.AddressFilters)
            {
                AddCompletion(ParameterType.AddressFilter, filter.Name);
            }

            foreach (DxVhostInfo.TunnelRecord tunnel in info.Tunnels)
            {
                AddCompletion(ParameterType.Tunnel, tunnel.name);
            }

            foreach (var policy in info.Policies)
            {
                AddCompletion(ParameterType.Policy, policy.Id);
            }

            foreach (var credential in info.credentials.Values)
            {
                AddCompletion(ParameterType.Credential, credential.name);
            }
        }

        /// <summary>
        /// Adds each cluster member as a Node, Destination and Origin value, then merges several
        /// lists once vhost generation is done.
        /// </summary>
        private static async Task GenerateClusterCompletions()
        {
            var info = await ClusterData.Cluster;
            foreach (var member in info.members)
            {
                AddCompletion(ParameterType.Node, member.name);
                AddCompletion(ParameterType.Destination, member.name);
                AddCompletion(ParameterType.Origin, member.name);
            }

            // Guards the required call order: GenerateDxOdysseyCompletions assigns _vhostTask
            // before starting this task.
            if (_vhostTask == null)
            {
                throw new NullReferenceException($"{nameof(_vhostTask)}");
            }

            await _vhostTask;

            lock (_lock)
            {
                // InsertRange puts the VhostType items ahead of the existing ClusterType items,
                // while AddRange appends. The same CompletionItem objects are shared between
                // lists, not cloned.
                _completionList[(int)ParameterType.ClusterType].InsertRange(0, _completionList[(int)ParameterType.VhostType]);

                _completionList[(int)ParameterType.ConfigurationType].AddRange(_completionList[(int)ParameterType.VhostType]);
                _completionList[(int)ParameterType.ConfigurationType].AddRange(_completionList[(int)ParameterType.ReplicaType]);

                _completionList[(int)ParameterType.StartOrderType].AddRange(_completionList[(int)ParameterType.VhostType]);
                _completionList[(int)ParameterType.StartOrderType].AddRange(_completionList[(int)ParameterType.ReplicaType]);
            }

            // Alias items carry "alias=True", so a filter of {alias: true} selects them.
            // Destination gets only ".ACTIVE", while Origin gets all six aliases.
            AddCompletion(ParameterType.Destination, ".ACTIVE", detail: "alias=True");

            var outcomeAliases = new string[] { ".ACTIVE", ".INACTIVE", ".ALL", ".PART", ".NONPART", ".NONDEST" };
            foreach (var alias in outcomeAliases)
            {
                AddCompletion(ParameterType.Origin, alias, detail: "alias=True");
            }
        }

        private static async Task GenerateGlobalSettingCompletions()
        {
            var info = await ClusterData.GlobalSettings;
            foreach (var setting in info)
            {
                // The setting ID is passed positionally as the item's detail.
                AddCompletion(ParameterType.GlobalSetting, setting.Name, setting.ID);
            }
        }

        /// <summary>
        /// One Instance item per distinct name, because the HashSet merges instances that appear on
        /// several nodes.
        /// </summary>
        private static async Task GenerateInstanceCompletions()
        {
            var info = await ClusterData.Instances;
            HashSet<string> instances = new HashSet<string>();
            foreach (var key in info)
            {
                foreach (var val in key.Value)
                {
                    instances.Add(val.Name);
                }
            }

            foreach (var instance in instances)
            {
                AddCompletion(ParameterType.Instance, instance);
            }
        }

        /// <summary>
        /// Disks and volumes seen on several nodes are merged by ID, and the first record seen for
        /// an ID is kept.
        /// </summary>
        private static async Task GenerateDiskCompletions()
        {
            var info = await ClusterData.Disks;
            List<DiskInfo> disks = new List<DiskInfo>();
            List<VolumeInfo> volumes = new List<VolumeInfo>();
            foreach (var node in info)
            {
                foreach (var disk in node.Value)
                {
                    if (!disks.Select(d => d.ID).Contains(disk.ID))
                    {
                        disks.Add(disk);
                    }
                    foreach (var volume in disk.Volumes)
                    {
                        if (!volumes.Select(v => v.ID).Contains(volume.ID))
                        {
                            volumes.Add(volume);
                        }
                    }
                }
            }

            // A disk labelled "Data" with ID D1 that is managed adds DiskLabel items "D1" (detail
            // "hidden=True|managed=True") and "Data" (detail "managed=True", documentation "D1").
            // An unlabelled disk adds only "D1" with "hidden=False|managed=True".
            foreach (var disk in disks)
            {
                string detail = $"managed={disk.Managed}";
                bool hide = !string.IsNullOrEmpty(disk.Label);
                AddCompletion(ParameterType.Disk, disk.ID, detail);
                AddCompletion(ParameterType.DiskLabel, disk.ID, $"hidden={hide}|{detail}");
                if (hide)
                {
                    AddCompletion(ParameterType.DiskLabel, disk.Label, detail, disk.ID);
                }
            }

            // Each volume adds its ID with the label as documentation. A labelled volume also adds
            // its label, marked hidden=True, with the ID as documentation.
            foreach (var volume in volumes)
            {
                string detail = $"managed={volume.Managed}";
                AddCompletion(ParameterType.Volume, volume.ID, detail, volume.Label);
                if (!string.IsNullOrEmpty(volume.Label))
                {
                    AddCompletion(ParameterType.Volume, volume.Label, $"hidden=True|{detail}", volume.ID);
                }
            }
        }

        private static async Task GenerateContactCompletions()
        {
            var info = await ClusterData.Contacts;
            foreach (var contact in info)
            {
                AddCompletion(ParameterType.Contact, contact.Name);
            }
        }

        /// <summary>
        /// Waits only for the generator that fills the requested kind. Kinds not listed, or whose
        /// task was never started, return the current list at once. The returned list is the shared
        /// stored instance. On failure it sets the flag, prints the error and returns whatever was
        /// filled so far.
        /// </summary>
        internal static async Task<List<CompletionItem>> GetKindCompletions(ParameterType kind)
        {
            var result = _completionList[(int)kind];
            if (_completionsFailed)
            {
                return result;
            }

            try
            {
                switch (kind)
                {
                    case ParameterType.Disk:
                    case ParameterType.DiskLabel:
                    case ParameterType.Volume:
                    case ParameterType.VolumeLabel:
                        if (_diskTask != null)
                        {
                            await _diskTask;
                        }

                        break;
                    case ParameterType.GlobalSetting:
                        if (_gsTask != null)
                        {
                            await _gsTask;
                        }

                        break;
                    case ParameterType.Contact:
                        if (_contactTask != null)
                        {
                            await _contactTask;
                        }

                        break;
                    case ParameterType.Instance:
                        if (_instanceTask != null)
                        {
                            await _instanceTask;
                        }

                        break;
                    case ParameterType.Node:
                        if (_clusterTask != null)
                        {
                            await _clusterTask;
                        }

                        break;
                    case ParameterType.Destination:
                    case ParameterType.Member:
                    case ParameterType.Origin:
                        if (_clusterTask != null)
                        {
                            await _clusterTask;
                        }

                        if (_vhostTask != null)
                        {
                            await _vhostTask;
                        }

                        break;
                    case ParameterType.AddressFilter:
                    case ParameterType.AvailabilityGroup:
                    case ParameterType.Credential:
                    case ParameterType.Docker:
                    case ParameterType.FileShare:
                    case ParameterType.Policy:
                    case ParameterType.RemoteClient:
                    case ParameterType.RemoteClientGroup:
                    case ParameterType.Service:
                    case ParameterType.Tunnel:
                    case ParameterType.Vhost:
                        if (_vhostTask != null)
                        {
                            await _vhostTask;
                        }

                        break;
                }
            }
            catch (Exception e)
            {
                _completionsFailed = true;
                // Debug output prints the whole exception. Otherwise only the text from
                // FullMessage is shown.
                if (Context.DebugOutput)
                {
                    Utils.WriteError(e);
                }
                else
                {
                    Utils.WriteError(e.FullMessage());
                }
            }

            return _completionList[(int)kind];
        }

        /// <summary>
        /// Synchronous entry point for completion delegates. It blocks on GetKindCompletions and
        /// then applies the optional filters.
        /// </summary>
        internal static List<CompletionItem> GetCompletionList(ParameterType kind, Dictionary<string, object> filters = null)
        {
            lock(_lock)
            {
                if (_completionsFailed)
                {
                    return new List<CompletionItem>();
                }
            }

            List<CompletionItem> result;
            try
            {
                // Result wraps a fault in AggregateException, which is why the catch below prints
                // the inner exception when there is one.
                result = GetKindCompletions(kind).Result;
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                {
                    Utils.WriteError(e.InnerException);
                }
                else
                {
                    Utils.WriteError(e);
                }

                lock (_lock)
                {
                    _completionsFailed = true;
                }

                return new List<CompletionItem>();
            }

            // An item is kept only when its Detail is non-null and contains every filter pair.
            // With filters {exvhost: false}, Detail "exvhost=False|members=A" parses to {exvhost:
            // false, members: [A]} and the item is kept. Items without Detail are dropped whenever
            // filters are given.
            if (filters != null)
            {
                var valid = new List<CompletionItem>();
                foreach (var item in result)
                {
                    if (item.Detail != null)
                    {
                        var deets = ParseCompletionsDetails(item.Detail);

                        int count = 0;
                        // Breaking at the first missing pair leaves count below filters.Count,
                        // which rejects the item.
                        foreach (var filter in filters)
                        {
                            if (!deets.Contains(filter))
                            {
                                break;
                            }

                            count++;
                        }

                        if (count == filters.Count)
                        {
                            valid.Add(item);
                        }
                    }
                }

                result = valid;
            }

            return result;
        }

        /// <summary>
        /// Returns a delegate that runs on every completion request and concatenates the lists for
        /// the given kinds, in argument order, all with the same filters.
        /// </summary>
        internal static Func<CompletionContext, IEnumerable<CompletionItem>> GetDxCompletions(Dictionary<string, object> filters = null, params ParameterType[] args)
        {
            Func<CompletionContext, IEnumerable<CompletionItem>> completions = ctx =>
            {
                List<CompletionItem> result = new List<CompletionItem>();
                foreach (ParameterType kind in args)
                {
                    result.AddRange(GetCompletionList(kind, filters));
                }

                return result;
            };

            return completions;
        }

        /// <summary>
        /// Single-kind form of the delegate above, evaluated fresh on each request.
        /// </summary>
        internal static Func<CompletionContext, IEnumerable<CompletionItem>> GetDxCompletions(ParameterType kind, Dictionary<string, object> filters = null)
        {
            return ctx => GetCompletionList(kind, filters);
        }

        /// <summary>
        /// Turns a detail string into the dictionary used for filtering.
        /// "exvhost=False|members=B,A" becomes {exvhost: false, members: ["A","B"]}. Empty segments
        /// are skipped, so a leading "|" is harmless. Any non-members value must parse as a bool,
        /// and a repeated key makes Add throw.
        /// </summary>
        internal static Dictionary<string, object> ParseCompletionsDetails(string details)
        {
            var filters = new Dictionary<string, object>();
            if (details == null)
            {
                return filters;
            }

            var keyvals = details.Split('|', StringSplitOptions.None);
            foreach (string keyvalue in keyvals)
            {
                if (!string.IsNullOrEmpty(keyvalue))
                {
                    var vals = keyvalue.Split('=', StringSplitOptions.None);
                    if (vals[0] == "members")
                    {
                        var members = new List<string>();
                        foreach (var member in vals[1].Split(',', StringSplitOptions.None))
                        {
                            members.Add(member);
                        }

                        // Sorting puts the member names into a fixed order regardless of their
                        // order in the detail string.
                        members.Sort();
                        filters.Add("members", members.ToArray());
                    }
                    else
                    {
                        filters.Add(vals[0], bool.Parse(vals[1]));
                    }
                }
            }

            return filters;
        }

        /// <summary>
        /// Offers the active target first, then each saved target. Distinct then applies
        /// CompletionItem equality to the combined items.
        /// </summary>
        internal static Func<CompletionContext, IEnumerable<CompletionItem>> GetConfigCompletions()
        {
            Func<CompletionContext, IEnumerable<CompletionItem>> completions = ctx =>
            {
                List<CompletionItem> result = new List<CompletionItem>();

                if (Context.Config.Active.Target != null)
                {
                    result.Add(new CompletionItem(Context.Config.Active.Target, "Value"));
                }

                var saved = Context.Config?.Saved;
                if (saved != null)
                {
                    foreach (var config in saved)
                    {
                        result.Add(new CompletionItem(config.Target, "Value"));
                    }
                }

                return result.Distinct();
            };

            return completions;
        }
    }
}
