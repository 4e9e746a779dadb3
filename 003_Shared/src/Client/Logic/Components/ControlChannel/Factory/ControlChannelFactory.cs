/*
 * Builds the JSON-RPC control channel for one site and gateway, plus a watcher tied to it.
 * CreateControlChannelClient passes the remedy, token, app and log-package collaborators to a
 * receiver and wraps that receiver in an RPC service. It then opens a text message stream keyed by
 * the site id, builds JsonRpc over the stream and wraps it in a client before listening starts. It
 * also creates a ControlChannelStatusProvider that makes the given gateway logic reconnect when
 * the site drops. CleanUp disposes only that status provider.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

/// <summary>
/// Creates control channels to the specified gateway
/// </summary>
public class ControlChannelFactory : IControlChannelFactory
{
    private readonly int? _apiVersion;
    private readonly string _siteId;
    private readonly string _gatewayName;
    private readonly string _debugName;

    private readonly ITextMessageCommunicationFactory
        _communicationFactory;

    /// <summary>
    /// Both fields hold the objects from the latest CreateControlChannelClient call.
    /// </summary>
    private ControlChannelReceiver? _controlChannelReceiver;
    private ControlChannelStatusProvider? _controlChannelStatusProvider;

    private readonly IRemedyConsumer _remedyConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly ClientAppSource _clientAppSource;
    private readonly LogPackageHandler _logPackageHandler;

    public ControlChannelFactory(int? apiVersion, string siteId, string gatewayName,
        string debugName, ITextMessageCommunicationFactory communicationFactory,
        IRemedyConsumer remedyConsumer, ISiteStatusProvider statusProvider,
        ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
    {
        _apiVersion = apiVersion;
        _siteId = siteId;
        _gatewayName = gatewayName;
        _debugName = debugName;
        _communicationFactory = communicationFactory;
        _remedyConsumer = remedyConsumer;
        _siteStatusProvider = statusProvider;
        _tokenProvider = tokenProvider;
        _clientAppSource = clientAppSource;
        _logPackageHandler = logPackageHandler;
    }

    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
    {
        Log.Debug(_debugName.CreateCallerLog($"Create control channel to '{_gatewayName}'"));
        _controlChannelReceiver = new ControlChannelReceiver(_siteId, _gatewayName, _remedyConsumer, _tokenProvider, _clientAppSource, _logPackageHandler);
        var controlChannelClientRpcService =
            new ControlChannelClientRpcService(_controlChannelReceiver);
        // Creating the stream can throw; with the VPN driver factory it throws IOException when
        // the driver is not connected, and by then _controlChannelReceiver has already been
        // replaced.
        var jsonRpc =
            JsonRpcFactory.CreateJsonRpc(_communicationFactory.CreateTextMessageCommunication(_siteId),
                "ControlChannelRpc", controlChannelClientRpcService);
        var controlChannelClient = new ControlChannelClient(jsonRpc, _apiVersion, _debugName);
        // Listening starts only after the service and client exist, so incoming calls are
        // processed once both are set up.
        jsonRpc.StartListening();
        _controlChannelStatusProvider = new ControlChannelStatusProvider(_siteId, _debugName, gatewayLogic,
            _siteStatusProvider);
        return controlChannelClient;
    }

    public void CleanUp()
    {
        // The null check covers CleanUp running before any client was created.
        _controlChannelStatusProvider?.Dispose();
    }
}
