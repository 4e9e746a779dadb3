namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// An action received on the control channel, labelled with its message type.
/// </summary>
public interface IControlChannelAction
{
    ControlChannelType Type { get; }
}

/// <summary>
/// An action that carries the id of a token to fetch.
/// </summary>
public interface ITokenAction : IControlChannelAction //used by the Mac remedy and windows remedy to get the token when we do not have it in the desktop local user impersonation model
{
    /// <summary>
    /// Identifies the token to be requested.
    /// </summary>
    string TokenId { get; }
}
