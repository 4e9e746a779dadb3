/*
 * Immutable value type holding a token id, the IPv4 and IPv6 addresses allocated to it as strings,
 * and its expiry. The constructor parameter expires becomes ExpirationTime.
 */
using System;

namespace Shared.Client.Tokens;

public struct EntitlementTokenInfo(string tokenId, string allocatedIpv4, string allocatedIpv6, DateTime expires)
{
    public string TokenId { get; } = tokenId;
    public string AllocatedIpv4 { get; } = allocatedIpv4;
    public string AllocatedIpv6 { get; } = allocatedIpv6;
    public DateTime ExpirationTime { get; } = expires;

    public override string ToString() => $"TokenId: {TokenId}, AllocatedIpv4: {AllocatedIpv4}, AllocatedIpv6: {AllocatedIpv6}, ExpirationTime: {ExpirationTime}";
}
