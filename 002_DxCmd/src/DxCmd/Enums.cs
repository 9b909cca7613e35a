namespace DxCmd;

/// <summary>The kind of a CLI option or argument. Its value indexes the completion lists.</summary>
public enum ParameterType
{
    None,
    Accept, Action, Active, AddressFilter, All, Application, Authenticator, Autofailback, AvailabilityGroup, Azure,
    Bypass, ClusterType, Command, ConfigurationType, Contact, Coordinator, Counter, Credential, Database, Deny,
    Description, Destination, Disable, Disk, DiskLabel, Docker, Email, Embedded, Enable, Expiry, File, FileShare,
    FileSystem, Folder, Force, GlobalSetting, Group, IP, Image, Instance, Interactive, IpAddress, Kerberos, Key,
    License, Login, MaxSessions, MaxUsers, Member, Merge, Mode, Monitor, New, Node, Offline, Options, Origin, Otpk,
    Output, Parent, Passkey, Password, Path, Pattern, Policy, Port, Priority, Privilege, Protocol, RemoteClient,
    RemoteClientGroup, ReplicaType, SecretKey, Server, Service, Severity, Size, Smtp, StartOrderType, Target,
    Template, Threshold, Tunnel, TunnelPort, Type, Use, UseNat, Username, Value, Verbosity, Vhost, VhostType, Volume,
    VolumeLabel
}

/// <summary>How a command's response is printed; the first value is the default.</summary>
public enum MessageFormat
{
    Text,
    Xml
}

public enum PolicyType
{
    Allocation,
    Performance,
    System,
    Notification
}

/// <summary>Index into a get command's DxCom list: with a name, or all.</summary>
public enum GetMode
{
    Default,
    NoName
}

public enum ExitCode
{
    Success = 0
}

/// <summary>DxCom response status values.</summary>
public static class APIResult
{
    public const int Success = 0;
    public const int Failure = 1;
}

/// <summary>Thrown when a command needs user input but the terminal is not interactive.</summary>
public class InteractiveException : Exception
{
}
