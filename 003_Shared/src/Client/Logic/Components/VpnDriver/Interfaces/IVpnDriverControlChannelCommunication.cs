/*
 * Control-channel link to the VPN driver: a Connected flag, events for connection changes and for
 * incoming messages and errors keyed by an optional site id, and an async message send.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

using System.Threading.Tasks;

using Contracts;

public delegate void ControlChannelMessageReceivedDelegate(string? siteId, object message);
public delegate void ControlChannelErrorReceivedDelegate(string? siteId);

public interface IVpnDriverControlChannelCommunication
{
    bool Connected { get; }

    event ConnectionChangedDelegate OnConnectionChanged;
    event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    Task SendControlChannelMessageAsync(VpnDriverControlChannelMessageContract contract);
}
