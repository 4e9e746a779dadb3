/*
 * Prompts renewal of a certificate, shown fullscreen and prioritized through its base class.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class RenewCertificateAction : RenewUserAction
{
    private const string FixedId = "renew-certificate";

    public RenewCertificateAction(string name) : base(FixedId, name)
    {
    }

    public override string ToString()
    {
        // Prints "null" when no name is set.
        return "Name: " + (Name ?? "null");
    }

    public override string Type => "renewCertificate";
}
