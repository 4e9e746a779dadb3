using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Tells the user the password expires soon; Expires is the timestamp text from the controller.
/// </summary>
public class PasswordWarningConsumable(string message, string expires) : IConsumable
{
    public string Message { get; } = message;
    public string Expires { get; } = expires;
}
