using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificatePinAction : UserAction
{
    public RemedyProperties RemedyProperties { get; }

    /// <summary>
    /// Signing function when the signing key is stored in a local certificate or TPM
    /// requiring a PIN
    /// </summary>
    public Func<string, SignedData> CreateSignedDataFunction { get; }

    public string Pin { get; set; }
    public override string Type => "enterPasswordCertificatePin";
}
