using System;

namespace Storage {
    /// <summary>
    /// MD5 Core functions optimized for core net.
    /// </summary>
    internal class Md5Hash : System.Security.Cryptography.HashAlgorithm {
        #region variable
        /// <summary>
        /// ABCD
        /// </summary>
        uint _a, _b, _c, _d;
        /// <summary>
        /// cached hash length
        /// </summary>
        ulong _hashLength;
        /// <summary>
        /// Holds the bytes of an unfinished 64-byte block between HashCore calls; _bufferLength
        /// counts them and always stays below 64.
        /// </summary>
        byte[] _hashBuffer;
        byte _bufferLength;
        private const int CHUNK_SIZE = 64;
        #endregion

        #region ctor
        /// <summary>
        /// construct
        /// </summary>
        public Md5Hash() {
            Reset();
        }
        #endregion

        /// <summary>
        /// Lets one instance be reused by clearing the registers, the length and the pending block.
        /// </summary>
        public override void Initialize() {
            Reset();
        }

        /// <summary>
        /// Resets the algorithm to begin recieving new data.
        /// </summary>
        private void Reset() {
            //Reset the "registers", as they are called
            _a = unchecked((uint)1732584193);
            // Together with _a, these are the fixed MD5 starting values, and changing any one
            // changes every digest.
            _b = unchecked((uint)4023233417);
            _c = unchecked((uint)2562383102);
            _d = unchecked((uint)271733878);

            //Reset the count registers
            _hashLength = 0;

            //Erase any leftovers from past hashes.
            _hashBuffer = new byte[CHUNK_SIZE];
            _bufferLength = 0;
        }

        /// <summary>
        /// Rotates a 32 bit uint left a certain number of times
        /// </summary>
        /// <param name="input">uint to rotate</param>
        /// <param name="rotations">number of rotations to the left</param>
        /// <returns>Rotated uint</returns>
        private static uint RotateLeft(uint input, int rotations) {
            // Valid for rotations 1 to 31 only; every entry in the shift table lies between 4 and
            // 23.
            return ((input << rotations) | input >> (32 - rotations));
        }

        /// <summary>
        /// Transforms the buffer, and updates ABCD acordingly
        /// </summary>
        private void ProcessChunck(byte[] chunkbuffer, int offset) {
            //"Register" variables
            uint A = _a, B = _b, C = _c, D = _d;
            uint F; //Abstract assignment values
            // i is not reset between the four loops, so the rounds continue at 16, 32 and 48,
            // indexing the shared tables.
            int i;
            int s; //Gets the rotation
            int bufferindex; //Source buffer index

            //First round
            for (i = 0; i < 16; i += 1) {
                F = (B & C) | (~B & D);
                bufferindex = offset + i * 4;
                var A0 = A + F + S11_S14_S33_S43_Constant[i] +
                    BitConverter.ToUInt32(chunkbuffer, bufferindex);
                s = S11_S14_S33_S43_Shift[i];

                // Rotating D into A before D is overwritten (and so on down) keeps each step's new
                // value landing in B.
                A = D;
                D = C;
                C = B;
                B = B + RotateLeft(A0, s);
            }

            //Second round
            for (; i < 32; i += 1) {
                F = (D & B) | (~D & C);
                // Word index (5i+1) mod 16; e.g. i=17 gives 86 mod 16 = 6, so bytes 24 to 27 of
                // the block.
                bufferindex = offset + (((5 * i) + 1) % 16) * 4;
                var A0 = A + F + S11_S14_S33_S43_Constant[i]
                    + BitConverter.ToUInt32(chunkbuffer, bufferindex);
                s = S11_S14_S33_S43_Shift[i];

                A = D;
                D = C;
                C = B;
                B = B + RotateLeft(A0, s);
            }

            //Third round
            for (; i < 48; i += 1) {
                F = B ^ C ^ D;
                // Word index (3i+5) mod 16; e.g. i=32 gives 101 mod 16 = 5.
                bufferindex = offset + (((3 * i) + 5) % 16) * 4;
                var A0 = A + F + S11_S14_S33_S43_Constant[i] +
                    BitConverter.ToUInt32(chunkbuffer, bufferindex);
                s = S11_S14_S33_S43_Shift[i];

                A = D;
                D = C;
                C = B;
                B = B + RotateLeft(A0, s);
            }

            //Fourth round
            for (; i < 64; i += 1) {
                F = C ^ (B | ~D);
                // Word index 7i mod 16; e.g. i=48 gives 336 mod 16 = 0.
                bufferindex = offset + ((7 * i) % 16) * 4;
                var A0 = A + F + S11_S14_S33_S43_Constant[i] +
                    BitConverter.ToUInt32(chunkbuffer, bufferindex);
                s = S11_S14_S33_S43_Shift[i];

                A = D;
                D = C;
                C = B;
                B = B + RotateLeft(A0, s);
            }

            //Update ABCD
            _a += A;
            _b += B;
            _c += C;
            _d += D;
        }

        /// <summary>
        /// Write the array to the internal state.
        /// </summary>
        /// <param name="array">Array to write</param>
        /// <param name="ibStart">Start index</param>
        /// <param name="cbSize">Number of bytes to write</param>
        protected override void HashCore(byte[] array,
                                        int ibStart,
                                        int cbSize) {
            // The original count is kept because cbSize is used up below; only this path adds it
            // to _hashLength.
            int tmpLen = cbSize;

            if (_bufferLength > 0) {
                // Input that still doesn't finish a block is only appended. E.g. 10 buffered plus
                // 20 new leaves 30 buffered, and the early return adds the length itself.
                if (_bufferLength + cbSize < CHUNK_SIZE) {
                    for (int i = 0; i < cbSize; i++) _hashBuffer[i + _bufferLength] = array[ibStart + i];
                    _bufferLength += (byte)cbSize;
                    _hashLength += (uint)cbSize;
                    return;
                }
                else {
                    // Completes the pending block; e.g. with 40 buffered, 24 input bytes are taken
                    // and the rest continues below.
                    int fill = CHUNK_SIZE - _bufferLength;
                    for (int i = 0; i < fill; i++) _hashBuffer[i + _bufferLength] = array[ibStart + i];
                    ProcessChunck(_hashBuffer, 0);
                    _bufferLength = 0;
                    ibStart += fill;
                    cbSize -= fill;
                }
            }
            // Whole blocks are hashed straight from the caller's array without copying.
            while (cbSize >= CHUNK_SIZE) {
                ProcessChunck(array, ibStart);
                ibStart += CHUNK_SIZE;
                cbSize -= CHUNK_SIZE;
            }
            if (cbSize > 0) {
                // The remainder is under 64, so it always fits in a byte.
                _bufferLength = (byte)cbSize;
                for (int i = 0; i < _bufferLength; i++) _hashBuffer[i] = array[ibStart + i];
            }
            //Store the size of the input data
            _hashLength += (uint)tmpLen;
        }



        /// <summary>
        /// Gets the final hash value. Also writes the trailing bits of the buffer before hasing it.
        /// </summary>
        /// <returns>Hash value as an array of bytes</returns>
        protected override byte[] HashFinal() {
            //Make a byte array to store the registers after hashing is done
            byte[] final = new byte[16];

            // Padding: a 0x80 marker after the data, zeros, then the bit length in the last 8
            // bytes, low byte first. E.g. 3 input bytes store 24 at offset 56.
            _hashBuffer[_bufferLength] = 128;

            for (int i = _bufferLength + 1; i < CHUNK_SIZE; i++)
                _hashBuffer[i] = 0;
            // At 56 or more buffered bytes the length no longer fits after the marker. E.g. 60
            // buffered puts the marker at 60, so this block is hashed and an all-zero block
            // carries the length.
            if (_bufferLength >= 56) {
                ProcessChunck(_hashBuffer, 0);
                for (int i = 0; i < CHUNK_SIZE; i++)
                    _hashBuffer[i] = 0;
            }
            // write length
            for (int i = 0; i < 8; i++)
                _hashBuffer[CHUNK_SIZE - 8 + i] = (byte)((_hashLength << 3) >> 8 * i);

            ProcessChunck(_hashBuffer, 0);

            //Copy the registers into the output array
            Write(final, 0, _a);
            Write(final, 4, _b);
            Write(final, 8, _c);
            Write(final, 12, _d);

            return final;
        }

        /// <summary>
        /// Stores the value low byte first, so the digest starts with the low byte of _a.
        /// </summary>
        static void Write(byte[] dest, int offset, uint value) {
            dest[offset] = (byte)(value & 0xFF);
            dest[offset + 1] = (byte)((value >> 8) & 0xFF);
            dest[offset + 2] = (byte)((value >> 16) & 0xFF);
            dest[offset + 3] = (byte)((value >> 24) & 0xFF);
        }

        /// <summary>
        /// These are the constants of how much left rotation each round of md5 has
        /// </summary>
        private static byte[] S11_S14_S33_S43_Shift = new byte[] {
            7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
            5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
            4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
            6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
        };

        /// <summary>
        /// The contents of this array are the unsigned integer part of the sines of intergers(radians)
        /// </summary>
        private static uint[] S11_S14_S33_S43_Constant = new uint[] {
            0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee, 0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501, 
            0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be, 0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,
            0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa, 0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
            0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed, 0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,
            0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c, 0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
            0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05, 0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665, 
            0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039, 0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
            0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1, 0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391
        };
    }
}
