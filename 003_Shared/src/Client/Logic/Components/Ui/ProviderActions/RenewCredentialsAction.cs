/*
 * Prompts renewal of credentials under a fixed id and holds the new password.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class RenewCredentialsAction : RenewUserAction
{
    private const string FixedId = "renew-credentials";

    public RenewCredentialsAction(string name) : base(FixedId, name)
    {
    }

    public string Password { get; set; }

    public override string Type => "renewCredentials";
}
