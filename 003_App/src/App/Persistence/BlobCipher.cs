/*
 * Turns strings into encrypted byte blobs and back with a cipher built from a salt, and derives a
 * Guid KeyId from that same salt, so the same salt always gives the same KeyId. SetKey replaces
 * the cipher and the id together. Encrypt puts a 4-byte header ahead of the ciphertext, and
 * Decrypt skips it.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace App.Persistence
{
  /// <summary>
  /// Encrypts and decrypts text blobs with a key taken from a salt
  /// </summary>
  internal sealed class BlobCipher : IDisposable
  {
    /// <summary>
    /// One Random is shared by all instances and passed to each cipher that SetKey builds.
    /// </summary>
    static Random rnd = new Random();

    public Guid KeyId;
    public ObtaLio.DxComCipher Transform;
    public byte[] Payload;

    /// <summary>
    /// Derives an id from the salt
    /// </summary>
    /// <param name="salt"></param>
    /// <returns></returns>
    public static Guid DeriveKeyId(byte[] salt)
    {
      byte[] hash = salt;
      using (SHA256 alg = SHA256.Create())
      {
        // The salt is hashed twice with SHA-256, and the first 16 of the 32 result bytes become
        // the Guid.
        for (int i = 0; i < 2; ++i)
        {
          hash = alg.ComputeHash(hash);
        }
      }
      byte[] data = new byte[16];
      Array.Copy(hash, data, 16);
      var guid = new Guid(data);

      return guid;
    }

    /// <summary>
    /// Create a cipher from the salt
    /// </summary>
    /// <param name="salt"></param>
    public BlobCipher(byte[] salt)
    {
      this.Payload = null;

      SetKey(salt);
    }

    public BlobCipher()
    {
    }


    public void SetKey(byte[] salt)
    {
      // The old cipher is disposed before it is replaced, so a repeated SetKey leaves none open.
      if (Transform != null)
      {
        Transform.Dispose();
        Transform = null;
      }

      KeyId = DeriveKeyId(salt);

      Transform = new ObtaLio.DxComCipherAes(128, salt, rnd, false, false);
    }

    ~BlobCipher()
    {
      this.Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
      if (Transform != null)
      {
        Transform.Dispose();
        Transform = null;
      }
    }

    public byte[] Encrypt(string s)
    {
      MemoryStream ms = null;
      CryptoStream cs = null;
      try
      {
        ms = new MemoryStream();
        byte[] empty = new byte[4];
        ms.Write(empty, 0, empty.Length);
        cs = Transform.EncryptSetup(ms);

        byte[] bytes = Encoding.UTF8.GetBytes(s);
        cs.Write(bytes, 0, bytes.Length);
        // FlushFinalBlock writes the last padded block before ToArray copies the buffer.
        cs.FlushFinalBlock();
        return ms.ToArray();
      }
      finally
      {
        // The memory stream is disposed on its own only when no crypto stream was created.
        if (cs != null)
          cs.Dispose();
        else if (ms != null)
          ms.Dispose();
      }
    }

    public string Decrypt(byte[] blob)
    {
      if (blob.Length < 4)
        throw new ArgumentException("blob is too short");

      int length;
      byte[] bytes = Transform.Decrypt(blob, 4, blob.Length - 4, out length);
      // Trailing NUL characters are trimmed from the decoded text.
      return Encoding.UTF8.GetString(bytes).TrimEnd('\0');
    }
  }
}
