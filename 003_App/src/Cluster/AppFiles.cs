using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace Cluster
{
    /// <summary>
    /// Process and host utilities of the service (006 names the same statics HostUtilities).
    /// </summary>
    internal static class AppFiles
    {
        /// <summary>
        /// True when no systemd is reachable (a container): no D-Bus identity, no unit control. systemd marks a booted
        /// system with /run/systemd/system; DBUS_SYSTEM_BUS_ADDRESS names a system bus explicitly.
        /// </summary>
        public static bool NoSystemd = !Directory.Exists("/run/systemd/system") && Environment.GetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS") == null;

        /// <summary>
        /// Escapes a unit name for a systemd object path (sd_bus_path_encode): bytes other than [A-Za-z0-9] become _xx.
        /// </summary>
        public static string EncodeBusPath(string name)
        {
            var sb = new StringBuilder();
            foreach (byte c in Encoding.UTF8.GetBytes(name))
            {
                if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' && sb.Length > 0)
                    sb.Append((char)c);
                else
                    sb.Append('_').Append(c.ToString("x2"));
            }
            return sb.ToString();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Passwd
        {
            public IntPtr Name, Password;
            public uint Uid, Gid;
            public IntPtr Gecos, Dir, Shell;
        }

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern IntPtr getpwnam(string name);

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int initgroups(string user, uint group);

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int setgid(uint gid);

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int setuid(uint uid);

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int prctl(int option, string arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5);

        /// <summary>
        /// Runs the process on as the given user (group first, then user).
        /// </summary>
        public static void RunAsUser(string user)
        {
            IntPtr pw = getpwnam(user);
            if (pw == IntPtr.Zero)
                throw new Exception("Unknown user " + user);
            var entry = Marshal.PtrToStructure<Passwd>(pw);
            if (initgroups(user, entry.Gid) != 0 || setgid(entry.Gid) != 0 || setuid(entry.Uid) != 0)
                throw new Exception("Failed to run as user " + user + ": error " + Marshal.GetLastPInvokeError());
        }

        /// <summary>
        /// Sets the process name (PR_SET_NAME).
        /// </summary>
        public static void SetProcessName(string name)
        {
            if (!string.IsNullOrEmpty(name))
                prctl(15, name, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// The name log messages go out under.
        /// </summary>
        public static string LogIdentity;

        public static void SetLogIdentity(string name)
        {
            LogIdentity = name;
        }

        /// <summary>
        /// An IPv4-mapped IPv6 endpoint as its IPv4 endpoint.
        /// </summary>
        public static IPEndPoint NormalizeEndPoint(IPEndPoint endPoint)
        {
            if (endPoint != null && endPoint.Address.IsIPv4MappedToIPv6)
                return new IPEndPoint(endPoint.Address.MapToIPv4(), endPoint.Port);
            return endPoint;
        }

        /// <summary>
        /// Whether an IPv6 address names its interface (scope).
        /// </summary>
        public static bool HasScopeId(IPAddress address)
        {
            return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && address.ScopeId != 0;
        }

        /// <summary>
        /// The IPv6 scope (interface index) of the interface that holds the local address; -1 when none does.
        /// </summary>
        public static long GetScopeId(IPAddress local, bool ipv6)
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                    if (unicast.Address.Equals(local))
                        return ipv6 ? nic.GetIPProperties().GetIPv6Properties().Index : nic.GetIPProperties().GetIPv4Properties().Index;
            return -1;
        }

        /// <summary>
        /// FNV-1a hash of a byte range.
        /// </summary>
        public static uint Fnv1a(byte[] data, int offset, int count)
        {
            uint hash = 2166136261;
            for (int i = offset; i < offset + count; i++)
                hash = (hash ^ data[i]) * 16777619;
            return hash;
        }
    }
}
