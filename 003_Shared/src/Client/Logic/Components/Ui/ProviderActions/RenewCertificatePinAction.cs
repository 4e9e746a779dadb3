/*
 * Prompts renewal of a PIN-protected certificate and holds the entered PIN.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class RenewCertificatePinAction : RenewUserAction
{
    private const string FixedId = "renew-certificate-pin";

    public RenewCertificatePinAction(string name) : base(FixedId, name)
    {
    }

    public string Pin { get; set; }

    /// <summary>
    /// Shows only the name, so the entered PIN never appears in this text.
    /// </summary>
    public override string ToString()
    {
        return "Name: " + (Name ?? "null");
    }

    public override string Type => "renewCertificatePin";
}
