/*
 * Creates gateway logic for a site and gateway id, and counts a site's gateways.
 */
using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

public interface IGatewayLogicFactory
{
    IGatewayLogic CreateGatewayLogic(string siteId, string gatewayId, string debugName, ClientAppSource clientAppSource);

    int GetNumberOfGateways(string siteId);
}
