using System;
using System.Security.Cryptography.X509Certificates;

namespace ObtaLio
{
	// Placeholder surface of the TLS/DTLS context over OpenSSL.cs: every member its callers
	// use, bodies still to be written (next issue).
	public class DxComSecurityContext : IDisposable
	{
		public class TlsOptions
		{
			public TlsOptions(string options) { throw new NotImplementedException(); }
			public bool ContentEquals(TlsOptions other) { throw new NotImplementedException(); }
		}

		public class Credential : IDisposable
		{
			public Credential(X509Certificate2 cert, bool server, bool dtls, TlsOptions options) { throw new NotImplementedException(); }
			public X509Certificate2 Certificate { get { throw new NotImplementedException(); } }
			public bool Server { get { throw new NotImplementedException(); } }
			public bool AsyncHandshake { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
			public TlsOptions TlsOptions { get { throw new NotImplementedException(); } }
			public void Dispose() { throw new NotImplementedException(); }
		}

		public delegate void SendDataFunction(DxComSecurityContext context, byte[] data);
		public delegate byte[] SendDecoratorFunction(DxComSecurityContext context, IntPtr buf, int len);
		public delegate void DataReceivedFunction(DxComSecurityContext context, byte[] buf, int offset, int len);
		public delegate bool ValidateRemoteCertFunction(DxComSecurityContext context, X509Certificate2 cert, X509Chain chain);
		public delegate void StateChangedFunction(DxComSecurityContext context, bool was_active);
		public delegate void DtlsNewFlightFunction(DxComSecurityContext context);

		public SendDataFunction SendData;
		public SendDecoratorFunction SendDecorator;
		public DataReceivedFunction DataReceived;
		public ValidateRemoteCertFunction ValidateRemoteCert;
		public event StateChangedFunction StateChanged;
		public event DtlsNewFlightFunction DtlsNewFlight;
		public byte[] DtlsCookieData;
		public bool RequestClientAuth;

		public DxComSecurityContext(Credential cred) { throw new NotImplementedException(); }

		public bool IsActive { get { throw new NotImplementedException(); } }
		public bool IsValid { get { throw new NotImplementedException(); } }
		public bool IsHandshaking { get { throw new NotImplementedException(); } }
		public bool IsServer { get { throw new NotImplementedException(); } }
		public bool IsServerCookieWaiting { get { throw new NotImplementedException(); } }
		public bool IsRejected { get { throw new NotImplementedException(); } }
		public int MaximumMessageSize { get { throw new NotImplementedException(); } }
		public string ConnectionDetails { get { throw new NotImplementedException(); } }
		public X509Certificate2 LocalCertificate { get { throw new NotImplementedException(); } }
		public X509Certificate2 RemoteCertificate { get { throw new NotImplementedException(); } }
		public Credential LocalCredential { get { throw new NotImplementedException(); } }
		public bool CompatibleOptions(TlsOptions options) { throw new NotImplementedException(); }

		public void Start() { throw new NotImplementedException(); }
		public void Disconnect() { throw new NotImplementedException(); }
		public void Dispose() { throw new NotImplementedException(); }
		public bool Retransmit() { throw new NotImplementedException(); }
		public void WaitForActive(int timeout_msec) { throw new NotImplementedException(); }
		public bool SubmitOutboundData(byte[] buf, int offset, int len) { throw new NotImplementedException(); }
		public void SubmitReceivedData(byte[] buf, int offset, int len) { throw new NotImplementedException(); }

		[System.Runtime.InteropServices.DllImport("libc.so.6")]
		internal static extern int setenv(string name, string value, int overwrite);
	}
}
