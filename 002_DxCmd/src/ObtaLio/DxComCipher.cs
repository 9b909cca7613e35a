using System;
using System.Security.Cryptography;

namespace ObtaLio
{
	public abstract class DxComCipher : IDisposable
	{
		//
		// Cipher implements ECB (stateless) and CBC (stream) encryption modes.
		//

		// disposable resources
		public abstract void Dispose();

		// symmetric encryption key
		public abstract byte[] GetKey();

		// setup new CBC sequence
		public abstract CryptoStream EncryptSetup(System.IO.Stream strm);

		// finish enctyption sequence and optionally prepare for restart
		public abstract void EncryptFinish(byte[] array, int offset, int length);

		// decrypt messages
		public abstract byte[] Decrypt(byte[] data, int offset, int paylen, out int enclen);
	};

	public class DxComCipherAes : DxComCipher
	{
		private Aes _aes = null;
		private Random _rng = null;
		private HashAlgorithm _sha = null;
		private bool _stream = false;

		private ICryptoTransform _enc = null;
		private byte[] _ive = null;
		private byte[] _ivd = null;

		private const int saltlen = 4;

		private bool _roll_ivs;

		// ECB and CBC modes
		public DxComCipherAes(int nbits, byte[] key, Random rng, bool stream,
				bool rolling_ivs)
		{
			_aes = Aes.Create();
			_aes.KeySize = nbits;
			_aes.Key = key;
			_rng = rng;
			_sha = SHA1.Create();
			_stream = stream;
			_roll_ivs = rolling_ivs;
		}

		// close all associated resources
		public override void Dispose()
		{
			if (_enc != null) _enc.Dispose();
			if (_aes != null) _aes.Dispose();
			if (_sha != null) _sha.Dispose();
		}

		// get AES binary key
		public override byte[] GetKey()
		{
			return _aes.Key;
		}

		// setup encryption stream
		public override CryptoStream EncryptSetup(System.IO.Stream strm)
		{
			byte[] ive; // new initialization vector

			// accquire vector for CBC mode, restarting the sequence here
			if (_stream == false || _ive == null)
			{
				byte[] rand = new byte[saltlen];
				RandomNumberGenerator.Fill(rand);
				strm.Write(rand, 0, rand.Length);

				byte[] hash = _sha.ComputeHash(rand);
				ive = new byte[_aes.BlockSize / 8];
				Array.Copy(hash, ive, ive.Length);
				if (_stream)
					_ive = ive;
			}
			else
				ive = _ive;

			// create new encryptor instance
			if (_enc != null) _enc.Dispose();
			_enc = _aes.CreateEncryptor(_aes.Key, ive);
			return new CryptoStream(strm, _enc, CryptoStreamMode.Write);
		}

		public override void EncryptFinish(byte[] cipher_out, int offset, int length) {
			// copy out last cipher block if IVs are to be rolled (CBC mode)
			if (_stream && _roll_ivs) {
				int tail = offset + length - _enc.OutputBlockSize;
				Array.Copy(cipher_out, tail, _ive, 0, _enc.OutputBlockSize);
			}

			_enc.Dispose();
			_enc = null;
		}

		// decrypt messages
		public override byte[] Decrypt(byte[] data, int offset, int paylen, out int enclen)
		{
			// setup IVs for new recevier sequence, discarding salt (CBC mode only)
			if (_stream == false || _ivd == null) {
				if (paylen <= saltlen)
					throw new DxComProtocolError(
							"Encrypted inbound message is too small");

				byte[] hash = _sha.ComputeHash(data, offset, saltlen);
				offset += saltlen;
				paylen -= saltlen;

				_ivd = new byte[_aes.BlockSize / 8];
				Array.Copy(hash, _ivd, _ivd.Length);
			}

			int lengthMax = paylen;
			byte[] plain = new byte[lengthMax];
			int blokLen = _aes.BlockSize / 8;

			System.IO.MemoryStream mstrm = null;
			ICryptoTransform tran = null;
			CryptoStream strm = null;
			try {
				mstrm = new System.IO.MemoryStream(data, offset, plain.Length);
				tran = _aes.CreateDecryptor(_aes.Key, _ivd);
				strm = new CryptoStream(mstrm, tran, CryptoStreamMode.Read);

				int nread = 0;
				while (true) {
					int ncopy = strm.Read(plain, nread, lengthMax - nread);
					if (ncopy == 0) break;
					nread += ncopy;
				}

				enclen = nread;

			} finally {
				if (strm != null) strm.Dispose();
				else if (mstrm != null) mstrm.Dispose();
				if (tran != null) tran.Dispose();
			}

			// roll input IVs to next expected response (CBC mode only)
			if (_stream && _roll_ivs) {
				int tail = offset + plain.Length - blokLen;
				Array.Copy(data, tail, _ivd, 0, blokLen);
			}

			return plain;
		}

	}
}
