/*
 * Parameters of a remedy, all optional: the action identifier, the message text and the remedy
 * properties. RemedyCreation passes them into the consumable it builds, and ClientApp reads
 * Message for its blocked descriptions.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Types;

public struct ClientAppRemedyParams
{
    public ClientAppRemedyParams(string? actionIdentifier, string? message, RemedyProperties? properties)
    {
        ActionIdentifier = actionIdentifier;
        Message = message;
        Properties = properties;
    }

    public string? ActionIdentifier { get; }
    public string? Message { get; }
    public RemedyProperties? Properties { get; }
}
