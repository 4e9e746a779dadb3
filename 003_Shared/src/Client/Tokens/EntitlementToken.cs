/*
 * Bundles a raw entitlement token string with what was read from it: token info, site info and the
 * site's entitlements. ToString omits the raw string.
 */
namespace Shared.Client.Tokens;

public class EntitlementToken(
    string rawToken,
    EntitlementTokenInfo tokenInfo,
    SiteInfo siteInfo,
    SiteEntitlements siteEntitlements)
{
    public string Raw { get; } = rawToken;
    public EntitlementTokenInfo TokenInfo { get; } = tokenInfo;
    public SiteInfo SiteInfo { get; } = siteInfo;
    public SiteEntitlements SiteEntitlements { get; } = siteEntitlements;

    public override string ToString() => $"TokenInfo: {TokenInfo}, SiteInfo: {SiteInfo}, SiteEntitlements: {SiteEntitlements}";
}
