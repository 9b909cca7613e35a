/*
 * Computes a 32-bit FNV-1a hash, XOR-ing each UTF-16 char into the state and then multiplying by
 * the FNV prime.
 */
namespace Common
{
    internal sealed class Fnv1aHasher
    {
        // Fowler / Noll / Vo (FNV) Hash
        internal static uint ComputeHash(string read)
        {
            // A null input returns 0; an empty string returns the offset basis.
            uint hashedValue = 0;

            if (read != null)
            {
                const uint p = 16777619;

                hashedValue = 2166136261;

                for (int i = 0; i < read.Length; i++)
                    hashedValue = (read[i] ^ hashedValue) * p;
            }

            return hashedValue;
        }
    }
}
