/*
 * Immutable value type carrying the parsed fields of a claims token: its id, distinguished name,
 * username and expiry. ToString leaves out Username.
 */
using System;

namespace Shared.Client.Tokens;

public struct ClaimsTokenInfo(string tokenId, string distinguishedName, string username, DateTime expirationTime)
{
    public string TokenId { get; } = tokenId;
    public string DistinguishedName { get; } = distinguishedName;
    public string Username { get; } = username;
    public DateTime ExpirationTime { get; } = expirationTime;

    public override string ToString() => $"TokenId: {TokenId}, DistinguishedName: {DistinguishedName}, ExpirationTime: {ExpirationTime}";
}
