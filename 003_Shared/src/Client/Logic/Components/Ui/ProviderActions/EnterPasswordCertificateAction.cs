using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificateAction : UserAction
{
    public RemedyProperties RemedyProperties { get; }

    /// <summary>
    /// Signing function when the signing key is stored in a local certificate or TPM
    /// </summary>
    public Func<SignedData> CreateSignedDataFunction { get; }

    public override string Type => "enterPasswordCertificate";
}
