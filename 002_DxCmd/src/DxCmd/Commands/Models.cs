/*
 * Converts parsed command-line option values into typed configuration objects, and turns those
 * objects back into ordered string argument lists. When System.CommandLine binds a handler
 * parameter, the two binders read their options from the ParseResult and pass the values to the
 * VhostConfig and CredConfig constructors. CredConfig decides which credential combinations are
 * accepted. VhostConfig can also be built from a VhostRecord. VhostConfig, AgConfig and
 * InstanceConfig each have a ToArgumentList whose element order is positional, so reordering
 * entries changes what each slot means.
 */
using System.CommandLine;
using System.CommandLine.Binding;
using static ObtaLio.DxVhostInfo;

namespace DxCmd.Commands;

/// <summary>
/// Builds a VhostConfig from six options held by reference; GetValue looks each one up by instance,
/// so these must be the same Option objects that were added to the command.
/// </summary>
internal class VhostConfigBinder : BinderBase<VhostConfig>
{
    private readonly Option<string> _nameOpt;
    private readonly Option<List<string>> _membersOpt;
    private readonly Option<int> _priorityOpt;
    private readonly Option<List<string>> _addressesOpt;
    private readonly Option<bool> _autofailbackOpt;
    private readonly Option<List<int>> _probePortOpt;

    internal VhostConfigBinder(Option<string> nameOpt, Option<List<string>> membersOpt, Option<int> priorityOpt, Option<List<string>> addressesOpt, Option<bool> autofailbackOpt, Option<List<int>> probePortOpt)
    {
        _nameOpt = nameOpt;
        _membersOpt = membersOpt;
        _priorityOpt = priorityOpt;
        _addressesOpt = addressesOpt;
        _autofailbackOpt = autofailbackOpt;
        _probePortOpt = probePortOpt;
    }

    protected override VhostConfig GetBoundValue(BindingContext bindingContext)
    {
        var parseResult = bindingContext.ParseResult;
        // A vhost is an ex-vhost when any member string contains "VHOST:", e.g. ["A","VHOST:B"]
        // gives true; a missing members list yields null, and the == true comparison turns that
        // into false instead of throwing here.
        var isExVhost = (parseResult.GetValue(_membersOpt)?.Any(m => m.Contains("VHOST:")) == true);
        // Name and members are required, and a null value throws NullReferenceException carrying
        // the field name; priority, addresses, autofailback and probe ports pass through as
        // parsed, so addresses and probe ports may be null.
        return new VhostConfig
        (
            parseResult.GetValue(_nameOpt) ?? throw new NullReferenceException(nameof(_nameOpt)),
            parseResult.GetValue(_membersOpt) ?? throw new NullReferenceException(nameof(_membersOpt)),
            isExVhost,
            parseResult.GetValue(_priorityOpt),
            parseResult.GetValue(_addressesOpt),
            parseResult.GetValue(_autofailbackOpt),
            parseResult.GetValue(_probePortOpt)
        );
    }
}

/// <summary>
/// Binds the username, password and credential options into a CredConfig; allowEmpty is fixed per
/// binder and decides whether supplying none of them is accepted.
/// </summary>
internal class CredConfigBinder : BinderBase<CredConfig>
{
    private readonly Option<string> _usernameOpt, _passwordOpt, _credOpt;
    private readonly bool _allowEmpty;

    internal CredConfigBinder(Option<string> usernameOpt, Option<string> passwordOpt, Option<string> credOpt, bool allowEmpty = false)
    {
        _usernameOpt = usernameOpt;
        _passwordOpt = passwordOpt;
        _credOpt = credOpt;
        _allowEmpty = allowEmpty;
    }
    /// <summary>
    /// Given a parse result, this will construct and return a username/password/credential object.
    /// </summary>
    /// <param name="bindingContext">The parse result to obtain data from</param>
    /// <returns>A strongly-typed, validated username/password/credential object</returns>
    /// <exception cref="ArgumentNullException">When no credential info is supplied</exception>
    /// <exception cref="ArgumentException">When some credential info is provided, but not a valid set.</exception>
    protected override CredConfig GetBoundValue(BindingContext bindingContext)
    {
        var username = bindingContext.ParseResult.GetValue(_usernameOpt);
        var password = bindingContext.ParseResult.GetValue(_passwordOpt);
        var cred = bindingContext.ParseResult.GetValue(_credOpt);
        // All credential validation, including the exceptions listed above, happens in the
        // CredConfig constructor.
        return new CredConfig(username, password, cred, _allowEmpty);
    }
}

/// <summary>
/// Holds a username/password pair; a credential string is stored in Password with an empty
/// Username.
/// </summary>
public class CredConfig {
        public string Username { get; set; }
        public string Password { get; set; }

        public CredConfig(string username, string password, string cred, bool allowEmpty = false)
        {
            // Exactly one of username or credential must be non-empty: ("sa", null, null) gives
            // Username "sa" and Password ""; (null, null, "tok") gives Username "" and Password
            // "tok", ignoring any password; ("sa", "pw", "tok") throws ArgumentException.
            if (!string.IsNullOrEmpty(username) && string.IsNullOrEmpty(cred))
            {
                Username = username;
                Password = password ?? string.Empty;
            }
            else if (!string.IsNullOrEmpty(cred) && string.IsNullOrEmpty(username))
            {
                Username = string.Empty;
                Password = cred;
            }
            else if (allowEmpty && string.IsNullOrEmpty(cred) && string.IsNullOrEmpty(username))
            {
                Username = string.Empty;
                Password = string.Empty;
            }
            else
            {
                // Reached when both are empty and allowEmpty is false (ArgumentNullException), or
                // when both username and credential are set (ArgumentException).
                if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(cred))
                {
                    throw new ArgumentNullException("Username or credential argument must not be null");
                }
                else
                {
                    throw new ArgumentException("Must supply one of a username/password or credential");
                }
            }
        }
    }

    public class VhostConfig {
        public string Name { get; set; }
        public List<string> Members { get; set; }
        public bool IsExVhost { get; set; }
        public int Priority { get; set; }
        public List<string> Addresses { get; set; }
        public bool Autofailback { get; set; }
        public List<int> ProbePorts { get; set; }

        public VhostConfig(string name, List<string> members, bool isExVhost, int priority, List<string> addresses, bool autofailback, List<int> probePorts)
        {
            Name = name;
            Members = members;
            IsExVhost = isExVhost;
            Priority = priority;
            Addresses = addresses;
            Autofailback = autofailback;
            ProbePorts = probePorts;
        }

        /// <summary>
        /// Maps a stored record: members become their Id strings, SuperGroup becomes IsExVhost and
        /// IlbPorts becomes ProbePorts.
        /// </summary>
        public VhostConfig(VhostRecord rec)
        {
        Name = rec.Name;
        Members = rec.Members.Select(m => m.Id).ToList();
        IsExVhost = rec.SuperGroup;
        Priority = rec.Priority;
        Addresses = rec.VIPs.Select(v => (v.Bindable ? "" : "*") + v.Address.ToString()).ToList();
        Autofailback = rec.Autofailback;
        ProbePorts = rec.IlbPorts;
        }

        /// <summary>
        /// Positional order: name, addresses, members, autofailback, priority, probe ports; Members
        /// must be non-null or string.Join throws.
        /// </summary>
        public List<string> ToArgumentList()
        {
            return new List<string>() {
                Name,
                Addresses == null || Addresses.Count == 0 ? " " : string.Join(",", Addresses.ToArray()),
                string.Join(",", Members.ToArray()),
                Autofailback ? "autofailback" : "false",
                Priority.ToString(),
                string.Join(",", ProbePorts?.ToArray() ?? Array.Empty<int>())
            };
        }
    }

    /// <summary>
    /// Member, instance and mode must be non-empty or the constructor throws ArgumentNullException;
    /// Cred is not checked, yet ToArgumentList and ToString both dereference it.
    /// </summary>
    public class AgConfig
    {
        internal string Member { get; }
        internal string Instance { get; }
        internal CredConfig Cred { get; }
        public int MirrorPort { get; }
        public string Mode { get; }
        public int? TunnelPort { get; }

        public AgConfig(string member, string instance, CredConfig cred, int mirrorPort, string mode, int? tunnelPort) 
        {
            if (string.IsNullOrEmpty(member)) throw new ArgumentNullException(nameof(member));
            if (string.IsNullOrEmpty(instance)) throw new ArgumentNullException(nameof(instance));
            if (string.IsNullOrEmpty(mode)) throw new ArgumentNullException(nameof(mode));
            Member = member;
            Instance = instance;
            Cred = cred;
            MirrorPort = mirrorPort;
            Mode = mode;
            TunnelPort = tunnelPort;
        }

        public List<string> ToArgumentList()
        {
            var list = new List<string>() {
                Member,
                Instance,
                Cred.Username,
                Cred.Password,
                MirrorPort.ToString(),
                Mode
            };
            // A missing tunnel port still takes the seventh slot as an empty string, so the list
            // always has seven entries.
            list.Add(TunnelPort?.ToString() ?? string.Empty);
            return list;
        }

        public override string ToString()
        {
            // Pipe-joined, password included; the tunnel segment is dropped entirely when absent,
            // e.g. "m1|i1|sa|pw|5022|M" versus "m1|i1|sa|pw|5022|M|5023".
            return $"{Member}|{Instance}|{Cred.Username}|{Cred.Password}|{MirrorPort}|{Mode}{(TunnelPort.HasValue ? $"|{TunnelPort}" : "")}";
        }
    }

    /// <summary>
    /// The properties are nullable, but the constructor accepts only non-nullable values.
    /// </summary>
    public class InstanceConfig
    {
        public string? Name { get; set; }
        public string? Vhost { get; set; }
        public string? DataPath { get; set; }
        public string? LogPath { get; set; }
        public CredConfig? Cred { get; set; }
        public int Port { get; set; }
        public bool IsNewInstance { get; set; }

        public InstanceConfig(string name, string vhost, string dataPath, string logPath, CredConfig cred, int port, bool isNewInstance)
        {
            Name = name;
            Vhost = vhost;
            DataPath = dataPath;
            LogPath = logPath;
            Cred = cred;
            Port = port;
            IsNewInstance = isNewInstance;
        }


        public List<string> ToArgumentList()
        {
            // The first entry joins Vhost and Name with a backslash, e.g. "vh1\i1"; the last entry
            // is empty for a new instance and "keep" otherwise; Cred must be set.
            return new List<string>() { 
                Vhost + "\\" + Name,
                Port.ToString(),
                DataPath,
                LogPath,
                Cred.Username,
                Cred.Password,
                IsNewInstance ? "" : "keep"
            };
        }
    }


public class TunnelEndpoint
{
    public string Member { get; }
    public string Address { get; }
    public int Port { get; }
    public string Endpoint { get; }

    public TunnelEndpoint(string member, string address, int port)
    {
        if (string.IsNullOrEmpty(member)) throw new ArgumentNullException(nameof(member));
        if (string.IsNullOrEmpty(address)) throw new ArgumentNullException(nameof(address));
        Member = member;
        Address = address;
        Port = port;
        Endpoint = address + ":" + port.ToString();
    }

    public override string ToString()
    {
        return $"{Member}/{Address}:{Port}";
    }
}
