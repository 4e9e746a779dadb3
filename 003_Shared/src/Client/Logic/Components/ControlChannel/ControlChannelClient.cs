/*
 * Wraps a StreamJsonRpc connection to the gateway's control channel and tracks whether it is
 * connected. BeginLogin and BeginUpdateTokens store the IDs of the tokens being sent, then pass
 * through BeginRequest. BeginRequest returns a handler at once and completes it later, with
 * success or with an exception mapped from the JSON-RPC error code. Those exceptions carry the
 * stored token IDs. Unreachable sites are sent fire-and-forget, and faults there are only logged.
 * Connection is updated only through HandleDisconnect, whether the transport drops or Dispose
 * runs.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using StreamJsonRpc;
using Shared.Base.Exceptions;
using Shared.Client.CommonTypes;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Extensions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelClient: IControlChannelClient
{
    private readonly JsonRpc _rpc;
    /// <summary>
    /// Written into the Version field of every outgoing contract, in both BeginRequest and
    /// BeginSendUnreachableSites.
    /// </summary>
    private readonly int? _apiVersion;
    private readonly string _debugName;
    /// <summary>
    /// Values are matched against the numeric JSON-RPC error code. InvalidMessage has no case of
    /// its own, so it goes to the default branch, as does any number outside this set.
    /// </summary>
    private enum ControlChannelErrorCodes
    {
        NoSession = 0,
        ServerError = 1,
        InvalidMessage = 2,
        ClaimsTokenInvalid = 3,
        EntitlementTokenInvalid = 4,
        ClaimsTokenExpired = 5,
        EntitlementTokenExpired = 6,
        EntitlementTokenRevoked = 7,
        ClaimsTokenRevoked = 8,
        UntrustedClaimsTokenInvalid = 9
    }

    /// <summary>
    /// Starts as Connected. It becomes Disconnected after Dispose, or Failed when the JSON-RPC
    /// layer reports a disconnect.
    /// </summary>
    public Interfaces.Connection Connection { get; private set; }
    
    // Keep token IDs in memory for providing a useful message to InvalidTokenException.
    private string? _claimsTokenId;
    private string? _entitlementTokenId;

    /// <summary>
    /// Virtual so subclasses can supply their own timeout. BeginRequest disposes every source it
    /// creates, after completion or on a synchronous failure.
    /// </summary>
    protected virtual CancellationTokenSource CreateTimeoutTokenSource()
    {
        return CommunicationHelper.GetTimeoutTokenSource();
    }

    public ControlChannelClient(JsonRpc rpc, int? apiVersion, string debugName)
    {
        Connection = Interfaces.Connection.Connected;
        _apiVersion = apiVersion;
        _debugName = debugName;
        _rpc = rpc;
        _rpc.Disconnected += HandleDisconnect;
    }

    public void Dispose()
    {
        // Unsubscribing before disposing keeps a Disconnected event raised during disposal from
        // reaching HandleDisconnect and recording Failed. The direct call with nulls then records
        // Disconnected.
        _rpc.Disconnected -= HandleDisconnect;
        _rpc.Dispose();            
        HandleDisconnect(null, null);
    }

    // login, update-tokens
    public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken,
        EntitlementToken entitlementToken)
    {
        Log.Debug(_debugName.CreateCallerLog(
            $"Begin login request with '{claimsToken.Info.TokenId}'."));
        
        // Stored before the request is sent, so an error mapped for this request names these token
        // IDs.
        _claimsTokenId = claimsToken.Info.TokenId;
        _entitlementTokenId = entitlementToken.TokenInfo.TokenId;

        var request = new AuthTokenContract
        {
            ClaimsToken = claimsToken.Token,
            UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
            EntitlementToken = entitlementToken.Raw
        };
        return BeginRequest<bool>("login", request);
    }

    public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken,
        EntitlementToken entitlementToken)
    {
        Log.Debug(_debugName.CreateCallerLog("Begin update-tokens request."));
        
        // Only tokens that are supplied replace their stored ID. A null claims token leaves the
        // previous ID in place for later error messages.
        if (claimsToken != null)
        {
            _claimsTokenId = claimsToken.Info.TokenId;
        }

        if (entitlementToken != null)
        {
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
        }
            
        var request = new AuthTokenContract
        {
            ClaimsToken = claimsToken?.Token ?? "",
            UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
            EntitlementToken = entitlementToken?.Raw
        };
        return BeginRequest<bool>("update-tokens", request);
    }

    // unreachable-sites
    [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming",
        Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, " +
                        "so the untyped argument is preserved by reflection at runtime.")]
    public void BeginSendUnreachableSites(List<SiteIdentifier> unreachableSites)
    {
        Log.Debug(_debugName.CreateCallerLog("Begin send unreachable sites request."));
        
        // Unnamed sites are dropped before both lists are built, so Sites and SiteEntries keep the
        // same length and order. For example, three sites with one null Name give two entries in
        // each.
        var siteEntries = unreachableSites.Where(s => s.Name != null).ToList();

        var request = new UnreachableSitesContract
        {
            Sites = siteEntries.Select(s => s.Name).ToList(),
            SiteEntries = siteEntries,
            Version = _apiVersion
        };
        
        try
        {
            // No timeout token is passed and no result is awaited. Only a faulted task reaches the
            // logging continuation, and the catch only covers exceptions thrown synchronously by
            // the invoke call.
            _ = _rpc.InvokeWithParameterObjectAsync<bool>("unreachable-sites", request)
                .ContinueWith(
                task => { Log.Debug(_debugName.CreateCallerLog($"'unreachable-sites' Task ended in fault: " + task.Exception?.GetBaseException().Message )); }, 
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }
        catch (Exception e)
        {
            Log.Warn($"Problem sending \"unreachable-sites\" request: {e.Message}");
        }
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming",
        Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, " +
                        "so the untyped argument is preserved by reflection at runtime.")]
    private ControlChannelRequestHandler BeginRequest<T>(string method, IGatewayContract data)
    {
        // Overwrites Version on the caller's contract object before it is serialized.
        data.Version = _apiVersion;
        // Returned to the caller right away. The continuation on the thread pool delivers the
        // outcome later through CreateRequest().Invoke.
        var handler = new ControlChannelRequestHandler(_debugName);
        var tokenSource = CreateTimeoutTokenSource();

        try
        {
            _ = _rpc.InvokeWithParameterObjectAsync<T>(method, data, tokenSource.Token)
                .ContinueWith(task =>
                {
                    try
                    {
                        Log.Debug(_debugName.CreateCallerLog($"Request '{method}' completed."));

                        // The returned value of type T is ignored: completion alone counts as
                        // success. A fault unwraps the AggregateException to its inner exception.
                        // Cancellation, which here means the timeout token fired, is reported as
                        // an IOException.
                        if (task.IsFaulted)
                        {
                            var exception = (task.Exception.InnerException ?? task.Exception);
                            handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(false, ConvertFromErrorCode(exception)), method);
                        }
                        else if (task.IsCanceled)
                        {
                            handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(false, new IOException()), method);
                        }
                        else
                        {
                            handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(true), method);
                        }
                    }
                    finally
                    {
                        // Runs for every outcome, so the timeout source lives exactly as long as
                        // the request.
                        tokenSource.Dispose();
                    }
                    
                }, TaskScheduler.Default);
        }
        catch (Exception e)
        {
            // Used when the invoke throws before returning a task. The handler is then already
            // completed with a failure when the caller receives it.
            tokenSource.Dispose();
            handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(false, ConvertFromErrorCode(e)), method);
        }
        
        return handler;
    }
    
    /// <summary>
    /// Picks the error code from an RpcException or a RemoteInvocationException and maps it through
    /// the overload below. A lost connection becomes an IOException. Any other exception type maps
    /// to null, giving a failed result with no exception. For example, a remote error code 5 maps
    /// to ClaimsTokenExpired and then to NewClaimsTokenRequiredException with the stored claims
    /// token ID.
    /// </summary>
    private Exception? ConvertFromErrorCode(Exception e)
    {
        return e switch
        {
            RpcException r => ConvertFromErrorCode((ControlChannelErrorCodes)r.RpcError.Code, r),
            RemoteInvocationException r => ConvertFromErrorCode((ControlChannelErrorCodes)r.ErrorCode, r),
            ConnectionLostException _ => new IOException(),
            _ => null
        };
    }

    /// <summary>
    /// An invalid claims token gets its own exception type, while expired and revoked claims tokens
    /// both ask for a new token. All three entitlement failures map to the same exception. Each
    /// carries the code name as its message and the original exception.
    /// </summary>
    private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
    {
        switch (code)
        {
            case ControlChannelErrorCodes.NoSession:
                return new SessionNotFoundException();
            case ControlChannelErrorCodes.ClaimsTokenInvalid:
                return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);
            case ControlChannelErrorCodes.ClaimsTokenExpired:
            case ControlChannelErrorCodes.ClaimsTokenRevoked:
                return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
            case ControlChannelErrorCodes.EntitlementTokenInvalid:
            case ControlChannelErrorCodes.EntitlementTokenExpired:
            case ControlChannelErrorCodes.EntitlementTokenRevoked:
                return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);
            case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                return new InvalidDeviceClaimsException(code.ToString(), e);
            case ControlChannelErrorCodes.ServerError:
                return new OperationFailedException(_debugName.CreateCallerLog(
                    $"Internal Server Error on gateway. {e.Message}."), e);
            default:
                return new OperationFailedException(_debugName.CreateCallerLog(
                    $"Something is not right. {e.Message}."), e);
        }
    }

    private void HandleDisconnect(object? sender, JsonRpcDisconnectedEventArgs? args)
    {
        Log.Debug(_debugName.CreateCallerLog("Control channel is disconnected."));

        if (args != null)
        {
            var message = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
            // Stream errors are logged at debug level. Every other reason is logged as a warning.
            if (args.Reason == DisconnectedReason.StreamError)
                Log.Debug(message);
            else
                Log.Warn(message);
        }

        // A null args value comes only from Dispose and means an orderly close. An event from the
        // JSON-RPC layer means the connection failed.
        Connection = args == null ? Interfaces.Connection.Disconnected : Interfaces.Connection.Failed;
    }
}
