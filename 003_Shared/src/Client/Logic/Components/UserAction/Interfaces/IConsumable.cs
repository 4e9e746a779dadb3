namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something handed to the user-action life cycle; each handler picks the kinds it knows.
/// </summary>
public interface IConsumable
{
}
