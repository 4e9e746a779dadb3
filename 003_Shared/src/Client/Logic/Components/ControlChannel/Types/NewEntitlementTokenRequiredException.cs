/*
 * Token failure signalling that a new entitlement token is needed, keeping its id.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class NewEntitlementTokenRequiredException(string message, Exception innerException, string tokenId)
    : TokenException(message, innerException, tokenId);
