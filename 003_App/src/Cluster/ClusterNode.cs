using System.Net;

namespace Cluster
{
    /// <summary>
    /// A cluster interface: an endpoint a node listens on.
    /// </summary>
    public class ClusterNode
    {
        public IPEndPoint EndPoint;
        public ClusterNode[] Members;   // aliases of the address
        public IPAddress BindAddress;   // the netmask of the peers reached over it
        public IPAddress ForwardAddress; // IPv6 multicast group
        public bool IsEnabled = true;
    }
}
