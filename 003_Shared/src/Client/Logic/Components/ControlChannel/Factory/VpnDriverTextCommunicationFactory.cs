/*
 * Opens one text message channel per id over the VPN driver control channel and refuses with
 * IOException when the driver is not connected.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

public class VpnDriverTextCommunicationFactory(IVpnDriverControlChannelCommunication vpnDriverControlChannel) : ITextMessageCommunicationFactory
{
    public ITextMessageCommunication CreateTextMessageCommunication(string id)
    {
        // The check runs on each call, so creation succeeds again once the driver reconnects.
        if (!vpnDriverControlChannel.Connected)
        {
            throw new IOException("VPN driver is not reachable.");
        }

        return new VpnDriverControlChannel(vpnDriverControlChannel, id);
    }
}
