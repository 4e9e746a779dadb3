/*
 * Remedy action asking the user to give a reason, typed Reason; it carries a message, remedy
 * properties, an action identifier and an optional group id.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyReason(string message, RemedyProperties remedyProperties, string actionIdentifier,
    string? groupId = null)
    : IRemedyControlChannelAction
{
    public string Message { get; } = message;
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string ActionIdentifier { get; } = actionIdentifier;
    public string? GroupId { get; } = groupId;

    public ControlChannelType Type => ControlChannelType.Reason;

    public override string ToString()
    {
        // Logs only the message and the properties; the identifier and the group id are not
        // printed.
        return $"[{nameof(RemedyReason)}: {nameof(Message)} '{Message ?? "null"}', {nameof(RemedyProperties)} '{RemedyProperties}']";
    }
}
