/*
 * Exception that also exposes its message as an ErrorMessage with the given code (0 by default),
 * plus an optional second ErrorMessage built from an extra message.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions;

public class ErrorMessageException : Exception
{
    public readonly ErrorMessage ErrorMessage;
    public readonly ErrorMessage? ExtraErrorMessage;
    public ErrorMessageException(string message, int code = 0) : base(message)
    {
        ErrorMessage = new ErrorMessage(message, code);
    }

    /// <summary>
    /// Chains to the first constructor, so the main message gets code 0.
    /// </summary>
    public ErrorMessageException(string message, string extraMessage) : this(message)
    {
        ExtraErrorMessage = new ErrorMessage(extraMessage);
    }
}
