/*
 * Defines the disposable control-channel client, its connection state, a closed-callback delegate
 * and the action kinds the channel carries. Login and token updates each start a request and hand
 * back a request handler for its result. Unreachable sites are sent with no handler returned.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public enum Connection
{
    Disconnected,
    Connected,
    Failed // the JSON-RPC link was lost; the owner disposes the client and builds a new one
}

public delegate void ControlChannelClosedDelegate();

public enum ControlChannelType
{
    DisplayMessage,
    Otp,
    OtpWithError,
    OtpWithSeed,
    Reason,
    RenewPassword,
    Renewal,
    Revocation,
    SessionRemoved
}

public interface IControlChannelClient : IDisposable
{
    Connection Connection { get; }

    /// <summary>
    /// Device-claims and entitlement tokens may be null; only the claims token is a required
    /// argument.
    /// </summary>
    IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken, EntitlementToken? entitlementToken);
    IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken, EntitlementToken? entitlementToken);
    void BeginSendUnreachableSites(List<SiteIdentifier> unreachableSites);
}
