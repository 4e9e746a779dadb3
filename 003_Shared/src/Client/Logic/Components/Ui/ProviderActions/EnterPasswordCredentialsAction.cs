/*
 * Prompts for a password as a remedy, keeping the remedy properties and the entered password.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCredentialsAction : UserAction
{
    /// <summary>
    /// remedyProperties must not be null, because its display name becomes the Source.
    /// </summary>
    public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties, string groupId) : base(id, message, remedyProperties.DisplayName, groupId)
    {
        RemedyProperties = remedyProperties;
    }

    public RemedyProperties RemedyProperties { get; }

    public string Password { get; set; }

    public override string ToString()
    {
        // Masks a set password as "***", so the entered value never appears in this text.
        return $"RemedyProperties: {RemedyProperties}, Message: {Message ?? "null"}, Password: {(Password == null ? "null" : "***")}";
    }

    public override string Type => "enterPasswordCredentials";
}
