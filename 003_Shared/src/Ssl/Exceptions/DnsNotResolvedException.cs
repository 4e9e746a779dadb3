/*
 * Signals that a host name could not be resolved to an address.
 */
namespace Shared.Ssl.Exceptions
{
    public class DnsNotResolvedException : System.IO.IOException
    {
        public DnsNotResolvedException(string message) : base(message)
        {
        }
    }
}
