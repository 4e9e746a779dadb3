/*
 * Holds the current authentication data with its claims token and the authorization data with its
 * per-site entitlement tokens, keeps a validity state for each, and raises events when they
 * change. Setting either data object recomputes its validity from whether tokens are present and
 * notifies listeners. UpdateTokenId and RefreshClaimsToken lower validity when a reported token ID
 * matches a held token.
 */
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider
{
    public class TokenProvider : ITokenProvider
    {
        private AuthorizationData? _authorizationData;
        private TokenValidity _claimsTokenValidity;
        private AuthenticationData? _authenticationData;

        public event EntitlementTokensUpdated? OnEntitlementTokensUpdated;
        public event ClaimsTokenUpdated? OnClaimsTokenUpdated;
        public event Action? OnClaimsTokenExpired;

        public TokenValidity EntitlementTokensValidity { get; set; }

        public TokenValidity ClaimsTokenValidity
        {
            get => _claimsTokenValidity;
            set
            {
                _claimsTokenValidity = value;
                // Expiry is signalled only while authentication data is held, so clearing it to
                // null, as CleanUp does, moves validity to Expired without raising
                // OnClaimsTokenExpired.
                if (_authenticationData != null && _claimsTokenValidity == TokenValidity.Expired)
                {
                    OnClaimsTokenExpired?.Invoke();
                }
            }
        }

        public AuthenticationData? AuthenticationData
        {
            get => _authenticationData;
            set
            {
                // The field is assigned before validity, so data whose ClaimsToken is null raises
                // OnClaimsTokenExpired while null data does not; OnClaimsTokenUpdated then fires
                // on every set, null included.
                _authenticationData = value;
                ClaimsTokenValidity = value?.ClaimsToken == null ? TokenValidity.Expired : TokenValidity.Valid;
                OnClaimsTokenUpdated?.Invoke(value);
            }
        }

        public void GatewaysUpdated()
        {
            // Re-sends the current authorization data to entitlement listeners; with none held
            // nothing is raised.
            if (AuthorizationData != null)
            {
                NotifyOnEntitlementTokensUpdated(AuthorizationData);
            }
        }

        /// <summary>
        /// Setting replaces the token inside the current authentication data and goes through the
        /// AuthenticationData setter, so validity is updated and listeners hear of the new token;
        /// without authentication data there is nothing to hold it and the value is dropped.
        /// </summary>
        public ClaimsToken? ClaimsToken
        {
            get => AuthenticationData?.ClaimsToken;
            set
            {
                if (_authenticationData == null)
                {
                    return;
                }

                // The same object is changed in place and assigned back only to run the
                // AuthenticationData setter.
                _authenticationData.ClaimsToken = value;
                AuthenticationData = _authenticationData;
            }
        }

        /// <summary>
        /// Drops the claims and entitlement data on logout; listeners are told the claims data is
        /// gone.
        /// </summary>
        public void CleanUp()
        {
            // Clearing authorization marks entitlements Expired but raises no entitlement event,
            // since null data is never passed to listeners.
            AuthorizationData = null;
            AuthenticationData = null;
        }

        public AuthorizationData? AuthorizationData
        {
            get => _authorizationData;
            set
            {
                // Validity is set before the field; null Tokens give Expired, while an empty list
                // counts as Valid.
                EntitlementTokensValidity = value?.Tokens == null ? TokenValidity.Expired : TokenValidity.Valid;
                _authorizationData = value;
                NotifyOnEntitlementTokensUpdated(value);
            }
        }

        public (string, string, string, string)? SendLogs { get; set; }

        public bool RefreshClaimsToken(string tokenId)
        {
            // Only a matching claims token ID moves claims validity to NeedsRefresh; entitlement
            // validity is left alone.
            if (ClaimsToken?.Info.TokenId != tokenId)
            {
                return false;
            }

            ClaimsTokenValidity = TokenValidity.NeedsRefresh;
            return true;
        }

        public bool UpdateTokenId(string tokenId, int timeLeft)
        {
            Log.Debug("UpdateTokenId '" + (tokenId ?? "null") + "'");
            // A timeLeft of 0 means Expired and any other value, negative included, means
            // NeedsRefresh; e.g. UpdateTokenId(id, 30) with the claims token's ID sets both
            // validities to NeedsRefresh.
            var validity = timeLeft == 0 ? TokenValidity.Expired : TokenValidity.NeedsRefresh;

            if (CheckIfTokenIdMatchClaimsToken(tokenId))
            {
                ClaimsTokenValidity = validity;
                EntitlementTokensValidity = validity;
                return true;
            }

            // An entitlement match changes only entitlement validity; when neither kind matches,
            // the call returns false and nothing changes.
            if (CheckIfTokenIdMatchEntitlementToken(tokenId))
            {
                EntitlementTokensValidity = validity;
                return true;
            }

            Log.Info("Token has already been updated. Nothing more to do.");
            return false;
        }

        public EntitlementToken? GetEntitlementToken(string site)
        {
            // Returns the first token whose site name equals site exactly, or null when there is
            // no authorization data, no token list or no match.
            return AuthorizationData?.Tokens?.Find(token => token.SiteInfo.Name == site);
        }

        private bool CheckIfTokenIdMatchClaimsToken(string tokenId)
        {
            Log.Debug($"Incoming tokenId '{tokenId ?? "null"}', current claimsTokenId '{ClaimsToken?.Info.TokenId ?? "null"}'");
            return ClaimsToken?.Info.TokenId == tokenId;
        }

        private bool CheckIfTokenIdMatchEntitlementToken(string tokenId)
        {
            foreach (var token in AuthorizationData?.Tokens ?? new List<EntitlementToken>())
            {
                Log.Debug($"Incoming TokenId '{tokenId ?? "null"}', current entitlementTokenId '{token.TokenInfo.TokenId ?? "null"}'");
                if (token.TokenInfo.TokenId == tokenId)
                {
                    return true;
                }
            }

            return false;
        }

        private void NotifyOnEntitlementTokensUpdated(AuthorizationData? authorizationData)
        {
            if (authorizationData != null)
            {
                OnEntitlementTokensUpdated?.Invoke(authorizationData);
            }
        }
    }
}
