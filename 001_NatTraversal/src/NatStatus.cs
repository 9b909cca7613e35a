/*
 * Outcome codes for a NAT test, with zero meaning success.
 */
namespace NatTraversal
{
    public enum NatStatus
    {
        Success = 0,
        DnsResolutionFailed = 1,
        AgentUnavailable = 2,
        UnknownFailure = 3,
    }
}
