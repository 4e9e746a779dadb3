/*
 * Creates one control-channel client per call from a gateway logic, plus a parameterless CleanUp
 * method.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;

public interface IControlChannelFactory
{
    IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);
    void CleanUp();
}
