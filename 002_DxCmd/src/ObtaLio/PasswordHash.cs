using System;
using System.Security.Cryptography;
using System.Text;

namespace ObtaLio
{
	/// Salted password hash as stored in the configuration: "pbkdf2$<iterations>$<salt b64>$<hash b64>".
	public struct PasswordHash
	{
		const int iterations = 10000;
		string _text;

		public PasswordHash(string password, byte[] salt)
		{
			if (salt == null) salt = RandomNumberGenerator.GetBytes(16);
			byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);
			_text = string.Format("pbkdf2${0}${1}${2}", iterations, Convert.ToBase64String(salt), Convert.ToBase64String(hash));
		}

		public bool IsEmpty { get { return string.IsNullOrEmpty(_text); } }

		public static bool TryParse(string text, out PasswordHash result)
		{
			result = default(PasswordHash);
			if (text == null) return false;
			string[] p = text.Split('$');
			try {
				if (p.Length != 4 || p[0] != "pbkdf2" || int.Parse(p[1]) <= 0) return false;
				Convert.FromBase64String(p[2]);
				Convert.FromBase64String(p[3]);
			} catch (FormatException) {
				return false;
			} catch (OverflowException) {
				return false;
			}
			result._text = text;
			return true;
		}

		public override string ToString() { return _text ?? ""; }
	}
}
