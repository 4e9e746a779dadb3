/*
 * Token failure for an invalid claims token, keeping the token id.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class ClaimsTokenInvalidException(string message, Exception innerException, string tokenId)
    : TokenException(message, innerException, tokenId);
