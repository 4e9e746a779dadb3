/*
 * Turns enter-password remedies into provider-specific password prompts and checks what the user
 * submits. A submitted prompt reaches ProcessAsync, which routes it by type to one of four result
 * paths: typed credentials, a certificate signature, a certificate signature unlocked with a PIN,
 * or an external SAML/OIDC sign-in. Each path builds an EnterPasswordInfo and goes through
 * ValidateEnterPasswordAsync. Success shows the shared success check. Failure stores the error on
 * the action and asks for new input, so the same prompt is shown again. _providerHandler is used
 * only by the external path; it is cleared when that path starts, when its callback ends, and when
 * the prompt is cancelled.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Extensions;
using Shared.Debug;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.UserAction;

public class PasswordRemedyHandler : UserActionLifeCycleHandler
{
    /// <summary>
    /// Holds the provider handler of the external sign-in currently in progress, or null;
    /// CleanUpProviderHandlerAsync releases it.
    /// </summary>
    private ProviderHandler? _providerHandler;

    public PasswordRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties? props)
    {
        if (action is RemedyEnterPassword enterPassword)
        {
            // If no handler can be built for the remedy's provider, the remedy is dropped and
            // nothing is shown.
            var providerHandler = await Logic.CreateProviderHandlerAsync(enterPassword.RemedyProperties.ProviderId);
            if (providerHandler == null)
            {
                return;
            }

            // The provider handler chooses the concrete prompt type; that type later decides which
            // Handle…ResultAsync method ProcessAsync uses.
            var passwordAction = await providerHandler.CreateEnterPasswordActionAsync(
                enterPassword.ActionIdentifier,
                enterPassword.Message,
                enterPassword.RemedyProperties,
                enterPassword.GroupId)
                .ConfigureAwait(false);

            await RequestActionAsync(passwordAction, props).ConfigureAwait(false);
            // The handler created in this method is local; the cancel hook releases whatever
            // handler _providerHandler holds at cancel time.
            passwordAction.OnCancelAsync += CleanUpProviderHandlerAsync;
        }
    }

    /// <summary>
    /// Calling this again once the field is null does nothing.
    /// </summary>
    public Task CleanUpProviderHandlerAsync()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
        return Task.CompletedTask;
    }

    private async Task HandleEnterPasswordExternalResultAsync(EnterPasswordExternalAction action)
    {
        // Releases any handler left from an earlier attempt before a fresh one is created for this
        // submission.
        await CleanUpProviderHandlerAsync().ConfigureAwait(false);
        _providerHandler = await Logic.CreateProviderHandlerAsync(action.RemedyProperties.ProviderId);

        try
        {
            if (_providerHandler != null)
            {
                // The callback runs once renewal hands control back. It checks that a token
                // arrived, then builds the matching EnterPasswordInfo.
                await _providerHandler.RenewTokenAsync(async () =>
                {
                    var samlProvider = _providerHandler?.Provider as SamlProvider;
                    var oidcProvider = _providerHandler?.Provider as OidcProvider;
                    // A SAML provider without a token, or an OIDC provider without tokens, counts
                    // as an internal error and the prompt is shown again.
                    if ((samlProvider != null && samlProvider.Token == null) || (oidcProvider != null && !oidcProvider.HasTokens))
                    {
                        await CleanUpProviderHandlerAsync().ConfigureAwait(false);
                        action.ErrorMessage = new Ui.Types.ErrorMessage(DisplayMessages.InternalError);
                        await Logic.RequestNewInputAsync(action).ConfigureAwait(false);
                        return;
                    }

                    UserAction.Types.EnterPasswordInfo? enterPasswordInfo = null;
                    if (samlProvider != null)
                    {
                        enterPasswordInfo = UserAction.Types.EnterPasswordInfo.Saml(action.RemedyProperties!, samlProvider.Token!);
                    }
                    else if (oidcProvider != null)
                    {
                        enterPasswordInfo = UserAction.Types.EnterPasswordInfo.Oidc(action.RemedyProperties!, oidcProvider.IdToken!);
                    }

                    // The handler is released before validation, so it never outlives the sign-in
                    // it served.
                    await CleanUpProviderHandlerAsync().ConfigureAwait(false);

                    // A provider that is neither SAML nor OIDC leaves the info null, and nothing
                    // is validated.
                    if (enterPasswordInfo == null)
                    {
                        return;
                    }
                    // Passing true here re-shows the prompt in the processing state while
                    // validation runs.
                    await Logic.RequestNewInputAsync(action, true).ConfigureAwait(false);
                    await ValidateEnterPasswordAsync(action, enterPasswordInfo).ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
        }
        catch (ErrorMessageException e)
        {
            // This fires when the renewal call throws an ErrorMessageException; its error message
            // is shown to the user.
            Log.Warn($"SAML token renewal failed '{e.Message}'");
            action.ErrorMessage = e.ErrorMessage;
        }

        // Runs after every renewal call, successful or not, so the prompt is refreshed and shows
        // any error set above.
        await Logic.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    private async Task HandleEnterPasswordCredentialResultAsync(EnterPasswordCredentialsAction credentialsAction)
    {
        // RemedyProperties and Password are asserted non-null; the prompt must have filled them
        // before it was submitted.
        var enterPasswordInfo = UserAction.Types.EnterPasswordInfo.Credentials(credentialsAction.RemedyProperties!, credentialsAction.Password!);
        await ValidateEnterPasswordAsync(credentialsAction, enterPasswordInfo).ConfigureAwait(false);
    }

    private async Task HandleEnterPasswordCertificateResultAsync(EnterPasswordCertificateAction certificationAction)
    {
        try
        {
            // The signing function is called here, inside the try, so its cryptographic failures
            // reach the catches below instead of escaping to the caller.
            var enterPasswordInfo = UserAction.Types.EnterPasswordInfo.Certificate(certificationAction.RemedyProperties!, certificationAction.CreateSignedDataFunction());
            await ValidateEnterPasswordAsync(certificationAction, enterPasswordInfo).ConfigureAwait(false);
        }
        catch (CryptographicCachedPinException e)
        {
            // PIN failures are caught first so they get the dedicated invalid-PIN message; any
            // other CryptographicException shows its own text instead.
            Log.Info($"Failed to authenticate using PIN with reason '{e.Message}'");
            certificationAction.ErrorMessage = new Ui.Types.ErrorMessage(DisplayMessages.InvalidCertificatePinError);
            await Logic.RequestNewInputAsync(certificationAction).ConfigureAwait(false);
        }
        catch (CryptographicException e)
        {
            certificationAction.ErrorMessage = new Ui.Types.ErrorMessage(e.Message);
            await Logic.RequestNewInputAsync(certificationAction).ConfigureAwait(false);
        }
    }

    private async Task HandleEnterPasswordCertificatePinResultAsync(EnterPasswordCertificatePinAction certificationAction)
    {
        try
        {
            // Same flow as the certificate path above, but the user's entered PIN is given to the
            // signing function.
            var enterPasswordInfo = UserAction.Types.EnterPasswordInfo.Certificate(certificationAction.RemedyProperties!, certificationAction.CreateSignedDataFunction(certificationAction.Pin));
            await ValidateEnterPasswordAsync(certificationAction, enterPasswordInfo).ConfigureAwait(false);
        }
        catch (CryptographicCachedPinException e)
        {
            Log.Info($"Failed to authenticate using PIN with reason '{e.Message}'");
            certificationAction.ErrorMessage = new Ui.Types.ErrorMessage(DisplayMessages.InvalidCertificatePinError);
            await Logic.RequestNewInputAsync(certificationAction).ConfigureAwait(false);
        }
        catch (CryptographicException e)
        {
            certificationAction.ErrorMessage = new Ui.Types.ErrorMessage(e.Message);
            await Logic.RequestNewInputAsync(certificationAction).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The common tail of every result path. Logic returns whether the info was accepted and, if it
    /// was not, the error to display.
    /// </summary>
    private async Task ValidateEnterPasswordAsync(IUserAction enterPasswordAction, UserAction.Types.EnterPasswordInfo enterPasswordInfo)
    {
        var (validated, errorMessage) = await Logic.ValidateEnterPasswordAsync(enterPasswordInfo).ConfigureAwait(false);
        if (validated)
        {
            await ShowSuccessfulFeedbackAsync(enterPasswordAction).ConfigureAwait(false);
        }
        else
        {
            enterPasswordAction.ErrorMessage = errorMessage;
            await Logic.RequestNewInputAsync(enterPasswordAction).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each check is a separate if, so a submitted action is handled by every branch whose type it
    /// matches.
    /// </summary>
    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is EnterPasswordCredentialsAction credentialsAction)
        {
            await HandleEnterPasswordCredentialResultAsync(credentialsAction).ConfigureAwait(false);
        }
        if (action is EnterPasswordExternalAction externalAction)
        {
            await HandleEnterPasswordExternalResultAsync(externalAction).ConfigureAwait(false);
        }
        if (action is EnterPasswordCertificateAction certificateAction)
        {
            await HandleEnterPasswordCertificateResultAsync(certificateAction).ConfigureAwait(false);
        }
        if (action is EnterPasswordCertificatePinAction certificatePinAction)
        {
            await HandleEnterPasswordCertificatePinResultAsync(certificatePinAction).ConfigureAwait(false);
        }
    }
}
