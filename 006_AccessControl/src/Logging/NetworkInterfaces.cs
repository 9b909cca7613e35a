using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using AccessControl;

namespace Logging
{
    /// <summary>
    /// A network interface and its addresses' duplicate-address-detection state.
    /// </summary>
    public class NetworkInterface
    {
        /// <summary>A unicast address and its state.</summary>
        public class UnicastAddress
        {
            public string Address;
            public DuplicateAddressDetectionState State;
        }

        public static string StateName(DuplicateAddressDetectionState state) => state switch
        {
            DuplicateAddressDetectionState.Tentative => "Tentative",
            DuplicateAddressDetectionState.Duplicate => "Duplicate",
            DuplicateAddressDetectionState.Deprecated => "Deprecated",
            DuplicateAddressDetectionState.Preferred => "Preferred",
            _ => "Invalid"
        };

        public int Index;
        public string Name;
        public readonly List<(IPAddress Address, int Prefix)> Addresses = new List<(IPAddress, int)>();
        internal readonly List<UnicastAddress> States = new List<UnicastAddress>();

        private int Flags => Convert.ToInt32(File.ReadAllText("/sys/class/net/" + Name + "/flags").Trim(), 16);

        /// <summary>The interface is up.</summary>
        public bool IsUp() => (Flags & 1) != 0;

        internal bool IsLoopback => (Flags & 8) != 0;
    }

    /// <summary>
    /// The host's network interfaces, read and changed through iproute2 (ip -o addr).
    /// </summary>
    public class IpNetworkInterface : NetworkInterface
    {
        private const string Ip = "ip";

        private static void Run(string args)
        {
            var error = new List<string>();
            int rc = HostUtilities.RunExternal(Ip, args, 30000, null, line => error.Add(line), null, null);
            if (rc != 0)
                throw new Exception(string.Format("ip {0}: {1}", args, string.Join(" ", error)));
        }

        /// <summary>All interfaces with their addresses.</summary>
        public static IEnumerable<IpNetworkInterface> GetAll()
        {
            var nics = new Dictionary<int, IpNetworkInterface>();
            var lines = new List<string>();
            HostUtilities.RunExternal(Ip, "-o addr show", 30000, line => lines.Add(line), null, null, null);
            foreach (string line in lines)
            {
                // "4: eth0    inet 192.0.2.2/24 brd 192.0.2.255 scope global eth0\ valid_lft ..."
                string[] fields = line.Split(new[] { ' ', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 4 || !int.TryParse(fields[0].TrimEnd(':'), out int index))
                    continue;
                if (!nics.TryGetValue(index, out IpNetworkInterface nic))
                    nics[index] = nic = new IpNetworkInterface { Index = index, Name = fields[1].Split('@')[0] };
                string[] cidr = fields[3].Split('/');
                if (!IPAddress.TryParse(cidr[0], out IPAddress addr))
                    continue;
                nic.Addresses.Add((addr, int.Parse(cidr[1])));
                DuplicateAddressDetectionState state = fields.Contains("dadfailed") ? DuplicateAddressDetectionState.Duplicate : fields.Contains("tentative") ? DuplicateAddressDetectionState.Tentative : fields.Contains("deprecated") ? DuplicateAddressDetectionState.Deprecated : DuplicateAddressDetectionState.Preferred;
                nic.States.Add(new UnicastAddress { Address = cidr[0], State = state });
            }
            return nics.Values;
        }

        /// <summary>The interface that holds the address or whose subnet can take it.</summary>
        public static IpNetworkInterface ForAddress(IPAddress address)
        {
            int index = HostUtilities.InterfaceIndex(address, true);
            if (index < 0)
                index = HostUtilities.InterfaceIndex(address, false);
            return GetAll().FirstOrDefault(n => n.Index == index) ?? throw new Exception("No interface for address " + address);
        }

        private static IpNetworkInterface ByIndex(int index) => GetAll().FirstOrDefault(n => n.Index == index) ?? throw new Exception("No interface with index " + index);

        /// <summary>Adds an address to an interface.</summary>
        public static void AddAddress(IPAddress address, IPAddress mask, int index) =>
            Run(string.Format("addr add {0}/{1} dev {2}", address, HostUtilities.PrefixLength(mask), ByIndex(index).Name));

        /// <summary>Removes an address from an interface.</summary>
        public static void RemoveAddress(IPAddress address, int index)
        {
            IpNetworkInterface nic = ByIndex(index);
            var entry = nic.Addresses.FirstOrDefault(x => x.Address.Equals(address));
            if (entry.Address == null)
                throw new Exception(string.Format("{0} is not on {1}", address, nic.Name));
            Run(string.Format("addr del {0}/{1} dev {2}", address, entry.Prefix, nic.Name));
        }

        /// <summary>Announces an address (gratuitous ARP); a loopback interface has no neighbours to tell.</summary>
        public static void Announce(IPAddress address, int index)
        {
            IpNetworkInterface nic = ByIndex(index);
            if (nic.IsLoopback)
                return;
            int rc = HostUtilities.RunExternal("arping", string.Format("-U -c 1 -I {0} {1}", nic.Name, address), 30000, null, null, null, null);
            if (rc != 0)
                throw new Exception("arping exited with status " + rc);
        }

        public IEnumerable<UnicastAddress> GetUnicastAddresses() => States;

        public IEnumerable<IPAddress> GetAddresses() => Addresses.Select(x => x.Address);

        /// <summary>Flushes the interface's neighbour (ARP) cache.</summary>
        public void FlushNeighbours() => Run("neigh flush dev " + Name);

        public string GetName() => Name;
    }
}
