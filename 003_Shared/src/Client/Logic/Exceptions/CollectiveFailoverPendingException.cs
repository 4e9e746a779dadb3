/*
 * Exception with a fixed message, created without arguments or an inner exception.
 */
namespace Shared.Client.Logic.Exceptions;

public class CollectiveFailoverPendingException : Exception
{
    public CollectiveFailoverPendingException() : base("Collective failover pending")
    {

    }
}
