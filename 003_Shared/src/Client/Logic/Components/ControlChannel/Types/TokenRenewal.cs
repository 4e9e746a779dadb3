/*
 * Token action announcing a renewal, with the token id and the remaining time as a plain integer
 * whose unit is not set here; ToString leaves that time out.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRenewal(string tokenId, int timeLeft) : ITokenAction
{
    public string TokenId { get; } = tokenId;
    public int TimeLeft { get; } = timeLeft;

    public ControlChannelType Type => ControlChannelType.Renewal;

    public override string ToString()
    {
        return $"{nameof(TokenId)}: {TokenId ?? "null"}, {nameof(Type)}: {Type}";
    }
}
