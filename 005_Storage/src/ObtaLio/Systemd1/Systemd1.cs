// ISystemdJob is built once, in dxcluster from 006's Systemd_DBus_Binding.cs: this twin stays out of the build (README).
#if SYSTEMD_JOB_TWIN
namespace ObtaLio.Systemd1
{
    [Tmds.DBus.DBusInterfaceAttribute("org.freedesktop.systemd1.Job")]
    public interface ISystemdJob : Tmds.DBus.IDBusObject
    {
        Tmds.DBus.ObjectPath Start(string mode);
        Tmds.DBus.ObjectPath Stop(string mode);
        Tmds.DBus.ObjectPath Reload(string mode);
        Tmds.DBus.ObjectPath Restart(string mode);
        Tmds.DBus.ObjectPath TryRestart(string mode);
        Tmds.DBus.ObjectPath ReloadOrRestart(string mode);
        Tmds.DBus.ObjectPath ReloadOrTryRestart(string mode);
        void Kill(string who, int signal);
        void RestartFailed();
        void SetProperties(bool runtime, Storage.SystemdProperty[] properties);
    }
}
#endif

namespace Storage
{
    public struct UnitInfo
    {
        public string UnitName;
        public string Description;
        public string LoadState;
        public string ActiveState;
        public string SubState;
        public string Following;
        public Tmds.DBus.ObjectPath UnitPath;
        public uint JobId;
        public string JobType;
        public Tmds.DBus.ObjectPath JobPath;
    }

    public struct JobInfo
    {
        public uint JobId;
        public string UnitName;
        public string JobType;
        public string State;
        public Tmds.DBus.ObjectPath JobPath;
        public Tmds.DBus.ObjectPath UnitPath;
    }

    public struct InquiryData
    {
        public string VendorId;
        public string ProductId;
        public string ProductRevision;
    }

    public struct SystemdProperty
    {
        public string Name;
        public object Value;
    }
}
