/*
 * Exception created without a message or inner exception, so the default message applies.
 */
namespace Shared.Client.Logic.Exceptions;

public class NoEntitlementException : Exception
{
    public NoEntitlementException()
    {
    }
}
