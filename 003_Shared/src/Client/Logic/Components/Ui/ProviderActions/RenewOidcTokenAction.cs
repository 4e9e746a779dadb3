/*
 * Prompts renewal of an OIDC token under a fixed id; the action's message is the given name.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class RenewOidcTokenAction : RenewUserAction
{
    private const string FixedId = "renew-oidc";

    public RenewOidcTokenAction(string name) : base(FixedId, name)
    {
    }

    public override string ToString()
    {
        return "Name: " + Name;
    }

    public override string Type => "renewOidc";
}
