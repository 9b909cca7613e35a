using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace AccessControl
{
    /// <summary>
    /// Host helpers of the vhost service: this node's name, the interface that holds or can take an address, masks,
    /// external processes, file ownership. Parsing and secrets are ObtaLio's Common (ParseBoolean, TryParseIPEndPoint,
    /// Encrypt/Decrypt).
    /// </summary>
    public static class HostUtilities
    {
        public delegate void OutputHandler(string line);

        private static OutputHandler outputHandlers;

        /// <summary>This node's name as the vhosts' &lt;node&gt; elements hold it: DXE_NODE_NAME, else the host name.</summary>
        public static string LocalNodeName() => (Environment.GetEnvironmentVariable("DXE_NODE_NAME") ?? Environment.MachineName).ToUpper();

        public static string GetHostName() => Environment.MachineName;

        public static string GetLocalHostName() => Dns.GetHostName();

        /// <summary>The program's log file (next to it, the saved container logs).</summary>
        public static string LogPath = Path.Combine(Environment.GetEnvironmentVariable("DXE_LOG_DIR") ?? Path.GetTempPath(), "dxvhost.log");

        public static bool TryParseInt(string text, out int value) => int.TryParse(text, out value);

        /// <summary>The index of the interface that holds the address (bound) or whose subnet can take it; -1 if none.</summary>
        public static int InterfaceIndex(IPAddress address, bool bound)
        {
            foreach (var nic in Logging.IpNetworkInterface.GetAll())
                foreach (var (addr, prefix) in nic.Addresses)
                    if (bound ? addr.Equals(address) : InSubnet(addr, prefix, address))
                        return nic.Index;
            return -1;
        }

        private static bool InSubnet(IPAddress net, int prefix, IPAddress address)
        {
            if (net.AddressFamily != address.AddressFamily || net.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(net))
                return false;
            uint mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
            return (ToUInt(net) & mask) == (ToUInt(address) & mask);
        }

        private static uint ToUInt(IPAddress a)
        {
            byte[] b = a.GetAddressBytes();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        /// <summary>The subnet mask of the interface network that holds or can take the address.</summary>
        public static IPAddress SubnetMask(IPAddress address)
        {
            foreach (var nic in Logging.IpNetworkInterface.GetAll())
                foreach (var (addr, prefix) in nic.Addresses)
                    if (addr.Equals(address) || InSubnet(addr, prefix, address))
                        return Mask(prefix);
            return Mask(32);
        }

        private static IPAddress Mask(int prefix)
        {
            uint m = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
            return new IPAddress(new[] { (byte)(m >> 24), (byte)(m >> 16), (byte)(m >> 8), (byte)m });
        }

        /// <summary>The prefix length of a mask.</summary>
        public static byte PrefixLength(IPAddress mask) => (byte)mask.GetAddressBytes().Sum(x => System.Numerics.BitOperations.PopCount(x));

        public static void AddOutputHandler(OutputHandler handler) => outputHandlers += handler;

        public static void RemoveOutputHandler(OutputHandler handler) => outputHandlers -= handler;

        /// <summary>Runs a program, handing each line of its output to the handlers; its exit code (timeoutMs -1: no limit).</summary>
        public static int RunExternal(string exe, string args, int timeoutMs, OutputHandler output, OutputHandler error, object state, object environment)
        {
            var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using (var p = new Process { StartInfo = psi })
            {
                p.OutputDataReceived += (s, e) => { if (e.Data != null) { output?.Invoke(e.Data); outputHandlers?.Invoke(e.Data); } };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) error?.Invoke(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutMs < 0 ? -1 : timeoutMs))
                {
                    p.Kill(true);
                    throw new TimeoutException(exe + " did not finish in time");
                }
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static int Execute(string exe, string args, int timeoutMs, OutputHandler output) => RunExternal(exe, args, timeoutMs, output, null, null, null);

        [DllImport("libc", SetLastError = true)]
        private static extern int chown(string path, int owner, int group);

        public static void SetOwner(string path, int uid, int gid)
        {
            if (chown(path, uid, gid) != 0)
                throw new IOException("chown " + path + " failed: error " + Marshal.GetLastPInvokeError());
        }

        public static void SetMode(string path, int mode) => File.SetUnixFileMode(path, (UnixFileMode)mode);
    }
}
