using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Message of the day of a collective (the controller host), shown until the user confirms it.
/// </summary>
public class MotdConsumable : IConsumable
{
    public MotdConsumable(string collective, string message)
    {
        Collective = collective;
        Message = message;
    }

    public string Collective { get; }
    public string Message { get; }
    public bool ShowFullscreen { get; private init; }

    /// <summary>
    /// The variant shown full screen, as at sign-in.
    /// </summary>
    public static MotdConsumable GetFullScreen(string collective, string message) =>
        new(collective, message) { ShowFullscreen = true };
}
