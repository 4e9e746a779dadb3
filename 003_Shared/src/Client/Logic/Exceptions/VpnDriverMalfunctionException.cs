/*
 * Exception carrying only a caller-supplied message, with no inner exception.
 */
namespace Shared.Client.Logic.Exceptions;

public class VpnDriverMalfunctionException: Exception
{
    public VpnDriverMalfunctionException(string message) : base(message)
    {
    }
}
