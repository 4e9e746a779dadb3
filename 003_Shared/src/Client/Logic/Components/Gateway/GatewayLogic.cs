/*
 * Drives one gateway's control channel from a periodic Process call: each time the reconnect retry
 * timer is due, it creates the channel through the factory if needed, logs in with the claims,
 * device-claims and entitlement tokens, pushes later token updates and sends pending
 * unreachable-site lists. Token-provider and device-token events only set flags, and the next due
 * pass acts on them. Login and update calls return request handlers that are polled on later
 * passes until their result is collected. The exception caught from a pass decides whether a token
 * is refreshed and whether the retry timer is reset or paused. Dispose unsubscribes the events and
 * disposes the channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway;

public class GatewayLogic : IGatewayLogic
{
    /// <summary>
    /// Pending control-channel work: NewTokenArrived never turns a pending Login into Update, so a
    /// queued login is not downgraded.
    /// </summary>
    private enum TokenActions
    {
        Nothing,
        Login,
        Update
    }

    private IControlChannelClient? _controlChannelClient;
    private IControlChannelRequestHandler? _loginRequestHandler;
    private IControlChannelRequestHandler? _updateTokensRequestHandler;
    /// <summary>
    /// Starts as Login, so the first pass on a connected channel logs in.
    /// </summary>
    private TokenActions _tokenAction = TokenActions.Login;
    /// <summary>
    /// Set after a claims-token refresh was requested. While it is set, ProcessApis skips the
    /// queued login until HandleClaimsTokenUpdated clears it.
    /// </summary>
    private bool _waitingClaimsTokenUpdate;
    /// <summary>
    /// Cleared just before a login or update request is started and set by NewTokenArrived, so a
    /// token that arrives while a request is in flight leads to a follow-up update.
    /// </summary>
    private bool _hasIncomingTokenDuringRequest;
    /// <summary>
    /// Allows one claims-token refresh per run of ClaimsTokenInvalidException; a second one in a
    /// row pauses the retry timer. It is cleared whenever ProcessInternal returns without throwing.
    /// </summary>
    private bool _invalidClaimsTokenDetected;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
    private readonly IControlChannelFactory _controlChannelFactory;
    private readonly RetryTimer _reconnectRetryTimer;
    private readonly RetryTimer _unreachableSiteTimer;
    /// <summary>
    /// Null means nothing to send; an empty sequence is still sent, and without waiting for the
    /// unreachable-site timer.
    /// </summary>
    private IEnumerable<SiteIdentifier>? _pendingUnreachableSites;
    /// <summary>
    /// Serialises DisposeControlChannel calls only; other members read the channel without this
    /// lock.
    /// </summary>
    private readonly object _controlChannelDisposeLock = new object();
    private readonly string _siteId;
    private readonly string _debugName;

    public bool IsConnected { get; private set; }
    /// <summary>
    /// True while disconnected, while a login or update is queued, or while an unreachable-site
    /// list is pending.
    /// </summary>
    public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing || _pendingUnreachableSites != null;

    public string GatewayName { get; }

    public GatewayLogic(string siteId, string gatewayName, string debugName, IControlChannelFactory controlChannelFactory,
        ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceTokenConsumer,
        RetryTimer increasingRetryTimer, RetryTimer unreachableSiteTimer)
    {
        _siteId = siteId;
        GatewayName = gatewayName;
        _debugName = debugName;

        _tokenProvider = tokenProvider;
        _controlChannelFactory = controlChannelFactory;
        _reconnectRetryTimer = increasingRetryTimer;
        _unreachableSiteTimer = unreachableSiteTimer;

        _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;

        _deviceTokenConsumer = deviceTokenConsumer;
        _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
    }

    private void ChangeTimeoutState(RetryTimer.TimerState state)
    {
        _reconnectRetryTimer.State = state;
    }

    /// <summary>
    /// Queues only a new login, which runs on the existing channel at the next due pass; the
    /// channel itself is not disposed here.
    /// </summary>
    public void ForceReconnect()
    {
        _tokenAction = TokenActions.Login;
    }

    /// <summary>
    /// The latest list replaces any pending one. If the wait timer is already running, its interval
    /// is extended rather than restarted.
    /// </summary>
    public void NotifySitesUnreachableUpdated(IEnumerable<SiteIdentifier> unreachableSites)
    {
        _pendingUnreachableSites = unreachableSites;
        if (_unreachableSiteTimer.State == RetryTimer.TimerState.Running)
        {
            _unreachableSiteTimer.ExtendInterval((TimePassed)3d);
        }
    }

    /// <summary>
    /// Drops any in-flight update handler, so the next update request is built from the newest
    /// tokens.
    /// </summary>
    private void NewTokenArrived()
    {
        _hasIncomingTokenDuringRequest = true;
        // The earlier update request's result is then never collected.
        _updateTokensRequestHandler = null;
        if (_tokenAction != TokenActions.Login)
        {
            _tokenAction = TokenActions.Update;
        }
    }

    /// <summary>
    /// A null update is ignored. Otherwise it clears the waiting flag, which lets a login held back
    /// by a refresh proceed.
    /// </summary>
    private void HandleClaimsTokenUpdated(AuthenticationData? authenticationData)
    {
        if (authenticationData == null)
            return;

        Log.Debug(_debugName.CreateCallerLog("New claims token [" + authenticationData.ClaimsToken?.Info.TokenId +
                                 "] supplied. Will send it."));

        NewTokenArrived();
        _waitingClaimsTokenUpdate = false;
    }

    /// <summary>
    /// Only an Expired entitlement state is ignored here, while the device-claims handler also
    /// ignores Invalid.
    /// </summary>
    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            return Task.CompletedTask;

        Log.Debug(_debugName.CreateCallerLog("New entitlement token supplied. Will send it."));
        NewTokenArrived();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ignored when the token is null or the entitlement tokens are Expired or Invalid.
    /// </summary>
    private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken? deviceClaimsToken)
    {
        if (deviceClaimsToken == null || _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired || _tokenProvider.EntitlementTokensValidity == TokenValidity.Invalid)
        {
            _debugName.CreateCallerLog("Not updating device claims because tokens are not valid yet.");
            return;
        }

        Log.Debug(_debugName.CreateCallerLog("New device claims supplied. Will send it."));
        NewTokenArrived();
    }

    public void Dispose()
    {
        CleanUp();
    }

    /// <summary>
    /// Setting the action to Nothing leaves NeedsUpdate depending only on IsConnected and pending
    /// sites.
    /// </summary>
    private void CleanUp()
    {
        DisposeControlChannel();
        _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;
        _waitingClaimsTokenUpdate = false;
        _tokenAction = TokenActions.Nothing;
    }

    /// <summary>
    /// Request handlers are cleared even when no channel exists. The factory is cleaned up before
    /// the client is disposed.
    /// </summary>
    private void DisposeControlChannel()
    {
        lock (_controlChannelDisposeLock)
        {
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;

            if (_controlChannelClient == null)
                return;

            Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));
            _controlChannelFactory.CleanUp();
            _controlChannelClient.Dispose();
            _controlChannelClient = null;
        }
    }

    /// <summary>
    /// Does nothing until the reconnect timer is due. A Failed result or any caught exception falls
    /// through to IsConnected = false, and exception types not caught here propagate to the caller.
    /// </summary>
    public void Process(Time currentTime)
    {
        if (!_reconnectRetryTimer.IsDue(currentTime))
            return;

        try
        {
            // The timer is started before the work, so a thrown exception still leaves it started.
            // Only a non-Failed result resets it to its default.
            _reconnectRetryTimer.Start(currentTime);
            var result = ProcessInternal(currentTime);
            _invalidClaimsTokenDetected = false;
            if (result != ProcessResult.Failed)
            {
                _reconnectRetryTimer.ResetToDefault();
                // Continue returns without touching IsConnected, so a login still in flight keeps
                // the previous value. Only Success on a Connected channel sets it true.
                if (result == ProcessResult.Success && _controlChannelClient?.Connection == Connection.Connected)
                {
                    IsConnected = true;
                }

                return;
            }
        }
        catch (ClaimsTokenInvalidException e)
        {
            Log.Warn(_debugName.CreateCallerLog("Could not process the claims token. Reason: " + e.Message + "."));

            // First occurrence: the provider is asked to refresh that token, and if it accepts, a
            // login is queued that waits for the new claims token. A second consecutive occurrence
            // pauses the retry timer.
            if (_invalidClaimsTokenDetected)
            {
                ChangeTimeoutState(RetryTimer.TimerState.Paused);
            }
            else
            {
                _invalidClaimsTokenDetected = true;
                Log.Warn(_debugName.CreateCallerLog("Will try to refresh claims token once."));
                if (_tokenProvider.RefreshClaimsToken(e.TokenId))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
        }
        catch (NewClaimsTokenRequiredException e)
        {
            // The login waits for the new claims token only if the provider accepts the token-id
            // update; otherwise the action is unchanged.
            Log.Warn(_debugName.CreateCallerLog("Rejected the claims token. Reason: " + e.Message + ". Will try to refresh."));
            _reconnectRetryTimer.ResetToDefault();
            if (_tokenProvider.UpdateTokenId(e.TokenId, 0))
            {
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
        }
        catch (NewEntitlementTokenRequiredException e)
        {
            // No action is queued here; a new entitlement token arriving through
            // HandleEntitlementTokensUpdatedAsync queues the update.
            Log.Warn(_debugName.CreateCallerLog("Rejected the entitlement token. Reason: '" + e.Message + "."));
            _reconnectRetryTimer.ResetToDefault();
            _tokenProvider.UpdateTokenId(e.TokenId, 0);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error(_debugName.CreateCallerLog("Incompatible API version '" + e.Message + "'."));
            ChangeTimeoutState(RetryTimer.TimerState.Paused);
        }
        catch (SessionNotFoundException)
        {
            // Queues a fresh login at once, without waiting for a new claims token.
            Log.Warn(_debugName.CreateCallerLog("Session not found."));
            _reconnectRetryTimer.ResetToDefault();
            _tokenAction = TokenActions.Login;
            _waitingClaimsTokenUpdate = false;
        }
        catch (IOException e)
        {
            // Only logged; the timer stays as started, so the retry comes when it is next due.
            Log.Warn(_debugName.CreateCallerLog("Connection/request failed. Reason: '" + e.Message + "'."));
        }
        catch (Exception e) when (e is InvalidDeviceClaimsException or OperationFailedException)
        {
            Log.Error(_debugName.CreateCallerLog("Connection to failed due to '" + e.Message + "'."));
        }

        // Reached after a Failed result or any caught exception.
        IsConnected = false;
    }

    /// <summary>
    /// Expired claims or entitlement tokens fail the pass before the channel is touched.
    /// </summary>
    private ProcessResult ProcessInternal(Time currentTime)
    {
        if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired || _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            return ProcessResult.Failed;

        // A failed channel is disposed and recreated within the same pass.
        if (_controlChannelClient?.Connection == Connection.Failed)
        {
            Log.Warn(_debugName.CreateCallerLog("Gateway connection is lost. Will reconnect."));
            DisposeControlChannel();
        }

        // A new channel clears both handlers and queues a login, because requests from the old
        // channel no longer apply. An IOException from the factory fails the pass.
        if (_controlChannelClient == null)
        {
            Log.Info(_debugName.CreateCallerLog("Creating a new connection."));
            IControlChannelClient controlChannelClient;
            try
            {
                // The factory receives this instance.
                controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
            }
            catch (IOException e)
            {
                Log.Error(_debugName.CreateCallerLog("Connection problem with reason: " + e.Message + "."));
                return ProcessResult.Failed;
            }

            _controlChannelClient = controlChannelClient;
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;
            _tokenAction = TokenActions.Login;
        }

        return ProcessApis(currentTime);
    }

    /// <summary>
    /// Work is done in order: login, then token update, then unreachable sites, which are sent only
    /// once no token action remains.
    /// </summary>
    private ProcessResult ProcessApis(Time currentTime)
    {
        // A channel that is not yet Connected counts as Success, but Process sets IsConnected only
        // for a Connected channel.
        if (_controlChannelClient is not { Connection: Connection.Connected })
            return ProcessResult.Success;

        // While a refresh is awaited, a queued Login skips this block, and the blocks below are
        // skipped as well because the action is neither Update nor Nothing.
        if (_tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
        {
            var resultLogin = HandleLoginRequest(_controlChannelClient);
            if (resultLogin != ProcessResult.Aborted)
            {
                if (resultLogin == ProcessResult.Failed)
                    Log.Info(_debugName.CreateCallerLog("Rejected the login request."));
                if (resultLogin != ProcessResult.Success)
                    return resultLogin;
                Log.Info(_debugName.CreateCallerLog("Successfully logged in."));
            }

            // Example: a token arrives while the login is in flight, which sets the flag. When the
            // login succeeds, the action switches to Update and the update is sent in this same
            // pass.
            if (!_hasIncomingTokenDuringRequest)
            {
                _tokenAction = TokenActions.Nothing;
                return resultLogin;
            }

            // The login path carries on into the update block below.
            _tokenAction = TokenActions.Update;
        }

        // Aborted means there were no tokens to send, and the action drops to Nothing. Continue
        // and Failed keep Update pending.
        if (_tokenAction == TokenActions.Update)
        {
            var resultTokenUpdate = HandleUpdateTokensRequest(_controlChannelClient);
            if (resultTokenUpdate != ProcessResult.Aborted)
            {
                if (resultTokenUpdate == ProcessResult.Failed)
                    Log.Info(_debugName.CreateCallerLog("Rejected the update-tokens request."));
                if (resultTokenUpdate != ProcessResult.Success)
                    return resultTokenUpdate;
                Log.Info(_debugName.CreateCallerLog("Successfully updated tokens."));
                // Another token arrived during this update, so Update stays queued for the next
                // pass.
                if (_hasIncomingTokenDuringRequest)
                    return ProcessResult.Continue;
            }

            _tokenAction = TokenActions.Nothing;
        }

        // A non-empty list first starts the unreachable-site timer and is sent only on a later
        // pass once that timer is due. An empty list is sent at once.
        if (_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
        {
            if (_pendingUnreachableSites.Any())
            {
                if (_unreachableSiteTimer.State == RetryTimer.TimerState.NotRunning)
                {
                    _unreachableSiteTimer.Start(currentTime);
                    return ProcessResult.Success;
                }

                if (!_unreachableSiteTimer.IsDue(currentTime))
                {
                    return ProcessResult.Success;
                }
            }

            // Copies the sequence once, so the log and the send use the same items.
            var pendingSites = _pendingUnreachableSites.ToList();
            Log.Debug(_debugName.CreateCallerLog(
                $"Sending unreachable sites {pendingSites.Select(s => s.Name).ToQuotedArrayString()}."));

            _controlChannelClient.BeginSendUnreachableSites(pendingSites);

            // Clearing the list and resetting the timer makes the next notification start a new
            // wait.
            _pendingUnreachableSites = null;
            _unreachableSiteTimer.ResetToDefault();
        }

        return ProcessResult.Success;
    }

    /// <summary>
    /// Expiry is compared with local DateTime.Now. A missing token or expiry makes the comparison
    /// false, so the code goes on to CreateLoginRequest, which returns null and yields Continue.
    /// </summary>
    private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
    {
        var entitlementTokenInfo = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;
        var entitlementTokenExpiration = entitlementTokenInfo?.ExpirationTime;
        var currentTime = DateTime.Now;
        // An expired entitlement asks the provider for a renewal and returns Aborted.
        if (entitlementTokenExpiration < currentTime)
        {
            Log.Warn(_debugName.CreateCallerLog("Entitlement Token has expired. Will renew."));
            _reconnectRetryTimer.ResetToDefault();
            _tokenProvider.UpdateTokenId(entitlementTokenInfo!.Value.TokenId, 0);
            return ProcessResult.Aborted;
        }
        
        if (_loginRequestHandler == null)
        {
            _loginRequestHandler = CreateLoginRequest(controlChannelClient);
        }

        // No request could be built, for example because a token is missing. Continue is not a
        // failure, so Process resets the timer and the login is tried again on the next due pass.
        if (_loginRequestHandler == null)
            return ProcessResult.Continue;

        if (!_loginRequestHandler.ResultCollected())
        {
            return ProcessResult.Continue;
        }

        // The handler is cleared before its result is read, so the next login starts a fresh
        // request whatever the outcome.
        var loginRequestHandler = _loginRequestHandler;
        _loginRequestHandler = null;
        var result = loginRequestHandler.GetResult();
        if (!result)
        {
            return ProcessResult.Failed;
        }

        return ProcessResult.Success;
    }

    /// <summary>
    /// All three tokens are required. A missing device-claims or entitlement token is logged, while
    /// a missing claims token returns null without a log.
    /// </summary>
    private IControlChannelRequestHandler? CreateLoginRequest(IControlChannelClient controlChannelClient)
    {
        var claimsToken = _tokenProvider.ClaimsToken;
        var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
        if (deviceClaimsToken == null)
        {
            Log.Warn("Device claims token is null.");
            return null;
        }

        var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
        if (entitlementToken == null)
        {
            Log.Warn("Entitlement token is null.");
            return null;
        }

        if (claimsToken == null)
        {
            _loginRequestHandler = null;
            return null;
        }

        Log.Info(_debugName.CreateCallerLog("Logging in."));
        // Resetting the flag right before the request means only tokens arriving after this point
        // trigger a follow-up update.
        _hasIncomingTokenDuringRequest = false;
        return controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
    }

    /// <summary>
    /// Mirrors HandleLoginRequest, except that a request that cannot be built gives Aborted rather
    /// than Continue, which lets ProcessApis drop the Update action.
    /// </summary>
    private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
    {
        if (_updateTokensRequestHandler == null)
        {
            _updateTokensRequestHandler = CreateTokenUpdateRequest(controlChannelClient);
        }

        if (_updateTokensRequestHandler == null)
            return ProcessResult.Aborted;

        if (!_updateTokensRequestHandler.ResultCollected())
        {
            return ProcessResult.Continue;
        }

        var requestHandler = _updateTokensRequestHandler;
        _updateTokensRequestHandler = null;
        var result = requestHandler.GetResult();
        if (!result)
        {
            return ProcessResult.Failed;
        }

        return ProcessResult.Success;
    }

    /// <summary>
    /// Each token is included only when it is present, and for claims and entitlement only when it
    /// is not Expired. Missing ones are passed as null.
    /// </summary>
    private IControlChannelRequestHandler? CreateTokenUpdateRequest(IControlChannelClient controlChannelClient)
    {
        var claimsToken = _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired
            ? _tokenProvider.ClaimsToken
            : null;

        var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;

        var entitlementToken = _tokenProvider.EntitlementTokensValidity != TokenValidity.Expired
            ? _tokenProvider.GetEntitlementToken(_siteId)
            : null;

        // The request is skipped only when all three tokens are unavailable.
        if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
        {
            _updateTokensRequestHandler = null;
            return null;
        }

        Log.Info(_debugName.CreateCallerLog("Updating tokens."));
        _hasIncomingTokenDuringRequest = false;
        return controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
    }
}
