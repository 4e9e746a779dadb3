/*
 * Token action announcing a revocation, with the token id, a reason and the remaining time;
 * ToString prints the id, the type and the reason but not the time, using null for a missing
 * string.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRevocation(string tokenId, string reason, int timeLeft) : ITokenAction
{
    public string TokenId { get; } = tokenId;
    public string Reason { get; } = reason;
    public int TimeLeft { get; } = timeLeft;

    public ControlChannelType Type => ControlChannelType.Revocation;

    public override string ToString()
    {
        return $"{nameof(TokenId)}: {TokenId ?? "null"}, {nameof(Type)}: {Type}, {nameof(Reason)}: {Reason ?? "null"}";
    }
}
