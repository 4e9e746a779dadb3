/*
 * Base for token-related failures, adding the id of the affected token.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public abstract class TokenException(string message, Exception innerException, string tokenId)
    : Exception(message, innerException)
{
    public string TokenId { get; } = tokenId;
}
