namespace Shared.Client.Logic.Components.ControlChannel.Types;

using Interfaces;

// Every type of response from the control channel must implement this interface
public interface IGatewayContract
{
    /// <summary>
    /// Version of the contract; null when the response does not include one.
    /// </summary>
    int? Version { get; set; }
}
