/*
 * A one-time-password prompt that covers typed codes, push approval and FIDO2, with its UI type
 * worked out from its flags. The constructor marks it as Initializing and keeps the initial
 * message in OriginalMessage, so Message can change later while the original stays available.
 * StopTaskAsync stops a running push task and cancels a FIDO2 exchange.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class OtpAction : UserAction
{
    public OtpAction(string id, string message, RemedyProperties remedyProperties, string groupId, bool isRenewal) : base(id, message, remedyProperties.DisplayName, groupId)
    {
        // remedyProperties must not be null, because its display name is read for the base Source.
        IsRenewal = isRenewal;
        RemedyProperties = remedyProperties;
        OriginalMessage = message;
        Initializing = true;
    }

    public override string ToString()
    {
        return $"Message: {Message}, RemedyProperties: {RemedyProperties}, RadiusState: {RadiusState}";
    }

    public RemedyProperties RemedyProperties { get; }
    public string OriginalMessage { get; }
    public bool IsRenewal { get; }
    public string InputType { get; set; }
    public string Secret { get; set; }
    public string Barcode { get; set; }
    public string OtpUrl { get; set; }
    public string RadiusState { get; set; }
    public int Timeout { get; set; }
    public bool IsPush { get; set; }
    public bool IsFido2 { get; set; }
    public bool Fido2PinRequired { get; set; }
    public bool SendPassword { get; set; }
    public PushOtpTask PushTask { get; set; }
    public ErrorMessage ExtraErrorMessage { get; set; }
    public string Fido2Pin { get; set; }
    public string Otp { get; set; }

    public override void RemoveErrorMessage()
    {
        base.RemoveErrorMessage();
        ExtraErrorMessage = null;
    }

    public async Task StopTaskAsync()
    {
        if (PushTask != null)
        {
            // Only flags the push task as canceled; it does not wait for the task to end.
            PushTask.Canceled = true;
        }

        // Only FIDO2 prompts run CancelAsync; code and push prompts skip it.
        if (IsFido2 == true)
        {
            await CancelAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// FIDO2 wins over push: IsFido2 with a PIN gives "mfaFido2Pin", without IsFido2 but with
    /// IsPush gives "mfaPush", and with neither gives "mfaCode".
    /// </summary>
    public override string Type => IsFido2 ? (Fido2PinRequired ? "mfaFido2Pin" : "mfaFido2") : (IsPush ? "mfaPush" : "mfaCode");
}
