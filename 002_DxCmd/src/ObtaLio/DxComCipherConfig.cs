using System;
using System.Security.Cryptography.X509Certificates;

namespace ObtaLio
{
	/// Security settings of an endpoint: the local certificate for TLS/DTLS, the TLS
	/// options string and, for the legacy message encryption, the AES key.
	public class DxComCipherConfig
	{
		public X509Certificate2 Certificate;
		public string TlsOptions;
		public byte[] Key;

		public DxComCipherConfig(X509Certificate2 certificate = null, string tls_options = null, byte[] key = null)
		{
			Certificate = certificate;
			TlsOptions = tls_options;
			Key = key;
		}
	}
}
