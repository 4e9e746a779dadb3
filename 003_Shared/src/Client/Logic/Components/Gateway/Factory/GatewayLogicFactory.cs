/*
 * Builds the logic for one gateway of one site, but only when the current authorization data lists
 * that gateway under the site's token. A token matches when its SiteInfo.Name equals the site id,
 * and a gateway matches by name. The token's API version and the services given to the constructor
 * go into a new control channel factory for the gateway logic. The gateway count for a site comes
 * from the same authorization data.
 */
using Shared.Base;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory;

public class GatewayLogicFactory : IGatewayLogicFactory
{
    public GatewayLogicFactory(
        ITextMessageCommunicationFactory vpnCommunicationFactory,
        ITokenProvider tokenProvider,
        IDeviceClaimsTokenConsumer deviceTokenConsumer,
        ISiteStatusProvider siteStatusProvider,
        IRemedyConsumer remedyConsumer,
        LogPackageHandler logPackageHandler)
    {
        _vpnCommunicationFactory = vpnCommunicationFactory;
        _tokenProvider = tokenProvider;
        _deviceTokenConsumer = deviceTokenConsumer;
        _siteStatusProvider = siteStatusProvider;
        _remedyConsumer = remedyConsumer;
        _logPackageHandler = logPackageHandler;
    }

    public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource)
    {
        // Find returns the first matching token. authToken is null if the authorization data, the
        // token list or a matching token is missing.
        var authToken = _tokenProvider.AuthorizationData?.Tokens?.Find(token => token.SiteInfo.Name == siteId);
        // One check covers a missing token, a missing gateway list and an unlisted gateway; each
        // returns null without building anything.
        if (authToken?.SiteInfo.Gateways?.Find(gateway => gateway.Name == gatewayName) is null)
        {
            return null;
        }

        // Each call gets its own control channel factory, carrying the matched token's API
        // version.
        IControlChannelFactory controlChannelFactory = new ControlChannelFactory(authToken?.SiteInfo.ApiVersion, siteId, gatewayName, debugName, _vpnCommunicationFactory,
            _remedyConsumer, _siteStatusProvider, _tokenProvider, clientAppSource, _logPackageHandler);

        // Fresh timers per call, so gateway logic instances never share retry state.
        var vpnDialupTimer = new RetryTimerIncreasing(1, 30);
        var vpnGatewayTimer = new RetryTimerIncreasing(3, 10);
        // Logged before the gateway logic is constructed.
        Log.Info(LogExtensions.CreateCallerLog(debugName, $"Connected to '{gatewayName}'"));

        return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory, _tokenProvider, _deviceTokenConsumer, vpnDialupTimer, vpnGatewayTimer);
    }

    public int GetNumberOfGateways(string siteId)
    {
        // Returns 0 when the site is unknown or has no gateway list, the same result as an empty
        // list.
        var numGateways = _tokenProvider.AuthorizationData?.Tokens?.Find(token => token.SiteInfo.Name == siteId)?.SiteInfo.Gateways?.Count;
        return numGateways ?? 0;
    }

    private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly LogPackageHandler _logPackageHandler;
}
