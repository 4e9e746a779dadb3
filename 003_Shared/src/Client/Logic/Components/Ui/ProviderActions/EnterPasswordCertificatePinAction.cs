using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificatePinAction : UserAction
{
    /// <summary>
    /// remedyProperties must not be null, since its DisplayName becomes the Source; unlike the
    /// plain variant, the signing function takes a string.
    /// </summary>
    public EnterPasswordCertificatePinAction(string id, string signingMessage, RemedyProperties remedyProperties, Func<string, SignedData> createSignedDataFunction, string groupId) : base(id, signingMessage, remedyProperties.DisplayName, groupId)
    {
        RemedyProperties = remedyProperties;
        CreateSignedDataFunction = createSignedDataFunction;
    }

    public RemedyProperties RemedyProperties { get; }

    /// <summary>
    /// Signing function when the signing key is stored in a local certificate or TPM
    /// requiring a PIN
    /// </summary>
    public Func<string, SignedData> CreateSignedDataFunction { get; }

    /// <summary>
    /// Left null by the constructor and filled in later.
    /// </summary>
    public string Pin { get; set; }
    public override string Type => "enterPasswordCertificatePin";
}
