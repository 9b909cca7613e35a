using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ObtaLio
{
	/// Static helpers of ObtaLio: configuration directory and locked config files,
	/// address/port/boolean parsing, secret encryption and interface MTU.
	public static partial class Common
	{
		/// Directory of DxVhost.xml and the other configuration files; DXE_CONFIG_DIR overrides it.
		public static string ConfigBaseDirectory = Environment.GetEnvironmentVariable("DXE_CONFIG_DIR") ?? "/etc/dxemssql";

		/// Opens a config file and takes an advisory lock on it (shared to read, exclusive to
		/// write), waiting up to timeoutMs (-1 forever) before throwing TimeoutException.
		public static FileStream OpenConfigFile(string filename, FileMode mode, bool write, int timeoutMs)
		{
			DateTime until = timeoutMs < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(timeoutMs);
			for (;;) {
				FileStream fs = null;
				try {
					// .NET takes a shared flock of its own on opening, which fails at once while another process holds the lock
					fs = new FileStream(filename, mode, write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite);
					if (flock((int)fs.SafeFileHandle.DangerousGetHandle(), (write ? LOCK_EX : LOCK_SH) | LOCK_NB) == 0)
						return fs;
				}
				catch (IOException e) when (e is not FileNotFoundException && e is not DirectoryNotFoundException) {
				}
				fs?.Dispose();
				if (DateTime.UtcNow >= until)
					throw new TimeoutException("Timeout waiting for lock on " + filename);
				Thread.Sleep(50);
			}
		}

		const int LOCK_SH = 1, LOCK_EX = 2, LOCK_NB = 4;
		[System.Runtime.InteropServices.DllImport("libc.so.6", SetLastError = true)]
		static extern int flock(int fd, int operation);

		/// Parses "addr", "addr:port" or "[v6addr]:port"; defPort is used when no port is given.
		public static bool TryParseIPEndPoint(string text, out IPEndPoint ep, int defPort)
		{
			ep = null;
			if (string.IsNullOrEmpty(text)) return false;
			if (IPAddress.TryParse(text, out IPAddress addr)) {
				ep = new IPEndPoint(addr, defPort);
				return true;
			}
			if (!IPEndPoint.TryParse(text, out ep)) return false;
			if (ep.Port == 0) ep.Port = defPort;
			return true;
		}

		/// Parses "address[:port]"; throws FormatException when it is not one.
		public static IPEndPoint ParseIPEndPoint(string text, int defPort)
		{
			if (!TryParseIPEndPoint(text, out IPEndPoint ep, defPort)) throw new FormatException("Not an address: " + text);
			return ep;
		}

		public static bool IsValidEmail(string email)
		{
			return System.Net.Mail.MailAddress.TryCreate(email, out var addr) && addr.Address == email.Trim();
		}

		public static bool TryParsePort(string text, out int port)
		{
			return int.TryParse(text, out port) && port > 0 && port <= 65535;
		}

		public static bool ParseBoolean(string text)
		{
			switch ((text ?? "").Trim().ToLower()) {
			case "1": case "true": case "yes": case "on": case "t": case "y":
				return true;
			default:
				return false;
			}
		}

		public static bool IsValidSQLPort(int port)
		{
			return port > 0 && port <= 65535;
		}

		// Cluster-wide secret obfuscation: AES-256-CBC, random IV before the ciphertext, base64.
		static readonly byte[] secret_key = SHA256.HashData(Encoding.UTF8.GetBytes("ObtaLio.Common.Secrets"));
		const string secret_prefix = "$dxe1$";

		public static string Encrypt(string plain)
		{
			using (Aes aes = Aes.Create()) {
				aes.Key = secret_key;
				aes.GenerateIV();
				byte[] ct = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
				return secret_prefix + Convert.ToBase64String(aes.IV.Concat(ct).ToArray());
			}
		}

		/// Throws FormatException or CryptographicException when the text is not an encrypted secret.
		public static string Decrypt(string text)
		{
			if (text == null || !text.StartsWith(secret_prefix)) throw new FormatException("Not an encrypted value");
			byte[] raw = Convert.FromBase64String(text.Substring(secret_prefix.Length));
			if (raw.Length < 32) throw new FormatException("Not an encrypted value");
			using (Aes aes = Aes.Create()) {
				aes.Key = secret_key;
				return Encoding.UTF8.GetString(aes.DecryptCbc(raw.AsSpan(16), raw.AsSpan(0, 16)));
			}
		}

		/// MTU of the interface holding the address; 1500 if none is found.
		public static int FindMtu(IPAddress addr)
		{
			try {
				foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
					IPInterfaceProperties p = ni.GetIPProperties();
					if (!p.UnicastAddresses.Any(u => u.Address.Equals(addr) || addr.Equals(IPAddress.Any) || addr.Equals(IPAddress.IPv6Any)))
						continue;
					return addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
						? p.GetIPv6Properties().Mtu : p.GetIPv4Properties().Mtu;
				}
			} catch (NetworkInformationException) {
			} catch (PlatformNotSupportedException) {
			}
			return 1500;
		}
	}
}
