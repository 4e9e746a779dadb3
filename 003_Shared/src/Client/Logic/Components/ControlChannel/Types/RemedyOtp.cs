/*
 * Remedy action asking the user for a one-time password, typed Otp; it carries a message, remedy
 * properties, an action identifier and an optional group id.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier,
    string? groupId = null) : IRemedyControlChannelAction
{
    public ControlChannelType Type => ControlChannelType.Otp;
    public string Message { get; } = message;
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string? GroupId { get; } = groupId;
    public string ActionIdentifier { get; } = actionIdentifier;

    public override string ToString()
    {
        // Logs only the message and the properties; the identifier and the group id are not
        // printed.
        return $"[{nameof(RemedyOtp)}: {nameof(Message)} '{Message ?? "null"}', {nameof(RemedyProperties)} '{RemedyProperties}']";
    }
}
