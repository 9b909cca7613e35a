/*
 * Declares shared enums: status values for configurations and disks, DxCom message types and log
 * severities, NAT test results, ACL privileges, policy object kinds, credential kinds and address
 * filter actions. It also declares interfaces for objects that carry an ACL and for DxCom sockets.
 * There is no logic here; renumbering or reordering a member changes the integer its name maps to.
 */
using System;
using Newtonsoft.Json.Converters;

namespace ObtaLio
{
    /// <summary>
    /// With no explicit values the members count up from Unknown = 0 to Down = 5, so
    /// default(ConfStatus) is Unknown.
    /// </summary>
    public enum ConfStatus
    {
        Unknown,
        None,
        Active,
        Disabled,
        Frozen,
        Down
    }

    /// <summary>
    /// Implicit values run from Unknown = 0 to Missing = 6.
    /// </summary>
    public enum DiskStatus
    {
        Unknown,
        None,
        Disabled,
        Active,
        Passive,
        Readonly,
        Missing
    }

    /// <summary>
    /// No member has the value 0, so default(DxComMessageType) matches no named member.
    /// </summary>
    public enum DxComMessageType
    {
        Command = 1,    // Client -> DxEnterprise
        Response = 2,   // DxEnterprise -> client
        Status = 3,      // DxEnterprise -> Client
        EncryptedWrapper = 4,  // Encrypted messages must be wrapped
        Pipe = 5,  // Use DxCom for inter-node messages
        TlsWrapper = 6, // Allow TLS wrapped messages
        SpokeAddressPipe = 7
    };

    public interface PermissionedObject
    {
        AclRecord Acl { get; set; }
    }

    /// <summary>
    /// Values rise with severity, from Debug = 1 to Critical = 5.
    /// </summary>
    public enum DxComLogSeverity
    {
        Debug = 1,
        Information = 2,
        Warning = 3,
        Error = 4,
        Critical = 5
    };

    public enum DxNatTesterFailureState
    {
        None = 0,
        DnsUnavailable = 1,
        NatAgentUnavailable = 2,
        Unknown = 3
    };

    public enum DxNatTesterNatType
    {
        Failed = 1,
        Unknown = 2,
        NoNat = 3,
        UnknownNat = 4,
        PermissiveNat = 5,
        SymmetricNat = 6,
    };

    public interface DxComSocketBase
    {
        System.Net.Sockets.Socket Sock { get; }
        bool IsActive { get; }
        void ProcessInbound();
        bool ProcessOutbound();
        void Stop();
        DxComEventHandler EventHandler { get; set; }
    }

    /// <summary>
    /// Single-bit values that combine by addition, which equals bitwise OR here because the bits
    /// are distinct.
    /// </summary>
    public enum AclPrivilege
    {
        None = 0,
        Read = 1,
        ReadSensitive = 2,
        Control = 4,
        Edit = 8,

        /// <summary>
        /// 1 + 2 + 4 + 8 = 15.
        /// </summary>
        All = Read + ReadSensitive + Control + Edit,

        /// <summary>
        /// 8 + 4 + 2 = 14, which is All without Read.
        /// </summary>
        Write = Edit + Control + ReadSensitive,

        Full = All
    };

    public enum PolicyObjectType
    {
        Invalid = 0,
        System = 1,
        Service = 2,
        SqlInstance = 3,
        FileShare = 4,
        Docker = 5,
        Ags = 6,
        PgsqlReplication = 7,
        PgsqlSharedDisk = 8,
    }

    public enum CredentialType
    {
        Unrecognized = 0,
        Password = 1,
        KerberosTgt = 2
    }

    public enum AddressFilterAction
    {
        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        Accept = 0,
        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        Deny = 1
    }
}
