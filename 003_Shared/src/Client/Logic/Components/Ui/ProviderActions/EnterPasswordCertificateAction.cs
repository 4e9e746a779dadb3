/*
 * Prompts for certificate-based signing and carries the function that produces the signed data.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificateAction : UserAction
{
    /// <summary>
    /// The display name of remedyProperties becomes the action's Source, so remedyProperties must
    /// not be null.
    /// </summary>
    public EnterPasswordCertificateAction(string id, string signingMessage, RemedyProperties remedyProperties, Func<SignedData> createSignedDataFunction, string groupId) : base(id, signingMessage, remedyProperties.DisplayName, groupId)
    {
        RemedyProperties = remedyProperties;
        CreateSignedDataFunction = createSignedDataFunction;
    }

    public RemedyProperties RemedyProperties { get; }

    /// <summary>
    /// Signing function when the signing key is stored in a local certificate or TPM
    /// </summary>
    public Func<SignedData> CreateSignedDataFunction { get; }

    public override string Type => "enterPasswordCertificate";
}
