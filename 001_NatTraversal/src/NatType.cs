/*
 * NAT classifications a test can report, from no response to symmetric.
 */
namespace NatTraversal
{
    public enum NatType
    {
        NoResponse = 1,
        Unknown = 2,
        NoNat = 3,
        Inconclusive = 4,
        Permissive = 5,
        Symmetric = 6,
    }
}
