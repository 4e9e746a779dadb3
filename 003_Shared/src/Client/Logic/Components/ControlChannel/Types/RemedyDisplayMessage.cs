/*
 * Remedy action that shows a message to the user; it carries an action identifier and an optional
 * group id, and its type is always DisplayMessage.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyDisplayMessage(string message, string actionIdentifier, string? groupId = null)
    : IRemedyControlChannelAction
{
    public string Message { get; } = message;
    public string ActionIdentifier { get; } = actionIdentifier;
    public string? GroupId { get; } = groupId;

    public ControlChannelType Type => ControlChannelType.DisplayMessage;

    public override string ToString()
    {
        // Prints only the message, writing null when it is missing.
        return $"[{nameof(RemedyDisplayMessage)}: {nameof(Message)} '{Message ?? "null"}']";
    }
}
