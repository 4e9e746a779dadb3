/*
 * Runs one token renewal at a time. A renewal consumable creates the provider handler and its
 * reauthentication prompt. Auto-auth providers submit that prompt at once. The consumable's Done
 * callback is kept in _done. ProcessAsync either stores new credentials or a PIN on the provider
 * and calls _done, or starts an external sign-in whose callback calls _done. The renewal outcome
 * arrives later through TokenRenewalResultAsync: success clears all state, and an error re-shows
 * the prompt.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Extensions;
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class RenewTokenHandler : UserActionLifeCycleHandler
{
    private ProviderHandler? _providerHandler;
    /// <summary>
    /// The callback from the renewal consumable; it is invoked when new secrets are available for
    /// the renewal to continue.
    /// </summary>
    private Action? _done;
    /// <summary>
    /// The open renewal prompt. While it is non-null, new renewal consumables are ignored.
    /// </summary>
    private RenewUserAction? _renewUserAction;

    public RenewTokenHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties? props)
    {
        if (action is not TokenRenewalConsumable tokenRenewalAction || _renewUserAction != null)
        {
            return;
        }

        _done = tokenRenewalAction.Done;

        // If no handler is created, _done stays set but no prompt is shown and _renewUserAction
        // stays null.
        _providerHandler = await Logic.CreateProviderHandlerAsync(Guid.Empty).ConfigureAwait(false);
        if (_providerHandler == null)
        {
            return;
        }

        // Create reauthentication window
        _renewUserAction = await _providerHandler.CreateRenewActionAsync().ConfigureAwait(false);
        await RequestActionAsync(_renewUserAction, props).ConfigureAwait(false);

        // Auto auth
        if (_providerHandler is IAutoAuth { AutoAuth: true })
        {
            // Auto-auth providers submit the prompt immediately, without waiting for the user.
            await _renewUserAction.SubmitAsync().ConfigureAwait(false);
        }
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is not RenewUserAction)
        {
            return;
        }

        switch (action)
        {
            case RenewCredentialsAction credentialsAction:
                if (_providerHandler?.Provider is CredentialProvider credentialProvider)
                {
                    // Keeps the username already held by the provider and replaces only the
                    // password.
                    credentialProvider.Credentials = new Credentials(credentialProvider.Credentials?.Username, credentialsAction.Password);
                }
                break;
            case RenewCertificatePinAction certificatePinAction:
                if (_providerHandler?.Provider is CertificateIdentityProvider certificateProvider)
                {
                    // The PIN is converted to a SecureString before the provider stores it.
                    certificateProvider.RenewalPin = certificatePinAction.Pin.ToSecureString();
                }
                break;
            case RenewSamlTokenAction or RenewOidcTokenAction:
                await HandleExternalAsync(action).ConfigureAwait(false);
                // External sign-ins call _done from their own callback, so this path returns
                // before the _done call below.
                return;
        }

        _done?.Invoke();
    }

    /// <summary>
    /// Starts external renewal. The callback releases the handler, refreshes the renewal prompt
    /// with the processing flag set (when the prompt still exists), and calls _done. Input for the
    /// action is requested again once the renewal call returns.
    /// </summary>
    private async Task HandleExternalAsync(IUserAction action)
    {
        if (_providerHandler != null)
        {
            await _providerHandler.RenewTokenAsync(async () =>
            {
                // trigger this after the external program has left us with some additional values
                _providerHandler?.CleanUp();

                if (_renewUserAction == null)
                {
                    Log.Info("Renewal user action was cleared before external auth completed; skipping input update.");
                }
                else
                {
                    await Logic.RequestNewInputAsync(_renewUserAction, true).ConfigureAwait(false);
                }

                _done?.Invoke();
            }).ConfigureAwait(false);
        }
        await Logic.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// Receives the final renewal outcome. A null error means success. Any other value keeps the
    /// prompt and state so the user can retry.
    /// </summary>
    public async Task TokenRenewalResultAsync(Ui.Types.ErrorMessage? errorMessage)
    {
        if (_renewUserAction == null)
        {
            return;
        }

        if (errorMessage == null)
        {
            await ShowSuccessfulFeedbackAsync(_renewUserAction).ConfigureAwait(false);

            _renewUserAction = null;
            _done = null;

            CleanUpProviderHandler();
        }
        else
        {
            _renewUserAction.ErrorMessage = errorMessage;
            await Logic.RequestNewInputAsync(_renewUserAction).ConfigureAwait(false);
        }
    }

    public void CleanUpProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }
}
