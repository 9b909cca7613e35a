using System.Net;

namespace Cluster
{
    /// <summary>
    /// A cluster interface: an endpoint a node listens on.
    /// </summary>
    public class ClusterNode
    {
        public IPEndPoint EndPoint;
    }
}
