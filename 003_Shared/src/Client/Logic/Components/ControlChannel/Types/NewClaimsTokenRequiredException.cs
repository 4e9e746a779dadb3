/*
 * Token failure signalling that a new claims token is needed, keeping the token id.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class NewClaimsTokenRequiredException(string message, Exception innerException, string tokenId)
    : TokenException(message, innerException, tokenId);
