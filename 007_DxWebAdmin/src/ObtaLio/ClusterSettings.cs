/*
 * Holds cluster-wide configuration as one flat object. Each private field sets its starting value
 * in an initializer, and a public property exposes it with System.ComponentModel attributes. A
 * property grid reads these attributes for grouping (Category), help text (Description), reset and
 * bold-when-changed logic (DefaultValue), masking (PasswordPropertyText) and visibility or editing
 * (Browsable, ReadOnly). Every getter and setter only reads or writes its backing field, so no
 * range or format check happens here. Each property also carries a set of Dx marker attributes
 * that varies between properties.
 */
using System.ComponentModel;

namespace ObtaLio
{
    /// <summary>
    /// Internal, because no access modifier is given, so only this assembly can use it.
    /// </summary>
    class ClusterSettings
    {
        /// <summary>
        /// Each field's starting value must agree with the DefaultValue attribute on its property,
        /// because the attribute assigns nothing. A property grid compares the current value
        /// against that attribute to decide whether it differs from the default: _interval_memory
        /// starts at 1 to match DefaultValue(1) on IntervalMemory.
        /// </summary>
        private int _interval_processor = 120;
        private int _interval_memory = 1;
        private int _interval_disk = 120;
        private int _interval_network = 120;
        private int _timeout_filesystem = 120;
        private int _timeout_ping = 9;
        private int _timeout_pathrecheck = 120;
        private int _timeout_vhost_retry = 120;
        private bool _maintenance_mode = false;
        private bool _allocator_enabled = true;
        private bool _allocator_alerts = true;
        private bool _garp_enable = false;
        private bool _pathwatcher_enabled = true;

        /// <summary>
        /// These start as empty strings rather than null, matching DefaultValue("") on PassKey and
        /// ClusterDescription. ClusterID has no DefaultValue, so a grid has no value to reset it
        /// to.
        /// </summary>
        private string _passkey = string.Empty;
        private string _cluster_id = string.Empty;
        private string _cluster_description = string.Empty;

        /// <summary>
        /// Witness and SMTP fields back properties hidden from a property grid by Browsable(false).
        /// SMTP port and protocol are held as text, so any string is accepted and the empty default
        /// stands for no value.
        /// </summary>
        private string _witness_path = string.Empty;
        private string _witness_user = string.Empty;
        private string _witness_password = string.Empty;
        private string _SMTP_Server = string.Empty;
        private string _SMTP_Port = string.Empty;
        private string _SMTP_Protocol = string.Empty;
        private string _SMTP_Name = string.Empty;
        private string _SMTP_eMail = string.Empty;
        private string _SMTP_password = string.Empty;
        /// <summary>
        /// Delays, counts and timeouts are plain ints. A value such as _timeout_script = 300 must
        /// stay in step with DefaultValue(300) on ScriptTimeout.
        /// </summary>
        private int _delay_stopnode = 2;
        private int _delay_startnode = 4;
        private bool _perf_broadcast_enabled = false;
        private bool _relay_broadcast = true;
        private int _timeout_script = 300;
        private int _limit_processes = 10;
        private int _timeout_vds_assoc = 15;
        private int _timeout_io = 15;
        private int _timeout_volume = 15;
        private int _timeout_dismount = 15;
        private int _interval_reservationcheck = 5;
        private int _timeout_docker = 5;
        private int _timeout_ags = 30;
        /// <summary>
        /// The whole match agent list is kept in one string whose initializer matches the
        /// DefaultValue on NATMatchAgent, and _natproxy_enabled starts false.
        /// </summary>
        private string _natproxy = "match.obtalio.com";
        private bool _natproxy_enabled = false;
        private int _nat_keepalive = 30;
        /// <summary>
        /// Quorum size is kept as text so that forms such as "1", "-2" and "75%" fit one field. The
        /// default is the string "0", matching DefaultValue("0").
        /// </summary>
        private string _quorum_size = "0";
        private int _client_heartbeat = 60;
        /// <summary>
        /// Reference to a CommonServer assigned from outside. It is only stored and returned, never
        /// used inside this class.
        /// </summary>
        private CommonServer _parent;

        /// <summary>
        /// The setter takes any string without parsing it, so a value such as "abc" or "150%" is
        /// stored unchanged. Nothing in this class interprets the three forms named in the
        /// description.
        /// </summary>
        [Description("The required quorum size to be active. Value can be either number of alive nodes, a percent of the alive nodes, or the maximum down nodes. Default is zero (0).\r\n  E.g.\r\n    (1) = at least one alive node required\r\n    (-2) = up to two down nodes are allowed\r\n    (75%) = at least 75% of alive nodes required")]
        [Category("Witness")]
        [DefaultValue("0")]
        [DxNat]
        [DxOdyssey]
        [DxEnterprise]
        public string QuorumSize
        {
            get { return _quorum_size; }
            set { _quorum_size = value; }
        }

        /// <summary>
        /// Entries are neither split nor trimmed here, so "a, b" is stored with its space and comma
        /// as given.
        /// </summary>
        [Description("The comma delimited list of MatchMaking agents used to resolve cluster member servers across clouds.")]
        [Category("Networking")]
        [DefaultValue("match.obtalio.com")]
        [DxNat]
        [DxOdyssey]
        public string NATMatchAgent
        {
            get { return _natproxy; }
            set { _natproxy = value; }
        }

        /// <summary>
        /// A plain flag that defaults to false. Changing it does not touch NATMatchAgent or
        /// NATKeepAlive.
        /// </summary>
        [Description("Enable or Disable registration with MatchMaking agent.")]
        [Category("Networking")]
        [DefaultValue(false)]
        [DxNat]
        [DxOdyssey]
        public bool NATEnabled
        {
            get { return _natproxy_enabled; }
            set { _natproxy_enabled = value; }
        }

        /// <summary>
        /// No lower bound is enforced, so 0 or a negative number is stored as given. The default of
        /// 30 matches _nat_keepalive.
        /// </summary>
        [Description("How often the nodes check in with MatchMaking agents, in seconds. Default is 30.")]
        [Category("Networking")]
        [DefaultValue(30)]
        [DxNat]
        [DxOdyssey]
        public int NATKeepAlive
        {
            get { return _nat_keepalive; }
            set { _nat_keepalive = value; }
        }

        /// <summary>
        /// The three markers are listed in one bracket instead of being stacked, which has the same
        /// effect. The default of 60 matches _client_heartbeat.
        /// </summary>
        [Description("The remote client heartbeat. How often the server checks the remote client connection for alive status, in seconds. Default is 60.")]
        [Category("Networking")]
        [DefaultValue(60)]
        [DxOdyssey, DxEnterprise, DxNat]
        public int ClientHeartBeat
        {
            get { return _client_heartbeat; }
            set { _client_heartbeat = value; }
        }

        /// <summary>
        /// ReadOnly(true) only stops editing through a property grid or designer. The public setter
        /// still lets code assign the ID directly.
        /// </summary>
        [Description("The cluster ID.")]
        [ReadOnly(true)]
        [Category("Cluster Info")]
        [DxHADR, DxConsole, DxEnterprise, DxNat, DxOdyssey]
        public string ClusterID
        {
            get { return _cluster_id; }
            set { _cluster_id = value; }
        }

        /// <summary>
        /// Along with PassKey, this property carries the widest set of Dx markers, from DxDev
        /// through DxOdyssey.
        /// </summary>
        [Description("The cluster description.")]
        [Category("Cluster Info")]
        [DefaultValue("")]
        [DxDev, DxHADR, DxConsole, DxEnterprise, DxNat, DxOdyssey]
        public string ClusterDescription
        {
            get { return _cluster_description; }
            set { _cluster_description = value; }
        }

        /// <summary>
        /// PasswordPropertyText masks the text when a property grid shows it, but the getter still
        /// returns the plain string. Unlike ClusterID, the property has no ReadOnly, so a grid may
        /// edit it.
        /// </summary>
        [Description("The cluster passkey.")]
        [Category("Cluster Passkey")]
        [DefaultValue("")]
        [PasswordPropertyText(true)]
        [DxDev, DxHADR, DxConsole, DxEnterprise, DxNat, DxOdyssey]
        public string PassKey
        {
            get { return _passkey; }
            set { _passkey = value; }
        }

        /// <summary>
        /// Setting this only changes _maintenance_mode, which starts false, and nothing else in
        /// this class reacts to it.
        /// </summary>
        [Description("Administratively disable automatic failovers cluster wide. Default is false.")]
        [Category("Cluster Maintenance Mode")]
        [DefaultValue(false)]
        [DxEnterprise]
        [DxNat]
        [DxOdyssey]
        public bool MaintenanceMode
        {
            get { return _maintenance_mode; }
            set { _maintenance_mode = value; }
        }

        /// <summary>
        /// The Sampling Intervals properties all follow one pattern. IntervalMemory defaults to 1,
        /// while processor, disk and network default to 120. Changing a default means editing both
        /// the field initializer and the DefaultValue attribute.
        /// </summary>
        [Description("The duration the processor is sampled to calculate average use.")]
        [Category("Sampling Intervals")]
        [DefaultValue(120)]
        [DxDev, DxHADR, DxConsole, DxEnterprise, DxNat]
        public int IntervalProcessor
        {
            get { return _interval_processor; }
            set { _interval_processor = value; }
        }

        [Description("The duration system memory is sampled to calculate average use.")]
        [Category("Sampling Intervals")]
        [DefaultValue(1)]
        [DxDev, DxHADR, DxConsole, DxEnterprise, DxNat]
        public int IntervalMemory
        {
            get { return _interval_memory; }
            set { _interval_memory = value; }
        }

        [Description("The duration disk I/O is sampled to calculate average use.")]
        [Category("Sampling Intervals")]
        [DefaultValue(120)]
        [DxDev, DxHADR, DxConsole, DxEnterprise, DxNat]
        public int IntervalDisk
        {
            get { return _interval_disk; }
            set { _interval_disk = value; }
        }

        [Description("The duration the network is sampled to calculate average use.")]
        [Category("Sampling Intervals")]
        [DefaultValue(120)]
        [DxDev, DxHADR, DxConsole, DxEnterprise, DxNat]
        public int IntervalNetwork
        {
            get { return _interval_network; }
            set { _interval_network = value; }
        }

        /// <summary>
        /// Unlike the other sampling intervals, this one carries only the DxEnterprise and DxNat
        /// markers, and it defaults to 5.
        /// </summary>
        [Description("The sampling duration in seconds that the system rechecks the reservation.")]
        [Category("Sampling Intervals")]
        [DefaultValue(5)]
        [DxEnterprise]
        [DxNat]
        public int IntervalReservationCheck
        {
            get { return _interval_reservationcheck; }
            set { _interval_reservationcheck = value; }
        }

        /// <summary>
        /// A property grid shows this under the name FileSystem in the Timeouts group, while the
        /// value is stored in _timeout_filesystem.
        /// </summary>
        [Description("The timeout period for a system path to appear to DxSQL before taking actions.")]
        [Category("Timeouts")]
        [DefaultValue(120)]
        [DxHADR, DxConsole, DxEnterprise, DxNat]
        public int FileSystem
        {
            get { return _timeout_filesystem; }
            set { _timeout_filesystem = value; }
        }

        /// <summary>
        /// Its default of 9 is the smallest timeout default in the class and matches _timeout_ping.
        /// </summary>
        [Description("The timeout period for a successful ping before taking actions.")]
        [Category("Timeouts")]
        [DefaultValue(9)]
        [DxHADR, DxConsole, DxEnterprise, DxNat, DxOdyssey]
        public int PingTimeout
        {
            get { return _timeout_ping; }
            set { _timeout_ping = value; }
        }

        /// <summary>
        /// This property is tied to the PathWatcher flag only by subject. Its setter does not check
        /// whether PathWatcher is enabled.
        /// </summary>
        [Description("The duration the system path watcher will wait before re-checking application paths. This is also the maximum duration the system will take to notice an inaccessible path.")]
        [Category("Timeouts")]
        [DefaultValue(120)]
        [DxHADR, DxConsole, DxEnterprise, DxNat]
        public int PathRecheck
        {
            get { return _timeout_pathrecheck; }
            set { _timeout_pathrecheck = value; }
        }

        [Description("The duration the system will wait after a Vhost start failure before attempting another.")]
        [Category("Timeouts")]
        [DefaultValue(120)]
        [DxHADR, DxConsole, DxEnterprise, DxNat]
        public int VhostRetry
        {
            get { return _timeout_vhost_retry; }
            set { _timeout_vhost_retry = value; }
        }

        /// <summary>
        /// The defaults of 2 and 4 come from _delay_stopnode and _delay_startnode. No order between
        /// the two is enforced, so the start delay may be set below the stop delay.
        /// </summary>
        [Description("The deactivation delay of an IP address after a node is stopped (prevents false-positive duplicate addresses).")]
        [Category("Timeouts")]
        [DefaultValue(2)]
        [DxDev, DxHADR, DxConsole, DxEnterprise, DxNat]
        public int DelayStopNode
        {
            get { return _delay_stopnode; }
            set { _delay_stopnode = value; }
        }

        [Description("The activation delay of an IP address after the address is added.")]
        [Category("Timeouts")]
        [DefaultValue(4)]
        [DxDev, DxHADR, DxConsole, DxEnterprise, DxNat]
        public int DelayStartNode
        {
            get { return _delay_startnode; }
            set { _delay_startnode = value; }
        }

        /// <summary>
        /// At 300, this is the largest default in the class, matching _timeout_script.
        /// </summary>
        [Description("The timeout period for a pre/post script to complete before taking actions.")]
        [Category("Timeouts")]
        [DefaultValue(300)]
        [DxDev, DxHADR, DxConsole, DxEnterprise, DxNat]
        public int ScriptTimeout
        {
            get { return _timeout_script; }
            set { _timeout_script = value; }
        }

        /// <summary>
        /// VdsWait through AgsTimeout carry only the DxEnterprise and DxNat markers. VdsWait,
        /// IoTimeout, VolumeTimeout and DismountTimeout default to 15, DockerTimeout to 5 and
        /// AgsTimeout to 30.
        /// </summary>
        [Description("The duration the system will wait for the virtual disk service (VDS) to notice a PnP-enumerated disk and report it.")]
        [Category("Timeouts")]
        [DefaultValue(15)]
        [DxEnterprise]
        [DxNat]
        public int VdsWait
        {
            get { return _timeout_vds_assoc; }
            set { _timeout_vds_assoc = value; }
        }

        [Description("The timeout period for an I/O API call to complete.")]
        [Category("Timeouts")]
        [DefaultValue(15)]
        [DxEnterprise]
        [DxNat]
        public int IoTimeout
        {
            get { return _timeout_io; }
            set { _timeout_io = value; }
        }

        [Description("The timeout period for a volume PnP device to appear before the disk is set to the online state.")]
        [Category("Timeouts")]
        [DefaultValue(15)]
        [DxEnterprise]
        [DxNat]
        public int VolumeTimeout
        {
            get { return _timeout_volume; }
            set { _timeout_volume = value; }
        }

        [Description("The timeout period for volume file handles to close before performing a forced dismount.")]
        [Category("Timeouts")]
        [DefaultValue(15)]
        [DxEnterprise]
        [DxNat]
        public int DismountTimeout
        {
            get { return _timeout_dismount; }
            set { _timeout_dismount = value; }
        }

        [Description("The timeout period for a Docker container to return a running state after the container is added to a Vhost.")]
        [Category("Timeouts")]
        [DefaultValue(5)]
        [DxEnterprise]
        [DxNat]
        public int DockerTimeout
        {
            get { return _timeout_docker; }
            set { _timeout_docker = value; }
        }

        [Description("The duration the system will wait for an availability group to initialize after adding an availability group.")]
        [Category("Timeouts")]
        [DefaultValue(30)]
        [DxEnterprise]
        [DxNat]
        public int AgsTimeout
        {
            get { return _timeout_ags; }
            set { _timeout_ags = value; }
        }

        /// <summary>
        /// The default is 10, and the setter stores 0 or a negative count unchanged.
        /// </summary>
        [Description("The number of processes the system allows to be worked on in parallel.")]
        [Category("System Settings")]
        [DefaultValue(10)]
        [DxDev, DxHADR, DxConsole, DxEnterprise, DxNat]
        public int MaxProcesses
        {
            get { return _limit_processes; }
            set { _limit_processes = value; }
        }

        /// <summary>
        /// AllocatorEnabled and AllocatorAlerts are independent flags that both default to true.
        /// Turning allocation off does not clear the alerts flag.
        /// </summary>
        [Description("Enable or Disable allocation.")]
        [Category("Allocation Settings")]
        [DefaultValue(true)]
        [DxHADR, DxConsole, DxEnterprise, DxNat]
        public bool AllocatorEnabled
        {
            get { return _allocator_enabled; }
            set { _allocator_enabled = value; }
        }

        [Description("Enable or Disable allocation alerts.")]
        [Category("Allocation Settings")]
        [DefaultValue(true)]
        [DxHADR, DxConsole, DxEnterprise, DxNat]
        public bool AllocatorAlerts
        {
            get { return _allocator_alerts; }
            set { _allocator_alerts = value; }
        }

        /// <summary>
        /// Backed by _pathwatcher_enabled, which starts true to match DefaultValue(true).
        /// </summary>
        [Description("Enable or Disable Pathwatcher.")]
        [Category("Storage Management")]
        [DefaultValue(true)]
        [DxHADR, DxConsole, DxEnterprise, DxNat]
        public bool PathWatcher
        {
            get { return _pathwatcher_enabled; }
            set { _pathwatcher_enabled = value; }
        }

        /// <summary>
        /// The default of false matches _perf_broadcast_enabled, and one bool selects between the
        /// two transports named in the description.
        /// </summary>
        [Description("Enable or Disable performance statistics broadcast. True via UDP. False via TCP.")]
        [Category("Broadcast Settings")]
        [DefaultValue(false)]
        [DxHADR, DxConsole, DxEnterprise, DxNat]
        public bool PerfBroadcastEnabled
        {
            get { return _perf_broadcast_enabled; }
            set { _perf_broadcast_enabled = value; }
        }

        [Description("Enable or Disable broadcast relay.")]
        [Category("Broadcast Settings")]
        [DefaultValue(true)]
        [DxHADR, DxConsole, DxEnterprise, DxNat]
        public bool RelayBroadcast
        {
            get { return _relay_broadcast; }
            set { _relay_broadcast = value; }
        }

        /// <summary>
        /// Backed by _garp_enable, whose starting value of false matches the DefaultValue.
        /// </summary>
        [Description("Enable or Disable sending gratuitous ARP.")]
        [Category("Broadcast Settings")]
        [DefaultValue(false)]
        [DxHADR, DxConsole, DxEnterprise, DxNat]
        public bool GratuitousARP
        {
            get { return _garp_enable; }
            set { _garp_enable = value; }
        }

        /// <summary>
        /// Browsable(false) keeps the Zhidden properties out of a property grid entirely. Their
        /// Category, ReadOnly and PasswordPropertyText settings therefore only matter to code that
        /// reads the attributes directly, and the properties stay readable and writable from code.
        /// </summary>
        [Description("The network share(s) used as cluster witness. Applicable for cluster with host-based bi-directional replication. Delimited by comma.\r\ne.g. \\\\server1\\share1")]
        [Category("Zhidden")]
        [DefaultValue("")]
        [Bindable(false)]
        [PasswordPropertyText(true)]
        [ReadOnly(true)]
        [Browsable(false)]
        public string WitnessPath
        {
            get { return _witness_path; }
            set { _witness_path = value; }
        }

        /// <summary>
        /// PasswordPropertyText is applied to the user name as well as the password, so a grid that
        /// did show it would mask it.
        /// </summary>
        [Description("User account used to access witness share(s) (e.g. Domain\\userName).")]
        [Category("Zhidden")]
        [Bindable(false)]
        [ReadOnly(true)]
        [PasswordPropertyText(true)]
        [DefaultValue("")]
        [Browsable(false)]
        public string WitnessUser
        {
            get { return _witness_user; }
            set { _witness_user = value; }
        }
        [Description("User password used to access witness share(s).")]
        [Category("Zhidden")]
        [DefaultValue("")]
        [Bindable(false)]
        [PasswordPropertyText(true)]
        [ReadOnly(true)]
        [Browsable(false)]
        public string WitnessUserPassword
        {
            get { return _witness_password; }
            set { _witness_password = value; }
        }
        /// <summary>
        /// This property has Browsable(false) and no Description or Category. Hiding it keeps a
        /// property grid from listing the CommonServer object.
        /// </summary>
        [Browsable(false)]
        public CommonServer Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }
        [Description("The network server(s) used for SMTP.")]
        [Category("Zhidden")]
        [DefaultValue("")]
        [Bindable(false)]
        [Browsable(false)]
        public string SMTPServer
        {
            get { return _SMTP_Server; }
            set { _SMTP_Server = value; }
        }
        /// <summary>
        /// The port is kept as a string, so any conversion to a number happens wherever it is read.
        /// The empty default means no port is set.
        /// </summary>
        [Description("User Port used to access SMTP email(s).")]
        [Category("Zhidden")]
        [DefaultValue("")]
        [Bindable(false)]
        [Browsable(false)]
        public string SMTPPort
        {
            get { return _SMTP_Port; }
            set { _SMTP_Port = value; }
        }
        /// <summary>
        /// The description names TLS, SSL or none, but the setter accepts any string.
        /// ReadOnly(true) only blocks editing through a grid.
        /// </summary>
        [Description("User Protocol used to access SMTP: TLS, SSL, or none.")]
        [Category("Zhidden")]
        [DefaultValue("")]
        [Bindable(false)]
        [ReadOnly(true)]
        [Browsable(false)]
        public string SMTPProtocol
        {
            get { return _SMTP_Protocol; }
            set { _SMTP_Protocol = value; }
        }
        [Description("User name used to access SMTP.")]
        [Category("Zhidden")]
        [DefaultValue("")]
        [Bindable(false)]
        [Browsable(false)]
        public string SMTPName
        {
            get { return _SMTP_Name; }
            set { _SMTP_Name = value; }
        }
        [Description("Email address used to access SMTP.")]
        [Category("Zhidden")]
        [DefaultValue("")]
        [Browsable(false)]
        public string SMTPEmail
        {
            get { return _SMTP_eMail; }
            set { _SMTP_eMail = value; }
        }
        /// <summary>
        /// This property is masked and read-only for a grid and also Browsable(false). The getter
        /// returns the stored text unchanged.
        /// </summary>
        [Description("User password used to access SMTP email(s).")]
        [Category("Zhidden")]
        [DefaultValue("")]
        [Bindable(false)]
        [PasswordPropertyText(true)]
        [ReadOnly(true)]
        [Browsable(false)]
        public string SMTPUserPassword
        {
            get { return _SMTP_password; }
            set { _SMTP_password = value; }
        }

    }
}
