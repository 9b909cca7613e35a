/*
 * Service exception with a fixed message saying the firewall is unavailable.
 */
namespace Logging
{
    public class FirewallUnavailableException : AccessControl.ServiceException
    {
        public FirewallUnavailableException()
            : base("Firewall is unavailable")
        {
        }
    }
}
