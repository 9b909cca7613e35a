// The web admin's kinds of cluster object, their states, and the status codes it compares with DxComMessage.Status.
namespace ObtaLio
{
    public enum DxType { Invalid, Cluster, vHost, vNodes, vInstances, vService, vDocker, vAgs, vFileShare, vDiskgroup, vVolumes, cNodes, cTunnel, cClient, cClientGroup, cCredentials, cAddressFilter, cDiskgroup, cVolumes, cPolicies, cNotifications, sSearch, sStatus }

    public enum DxStatus { Invalid, Active, Available, Disabled, Down, Frozen, Inactive, NoStorage, Unavailable, Unlicensed }

    public enum AppType { NONE, CLT, GRP, SQL, VRS, AGS, DCK, SRV, FIL }

    public enum NodeInfoType { undefined, PercentageD, MemoryD, IOD, NetworkD }

    public enum DxOS { LINUX, WINDOWS }

    public enum VhostType { DxEnterprise, DxOdyssey }

    public enum ProductType { DxEnterprise, DxOdyssey, DxPlus }

    public enum CommandResponseStatus { COMMAND_RESPONSE_SUCCEEDED = 0 }

    public enum ReturnCode { Success = 0 }

    public static class DxComErr { public const int None = 0; }

    public static class RPCCode { public const int OK = 0; }

    /// Severity of a DxComAlertInfo, compared as int.
    public static class AlertSeverity
    {
        public const int INFO = 0;
        public const int LOW_PRIORITY_FOR_ADMIN_ONLY = 1;
        public const int WARNING = 2;
        public const int HIGH_PRIORITY = 3;
        public const int ERROR = 4;
        public const int SUCCESS = 6;
    }

    public enum GridSelectionMode { SingleRow, MultipleRow }

    public enum SelectDataItemBy { Index, Key }
}
