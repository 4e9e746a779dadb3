/*
 * Control channel action for a removed session that keeps the raw payload text; its ToString
 * labels that text as a token.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class SessionRemoved(string raw) : IControlChannelAction
{
    public string Raw { get; } = raw;

    public ControlChannelType Type => ControlChannelType.SessionRemoved;

    public override string ToString()
    {
        return $"[{nameof(SessionRemoved)}: Token '{Raw ?? "null"}']";
    }
}
