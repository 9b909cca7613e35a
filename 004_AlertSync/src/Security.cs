/*
 * Provides password-based AES encryption for a message stream, along with a licensing attribute
 * and two exception types. CipherContext holds the password, derives and caches a key with PBKDF2,
 * and builds an AesCipher from it. AesCipher writes a 4-byte random nonce before the first message
 * and hashes it into the IV. In chained mode, later messages carry no nonce, and each side carries
 * the last ciphertext block forward as the next IV, so both ends must process messages in the same
 * order.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlertSync
{
    sealed class LicenseAttribute : Attribute
    {
        public string ProductName;
        public DateTime ValidUntil;
        public string Customer;
        public bool IsRestricted;
        public bool IsRevoked;
        public bool IsEnterprise;

        /// <summary>
        /// A year of zero or less leaves ValidUntil at DateTime.MinValue, and month and day are
        /// then ignored. Otherwise an impossible date makes the DateTime constructor throw.
        /// </summary>
        public LicenseAttribute(string productName, int year, int month, int day, string customer)
        {
            this.ProductName = productName;
            ValidUntil = DateTime.MinValue;
            Customer = customer;

            if (year > 0)
                ValidUntil = new DateTime(year, month, day);
            // Restricted is true for every product name except two exact, case-sensitive matches.
            // Enterprise is set by a third exact match.
            IsRestricted = productName != "DxOdyssey" && productName != "DxPlus";
            IsRevoked = false;
            IsEnterprise = productName == "DxEnterprise";
        }
    }

    public class CryptoException : Exception
    {
        public CryptoException(string message) : base(message) { }
    }

    class CipherException : Exception
    {
        public CipherException() { }
    }

    abstract class SymmetricCipherBase : IDisposable
    {
        public abstract void Dispose();
        public abstract byte[] GetKey();
        public abstract CryptoStream CreateEncryptingStream(Stream output);
        public abstract void FinishEncryption(byte[] buffer, int offset, int count);
        public abstract byte[] Decrypt(byte[] buffer, int offset, int count, out int length);
    }

    /// <summary>
    /// Encrypt and decrypt keep separate IVs, so one instance can serve both directions of a link.
    /// Each IV is set from a nonce on first use, or on every message when not chained.
    /// </summary>
    class AesCipher : SymmetricCipherBase
    {
        const int NonceLength = 4;
        private Aes aes;
        private Random random;
        private HashAlgorithm hash;
        private bool chained;
        private ICryptoTransform encryptor;
        private byte[] encryptIv;
        private byte[] decryptIv;
        private bool updateIv;

        public AesCipher(int keySize, byte[] key, Random random, bool chained, bool updateIv)
        {
            aes = Aes.Create();
            aes.KeySize = keySize;
            aes.Key = key;
            this.random = random;
            hash = SHA1.Create();
            this.chained = chained;
            this.updateIv = updateIv;
        }

        public override void Dispose()
        {
            if (encryptor != null)
                encryptor.Dispose();
            if (aes != null)
                aes.Dispose();
            if (hash != null)
                hash.Dispose();
        }

        public override byte[] GetKey()
        {
            return aes.Key;
        }

        public override CryptoStream CreateEncryptingStream(Stream output)
        {
            // Chained mode sends the nonce only once per instance. Unchained mode sends a fresh
            // nonce and derives a new IV for every message.
            if (!chained || encryptIv == null)
            {
                byte[] nonce = new byte[4];
                RandomNumberGenerator.Fill(nonce);
                output.Write(nonce, 0, nonce.Length);
                byte[] digest = hash.ComputeHash(nonce);
                // With the 128-bit key CipherContext uses, this is 16 bytes, taken from the front
                // of the 20-byte SHA-1 digest.
                encryptIv = new byte[aes.KeySize / 8];
                Array.Copy(digest, encryptIv, encryptIv.Length);
            }

            // The previous encryptor is disposed here because FinishEncryption may not have run
            // for it.
            if (encryptor != null)
                encryptor.Dispose();
            encryptor = aes.CreateEncryptor(aes.Key, encryptIv);

            return new CryptoStream(output, encryptor, CryptoStreamMode.Write);
        }

        /// <summary>
        /// The caller must pass the complete ciphertext just produced, including its final block.
        /// The last block becomes the IV for the next message, as in continuing CBC across
        /// messages. Calling this before CreateEncryptingStream fails, because encryptor is null.
        /// </summary>
        public override void FinishEncryption(byte[] buffer, int offset, int count)
        {
            if (chained && updateIv)
                Array.Copy(buffer, offset + count - encryptor.OutputBlockSize, encryptIv, 0, encryptor.OutputBlockSize);

            encryptor.Dispose();
            encryptor = null;
        }

        public override byte[] Decrypt(byte[] buffer, int offset, int count, out int length)
        {
            if (!chained || decryptIv == null)
            {
                // Exactly 4 bytes is also rejected, since it would be a nonce with no ciphertext
                // after it.
                if (count <= 4)
                    throw new CryptoException("Encrypted inbound message is too small");

                byte[] digest = hash.ComputeHash(buffer, offset, 4);
                // From here on, offset and count describe only the ciphertext. The IV update below
                // relies on that.
                offset += 4;
                count -= 4;
                decryptIv = new byte[aes.KeySize / 8];
                Array.Copy(digest, decryptIv, decryptIv.Length);
            }

            // The buffer is sized to the ciphertext, which is at least as long as the plaintext.
            // The out length reports how many bytes are actually plaintext after padding is
            // removed.
            byte[] result = new byte[count];
            int blockSize = aes.BlockSize / 8;
            MemoryStream input = null;
            ICryptoTransform decryptor = null;
            CryptoStream cryptoStream = null;

            try
            {
                input = new MemoryStream(buffer, offset, result.Length);

                decryptor = aes.CreateDecryptor(aes.Key, decryptIv);
                cryptoStream = new CryptoStream(input, decryptor, CryptoStreamMode.Read);
                int total = 0;
                while (true)
                {
                    int read = cryptoStream.Read(result, total, result.Length - total);
                    if (read == 0)
                        break;
                    total += read;
                }
                length = total;
            }
            finally
            {
                // Disposing the CryptoStream also closes the MemoryStream, so input is disposed
                // directly only when the CryptoStream was never created.
                if (cryptoStream != null)
                    cryptoStream.Dispose();
                else if (input != null)
                    input.Dispose();
                if (decryptor != null)
                    decryptor.Dispose();
            }

            // This mirrors FinishEncryption. For example, with 32 ciphertext bytes, bytes 16 to 31
            // become the next IV. This keeps the peer's chain in step.
            if (chained && updateIv)
                Array.Copy(buffer, offset + result.Length - blockSize, decryptIv, 0, blockSize);

            return result;
        }
    }

    public class CipherContext
    {
        public const int Iterations = 8192;
        private string password;
        internal Random random;
        private byte[] key;
        private X509Certificate2 certificate;
        private byte[] certificateKey;
        private string label;

        public CipherContext(string password = null, X509Certificate2 certificate = null, string label = null)
        {
            this.password = password;
            random = new Random();
            key = null;
            this.certificate = certificate;
            if (certificate != null)
                certificateKey = certificate.GetPublicKey();
            this.label = label;
        }

        public string GetPassword()
        {
            return password;
        }

        public void SetPassword(string value)
        {
            if (password != value)
            {
                password = value;
                // Clearing the cached key forces DeriveKey to run PBKDF2 again with the new
                // password. The cache is kept when the same value is set again.
                key = null;
            }
        }

        public bool HasPassword() { return !string.IsNullOrEmpty(password); }
        public X509Certificate2 GetCertificate() { return certificate; }
        public byte[] GetCertificateKey() { return certificateKey; }
        public string GetLabel() { return label; }

        /// <summary>
        /// The first result is cached and returned for any later keySize until SetPassword changes
        /// the password. The size rounds up to whole bytes: 128 gives 16 bytes, and 130 gives 17.
        /// </summary>
        public byte[] DeriveKey(int keySize)
        {
            byte[] result = key;
            if (result == null)
            {
                Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, new byte[8], Iterations);
                result = derive.GetBytes((keySize + 7) / 8);
                key = result;
            }
            return result;
        }

        /// <summary>
        /// This returns null when no password is set, so callers must check before encrypting.
        /// Otherwise it always builds 128-bit AES.
        /// </summary>
        internal SymmetricCipherBase CreateCipher(bool chained = true, bool updateIv = true)
        {
            if (string.IsNullOrEmpty(password))
                return null;
            else
            {
                int keySize = 128;
                return new AesCipher(keySize, DeriveKey(keySize), random, chained, updateIv);
            }
        }

        /// <summary>
        /// This reports the password state as an integer, 1 when a non-empty password is set and 0
        /// otherwise.
        /// </summary>
        public int GetPasswordFlag() { return HasPassword() ? 1 : 0; }
    }
}
