using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml;
using ClusterMonitor;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Cluster
{
    public partial class ClusterCoordinator
    {
        private readonly ClusterMonitorService service;
        private readonly object configLock = new object();
        private readonly object stateLock = new object();
        private string localName;
        private int clusterPort;
        private bool ownsCluster;

        /// <summary>
        /// The local node's name in the member list: the host name.
        /// </summary>
        internal string LocalName => localName;

        /// <summary>
        /// The local node's first configured address, where the service listens.
        /// </summary>
        internal IPAddress LocalAddress;

        internal ClusterCoordinator(ClusterMonitorService service)
        {
            this.service = service;
            localName = Dns.GetHostName();
        }

        internal ClusterConfig LoadConfig()
        {
            var xd = new XmlDocument();
            using (var stream = Common.OpenConfigFile(ClusterMonitorService.ConfigPath, FileMode.Open, false, 30000))
                xd.Load(stream);
            return ClusterConfig.Load(xd);
        }

        internal void StartCluster()
        {
            lock (configLock)
            {
                ClusterConfig config = LoadConfig();
                clusterPort = config.Port;
                config.TryGetNode(localName, out ClusterConfig.NodeEntry local);
                LocalAddress = local?.Addresses?.Select(a => a.Endpoint?.Address).FirstOrDefault(a => a != null);
                ownsCluster = true;
            }
        }

        public void Dispose()
        {
            ownsCluster = false;
        }

        /// <summary>
        /// The cluster's RSA key, derived from the cluster secret alone, so that every node makes the same key.
        /// </summary>
        public static class RsaKeyGenerator
        {
            public static RSA GenerateKey(byte[] seed, int bits)
            {
                var random = new SecureRandom(new DigestRandomGenerator(new Sha256Digest()));
                random.SetSeed(seed);
                var generator = new RsaKeyPairGenerator();
                generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), random, bits, 80));
                var key = (RsaPrivateCrtKeyParameters)generator.GenerateKeyPair().Private;
                return RSA.Create(DotNetUtilities.ToRSAParameters(key));
            }
        }
    }
}
