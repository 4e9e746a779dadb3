/*
 * Prompts renewal of a SAML token under a fixed id; the action's message is the given name.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class RenewSamlTokenAction : RenewUserAction
{
    private const string FixedId = "renew-saml";

    public RenewSamlTokenAction(string name) : base(FixedId, name)
    {
    }

    public override string ToString()
    {
        return "Name: " + Name;
    }

    public override string Type => "renewSaml";
}
