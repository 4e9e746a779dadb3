/*
 * Routes remedy consumables and queued user actions through a fixed list of handlers. It also
 * forwards OTP, password and provider requests to the remedy action handler, using the identity
 * provider it was built with. ConsumeAsync passes each consumable to every handler in list order,
 * one handler call at a time under a semaphore. EnqueueAction adds actions to a queue;
 * ProcessAsync takes one off, clears its error and lets every handler process it. The action
 * center object is also the lock for the single end listener. Token updates trigger the message of
 * the day until DisposeAsync unsubscribes.
 */
using System.Diagnostics.CodeAnalysis;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Action = Shared.Client.Logic.Components.Ui.Action;
using System.Linq;
using Shared.Debug;
using Shared.Extensions;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Responsible for the logic that results in <see cref="IUserActionInteractionProvider"/> being created, and lifecycle obligations.
/// </summary>
public class UserActionLifeCycleLogic : IRemedyConsumer, IUserActionInteractionProvider, IAsyncDisposable
{
    /// <summary>
    /// Besides talking to the UI, this object is the monitor for every lock statement in the class,
    /// guarding the end listener and action lookups.
    /// </summary>
    private readonly IActionCenter _actionCenter;

    private readonly IdentityProvider _identityProvider;

    private readonly IRemedyActionHandler _remedyActionHandler;

    /// <summary>
    /// Actions waiting for ProcessAsync, taken first in, first out, with one action handled per
    /// ProcessAsync call.
    /// </summary>
    private readonly Queue<IUserAction> _actionProcessingQueue;

    /// <summary>
    /// The order of this list is the order in which each consumable and each processed action
    /// reaches the handlers.
    /// </summary>
    private readonly List<UserActionLifeCycleHandler> _handlers;

    private readonly ProviderHandlerFactory _providerHandlerFactory;

    private readonly RenewTokenHandler _renewTokenHandler;

    private readonly PasswordRemedyHandler _passwordRemedyHandler;

    private readonly ITokenProvider _tokenProvider;

    private readonly ControllerUrl _loginDataControllerUrl;

    public Fido2Handler Fido2Handler { get; }

    /// <summary>
    /// Lets only one handler ConsumeAsync call run at a time across all concurrent ConsumeAsync
    /// callers. It is released between handlers, so two consumables can interleave handler by
    /// handler.
    /// </summary>
    private readonly SemaphoreSlim _consumeLock = new(1, 1);

    /// <summary>
    /// The listener told when the current user interaction finishes. At most one is held, and each
    /// Create…InteractionAsync call replaces it.
    /// </summary>
    private IUserActionEndListener? _userActionEndListener;

    /// <summary>
    /// Initializes a <see cref="UserActionLifeCycleLogic"/>
    /// </summary>
    /// <param name="identityProvider">The provider that is applicable depending on the trigger.</param>
    /// <param name="actionCenter">Communicate with the UI.</param>
    /// <param name="remedyActionHandler">Handler for receiving remedy responses from the controller.</param>
    /// <param name="deviceClaimsHandler">Logic for attaining device claims.</param>
    /// <param name="providerHandlerFactory">Creates a provider handler.</param>
    /// <param name="fido2Handler">The FIDO2 handler for Windows/macOS</param>
    /// <param name="tokenProvider">The token provider.</param>
    /// <param name="settingsManager">Settings for things like MOTD.</param>
    /// <param name="loginDataControllerUrl">Used to determine which controller the data came from.</param>
    #nullable disable warnings
    public UserActionLifeCycleLogic(IdentityProvider identityProvider, IActionCenter actionCenter,
        IRemedyActionHandler remedyActionHandler, IDeviceClaimsHandler deviceClaimsHandler,
        ProviderHandlerFactory providerHandlerFactory, Fido2Handler fido2Handler, ITokenProvider tokenProvider, 
        ISettingsManager settingsManager, ControllerUrl loginDataControllerUrl)
    {
        _identityProvider = identityProvider;
        _remedyActionHandler = remedyActionHandler;
        _actionCenter = actionCenter;
        _actionProcessingQueue = new Queue<IUserAction>();
        _providerHandlerFactory = providerHandlerFactory;
        Fido2Handler = fido2Handler;
        _tokenProvider = tokenProvider;
        _loginDataControllerUrl = loginDataControllerUrl;
        // Subscribed here and removed in DisposeAsync. Without the removal, the token provider's
        // event would keep this instance reachable and keep calling it.
        _tokenProvider.OnEntitlementTokensUpdated += OnEntitlementTokenUpdatedAsync;

        var otpHandlingLogic = new OtpRemedyHandler(this);
        var displayMessageLogic = new DisplayMessageRemedyHandler(this);
        var reasonLogic = new ReasonRemedyHandler(this, deviceClaimsHandler);
        // The password and renew-token handlers are kept in fields because DisposeAsync cleans up
        // their provider handlers and TokenRenewalResultAsync forwards to the renew-token handler.
        _passwordRemedyHandler = new PasswordRemedyHandler(this);
        _renewTokenHandler = new RenewTokenHandler(this);
        var mfaRenewalHandler = new MfaRenewalHandler(this);
        var passwordWarningLogic = new PasswordWarningRemedyHandler(this);
        var motdHandler = new MotdHandler(this, settingsManager);
        var unsupportedShortcutHandler = new UnsupportedShortcutHandler(this);
        var profileConfigurationUpdateHandler = new ProfileConfigurationUpdateHandler(this);
        _handlers =
        [
            // Main handlers
            otpHandlingLogic,
            displayMessageLogic,
            reasonLogic,
            _passwordRemedyHandler,
            _renewTokenHandler,
            mfaRenewalHandler,
            passwordWarningLogic,

            // Consumable handlers
            motdHandler,
            unsupportedShortcutHandler,
            profileConfigurationUpdateHandler
        ];
    }
    #nullable restore warnings

    private async Task OnEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
    {
        var host = _loginDataControllerUrl.Url?.Host;
        // Without a controller host the MOTD consumable can't be built, so the update is dropped
        // after logging.
        if (string.IsNullOrEmpty(host))
        {
            Log.Info("Unable to consume MOTD consumable with null host.");
            return;
        }

        // Only show the MOTD if there is one, we don't want to dismiss anything,
        // although it should say "hey this user doesn't have a MOTD anymore" in the future.
        if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
        {
            await ConsumeAsync(new MotdConsumable(host, authorizationData.MessageOfTheDay));
        }
    }

    /// <inheritdoc />
    public async Task CreateUserInteractionAsync(IConsumable userActionConsumable, IUserActionEndListener userActionListener,
        ConsumableProperties props)
    {
        // The consumable is fully handled before the listener is swapped in, so the previous
        // interaction's listener is still the current one while the handlers run.
        await ConsumeAsync(userActionConsumable, props);

        lock (_actionCenter) // Do not add to actionCenter until after the remedy has been processed.
        {
            TryRemoveExisting();
            _userActionEndListener = userActionListener;
        }
    }

    public async Task CreateMultipleUserInteractionsAsync(IEnumerable<IConsumable> userActionConsumables,
        IUserActionEndListener userActionListener,
        ConsumableProperties props)
    {
        foreach (var userActionConsumable in userActionConsumables)
        {
            await ConsumeAsync(userActionConsumable, props);
            // Only the first consumable can show the fullscreen loading. For example, with three
            // consumables and ShowFullscreen true, the first sees true and the next two see false.
            // The caller's props object is changed, so it stays false after the call.
            if (props.ShowFullscreen)
            {
                // Possibility worsens duplicate triggering or displaying of fullscreen loading (ex: deviceClaim + reason),
                // but removes it for consecutive explicit queries like trusted networks.
                // Intent is that it is okay to show fullscreen loading when a query is first triggered, but afterwards,
                // it may be a cascading event due to the user supplying the query.
                props.ShowFullscreen = false;
            }
        }

        lock (_actionCenter) // Do not add to actionCenter until after the remedy has been processed.
        {
            TryRemoveExisting();
            _userActionEndListener = userActionListener;
        }
    }

    /// <summary>
    /// Drops the listener without notifying it, unlike FinishUserActionListener.
    /// </summary>
    public void TryRemoveExisting()
    {
        lock (_actionCenter)
        {
            _userActionEndListener = null;
        }
    }

    public void FinishUserActionListener()
    {
        lock (_actionCenter)
        {
            // The listener is notified and cleared under the same lock, so it is called at most
            // once even if two threads finish at the same moment.
            _userActionEndListener?.UserActionFinished();
            _userActionEndListener = null;
        }
    }

    /// <inheritdoc />
    public async Task ConsumeAsync(List<IConsumable> consumables, ConsumableProperties? props = null)
    {
        // Loops over a copy so the list can change while handlers are awaited. The caller's list
        // is emptied afterwards, so a later call with the same list won't consume these items
        // again.
        foreach (var consumable in consumables.ToArray())
        {
            await ConsumeAsync(consumable, props);
        }

        consumables.Clear();
    }

    /// <inheritdoc />
    #nullable disable warnings
    public async Task ConsumeAsync(IConsumable action)
    {
        // Passes null properties while nullable warnings are off, so the handlers receive a null
        // props argument on this path.
        await ConsumeAsync(action, null);
    }
    #nullable restore warnings

    /// <inheritdoc />
    public async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        // Every handler sees every consumable, in list order. A handler that throws ends the loop,
        // and the finally block still releases the semaphore first.
        foreach (var handler in _handlers)
        {
            await _consumeLock.WaitAsync();
            try
            {
                await handler.ConsumeAsync(action, props);
            }
            finally
            {
                _consumeLock.Release();
            }
        }
    }

    /// <inheritdoc />
    public async Task ProcessAsync()
    {
        // An empty queue makes this a no-op. Each call handles at most one action, so draining the
        // queue takes one call per queued action.
        if (_actionProcessingQueue.Count <= 0)
        {
            return;
        }

        var action = _actionProcessingQueue.Dequeue();

        Log.Debug($"{_actionProcessingQueue.Count} items left in processing queue.");

        // The action's error message is cleared and the UI is asked to redraw before the handlers
        // run, so a stale error isn't shown while the action is processed.
        await RemoveErrorAsync(action).ConfigureAwait(false);

        Log.Debug($"Processing '{action.PrintClassName()}'");
        foreach (var handler in _handlers)
        {
            await handler.ProcessAsync(action);
        }
    }

    private async Task RemoveErrorAsync(IAction action)
    {
        action.RemoveErrorMessage();
        await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public bool GetActionWithLock(string id, [NotNullWhen(true)] out IUserAction? existingUserAction)
    {
        lock (_actionCenter)
        {
            existingUserAction = _actionCenter.GetUserActionFromId(id);
            return existingUserAction != null;
        }
    }

    /// <inheritdoc />
    public void EnqueueAction(IUserAction action)
    {
        _actionProcessingQueue.Enqueue(action);
    }

    /// <inheritdoc />
    public async Task RequestNewInputAsync(IAction action, bool processing = false)
    {
        // Only an IUserAction has a Processing flag. For any other action the processing argument
        // is ignored and the UI is just asked to redraw.
        if (action is IUserAction userAction)
        {
            userAction.Processing = processing;
        }

        await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task RemoveRequestAsync(IAction action)
    {
        await _actionCenter.RemoveRequestAsync(action).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task RemoveRequestsAsync(Type type)
    {
        // Matches on the exact runtime type, so instances of subclasses of the given type are not
        // removed.
        var existingActions = _actionCenter.GetPendingConsumerActions();

        if (existingActions == null)
        {
            Log.Info("No pending consumer actions.");
            return;
        }

        // Remove these actions if already displayed.
        foreach (var consumerAction in (existingActions.Where(action => action.GetType() == type)))
        {
            await _actionCenter.RemoveRequestAsync(consumerAction).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool isRemedy)
    {
        return _providerHandlerFactory.CreateProviderHandler(provider, isRemedy);
    }

    public async Task<ProviderHandler?> CreateProviderHandlerAsync(Guid providerId)
    {
        #nullable disable warnings
        IdentityProvider provider = null;
        #nullable restore warnings
        // Guid.Empty selects the provider this instance authenticated with. Any other id is looked
        // up through the remedy action handler.
        if (providerId != Guid.Empty)
        {
            var providerAttributes = await _remedyActionHandler.FetchIdentityProviderByIdAsync(providerId).ConfigureAwait(false);

            if (providerAttributes != null)
            {
                provider = IdentityProvider.CreateDefaultProviderFromContract(providerAttributes);
                // Two providers count as the same when both Name and Type match; the id is not
                // compared.
                if (provider.Name == _identityProvider.Name && provider.Type == _identityProvider.Type)
                {
                    // If it's the same provider as we used for authentication (e.g. Active Directory on PKI) then we need to use the same provider handler instead of creating a new one.
                    provider = _identityProvider;
                }
            }
        }
        else
        {
            provider = _identityProvider;
        }

        // Reached when a non-empty id returns no provider attributes. The caller gets null instead
        // of an exception.
        if (provider == null)
        {
            Log.Error($"Unable to retrieve identity provider with providerId: {providerId}");
            return null;
        }

        // Always created with isRemedy set to true, unlike CreateProviderHandler, which lets the
        // caller choose.
        return _providerHandlerFactory.CreateProviderHandler(provider, true);
    }

    #nullable enable warnings

    /// <inheritdoc />
    public async Task ValidateOtpAsync(OtpRequestInformation otpInfo, Func<bool> isCanceled)
    {
        // All OTP calls pass the identity provider this instance was built with, not a provider
        // looked up by remedy id.
        await _remedyActionHandler.ValidateOtpAsync(_identityProvider, otpInfo, isCanceled);
    }

    /// <inheritdoc />
    public void ResetConnection()
    {
        _remedyActionHandler.ResetConnection();
    }

    /// <inheritdoc />
    public Task<(bool success, IOtpSeed? seed)> InitializeOtpSeedAsync(Guid providerId)
    {
        return _remedyActionHandler.InitializeOtpSeedAsync(_identityProvider, providerId);
    }

    #nullable restore warnings

    /// <inheritdoc />
    public Task<(bool success, ErrorMessage? errorMessage)> ValidateEnterPasswordAsync(EnterPasswordInfo enterPasswordInfo)
    {
        return _remedyActionHandler.ValidateEnterPasswordAsync(enterPasswordInfo);
    }

    /// <inheritdoc />
    public Task TokenRenewalResultAsync(ErrorMessage errorMessage)
    {
        return _renewTokenHandler.TokenRenewalResultAsync(errorMessage);
    }

    #nullable enable warnings

    /// <inheritdoc />
    public async Task<(bool success, IOtpSeed? seed)> InitializeOnBoardingOtpSeedAsync()
    {
        IOtpSeed? seed;
        try
        {
            seed = await _remedyActionHandler.InitializeOnBoardingOtpSeedAsync(_identityProvider).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            // An ErrorMessageException becomes a (false, null) result with a logged warning. Any
            // other exception propagates to the caller.
            seed = null;
            Log.Warn($"Failed to initialize MFA. Reason: {e.ErrorMessage.Message}");
            return (false, seed);
        }

        // Success can still come with a null seed if the remedy action handler returned none.
        return (true, seed);
    }

    #nullable restore warnings

    /// <inheritdoc />
    public async Task<PostAuthenticationResponse?> ValidateOnBoardingOtpAsync(IOtpSeed seed, string otp,
        Func<bool> isCanceled)
    {
        return await _remedyActionHandler.ValidateOnBoardingOtpAsync(_identityProvider, seed, otp, isCanceled)
            .ConfigureAwait(false);
    }
    
    public async ValueTask DisposeAsync()
    {
        // Renew-token cleanup is synchronous. The password handler's cleanup is awaited before the
        // token event is detached.
        _renewTokenHandler.CleanUpProviderHandler();
        await _passwordRemedyHandler.CleanUpProviderHandlerAsync().ConfigureAwait(false);
        _tokenProvider.OnEntitlementTokensUpdated -= OnEntitlementTokenUpdatedAsync;
    }
}
