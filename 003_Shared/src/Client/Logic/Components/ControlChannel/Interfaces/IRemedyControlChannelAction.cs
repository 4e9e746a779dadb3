using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// A remedy received on the control channel, consumed as a user action.
/// </summary>
public interface IRemedyControlChannelAction : IControlChannelAction, IConsumable
{
}
