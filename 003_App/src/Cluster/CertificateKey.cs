/*
 * Holds a byte array with a self-signed certificate whose RSA key is generated from those bytes,
 * and keeps the certificate's raw encoding. Equality and hashing use the byte contents and
 * certificate thumbprint, not references.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using static Cluster.ClusterCoordinator;
namespace Cluster;
public class CertificateKey
{
    public byte[] CertificateData;
    public X509Certificate2 Certificate;
    public byte[] EncodedCertificate;
	public CertificateKey(byte[] data, string certificateName)
	{
		CertificateData = data;
		Certificate=DxComSecurityContext.CreateSelfSignedCertificate("ObtaLio", certificateName, RsaKeyGenerator.GenerateKey(data, 2048));
		this.EncodedCertificate = Certificate.RawData;
	}
	public bool Matches(CertificateKey other)
	{
		// Keys match only when both data arrays are null or hold equal bytes, and both
		// certificates are null or share a thumbprint; one null and one set fails.
		return (other.CertificateData == null && CertificateData == null || other.CertificateData != null && CertificateData != null && Enumerable.SequenceEqual(CertificateData, other.CertificateData)) && (!(other.Certificate != null || Certificate != null) || other.Certificate != null && Certificate != null && Certificate.Thumbprint == other.Certificate.Thumbprint);
	}
	public override bool Equals(object obj)
	{
		return obj is CertificateKey && Matches((CertificateKey)obj);
	}
	public override int GetHashCode()
	{
		return (int)(CertificateData == null ? 0u : AppFiles.Fnv1a(CertificateData, 0, CertificateData.Length)) + (Certificate == null ? 0 : Certificate.GetHashCode());
	}
}
