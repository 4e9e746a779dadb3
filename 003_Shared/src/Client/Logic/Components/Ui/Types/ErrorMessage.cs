/*
 * An error text with an optional numeric code, and a null-safe test for whether it carries any
 * text.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.Types
{
    public class ErrorMessage
    {
        public ErrorMessage(string message, int code = default)
        {
            Message = message;
            Code = code;
        }

        public string Message { get; }
        public int Code { get; }

        public override string ToString()
        {
            // Returns an empty string instead of null when there is no message.
            return String.IsNullOrEmpty(Message) == false ? Message : "";
        }
    }

    public static class ErrorMessageExtensions
    {
        public static bool HasError(this ErrorMessage errorMessage)
        {
            // Works on a null ErrorMessage too; both null and empty text count as no error.
            return String.IsNullOrEmpty(errorMessage?.Message) == false;
        }
    }
}
