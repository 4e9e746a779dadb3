/*
 * Holds the client's authentication, claims and authorization data together with their validity
 * states. It notifies subscribers when the claims token or the entitlement tokens change, or when
 * the claims token expires. Entitlement tokens are looked up per site.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void ClaimsTokenUpdated(AuthenticationData authenticationData);

/// <summary>
/// Returns a Task, unlike ClaimsTokenUpdated, so the code raising the event can await the handler.
/// </summary>
public delegate Task EntitlementTokensUpdated(AuthorizationData authorizationData);

public interface ITokenProvider
{
    event ClaimsTokenUpdated OnClaimsTokenUpdated;

    event EntitlementTokensUpdated OnEntitlementTokensUpdated;

    event Action OnClaimsTokenExpired;

    AuthenticationData AuthenticationData { get; set; }
    ClaimsToken ClaimsToken { get; set; }
    AuthorizationData AuthorizationData { get; set; }

    TokenValidity EntitlementTokensValidity { get; set; }
    TokenValidity ClaimsTokenValidity { get; set; }

    EntitlementToken GetEntitlementToken(string site);
    bool RefreshClaimsToken(string tokenId);
    bool UpdateTokenId(string tokenId, int timeLeft);
    void CleanUp();

    (string FilePath, string SessionId, string Timestamp, string Version)? SendLogs { get; set; }

    void GatewaysUpdated();
}

public enum TokenValidity
{
    Valid,
    Expiring,
    Expired,
    NeedsRefresh,
    Invalid
}
