/*
 * Runs the PLAP login by reacting to the login actions that the status provider publishes and
 * reporting progress as a LoginContract. The constructor subscribes to pending-action updates and
 * setup results. Each update stores the first login action and then does one of four things:
 * records its error, keeps it as an onboarding action, leaves it for credentials, or answers it
 * automatically. Callers call InitializeAsync to reset and obtain an action that is ready for
 * credentials, then poll IsInitialized. LoginAsync then stores the credentials and renews the
 * configuration, which resubmits the stored action. GetPlapLoginContract builds the status from
 * the shared fields _lastError, _onboardingAction and _onboarding.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Exceptions;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Action = Shared.Client.Logic.Components.Ui.Action;

namespace Stratus.WindowsClient.Plap.RpcService;

public class PlapLoginHandler : ServiceConfigHandler, IDisposable
{
    /// <summary>
    /// Set from setup results, action errors and unsupported providers, and cleared by CleanState.
    /// Its message becomes LoginContract.Error.
    /// </summary>
    private ServiceError<ErrorCode> _lastError;
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configurationManager;
    /// <summary>
    /// Set only by Dispose, and read only by HandleLoginActionAsync. The event subscriptions stay
    /// in place.
    /// </summary>
    private bool _stopRunning;
    /// <summary>
    /// True after OnboardAsync submits a pin, so that GetPlapLoginContract stops showing the
    /// onboarding screen. CleanState resets it.
    /// </summary>
    private bool _onboarding;

    /// <summary>
    /// The last non-null action delivered by ConsumerActionsUpdatedAsync. InitializeAsync sets it
    /// to null when it requests a logout.
    /// </summary>
    private ILoginAction _loginAction;
    private OnBoardingOtpAction _onboardingAction;

    protected override string GetError()
    {
        return SetupError;
    }

    public override bool Suspended => false;

    private string SetupError { get; set; }

    public enum InitializeStatusCode
    {
        Initializing,
        Initialized,
        AlreadyLoggedIn,
        OtherUserLoggedIn
    }

    /// <summary>
    /// Queries the provider on every access, and returns null when there are no actions or none of
    /// them is a login action.
    /// </summary>
    private ILoginAction PendingLoginAction
    {
        get
        {
            var actions = _statusProvider.GetPendingConsumerActions();
            return actions?.FindFirstLoginAction();
        }
    }

    public PlapLoginHandler(StatusProvider statusProvider, IConfiguratorManager configurationManager) : base(
        statusProvider)
    {
        _statusProvider = statusProvider;
        _configurationManager = configurationManager;
        // Both handlers stay subscribed for the life of the provider, because this class never
        // removes them.
        statusProvider.OnPendingConsumerActionsUpdatedAsync += ConsumerActionsUpdatedAsync;
        statusProvider.SetupLogic.OnInitializeSetupResult += HandleInitializeSetupResult;
    }

    public void Dispose()
    {
        _stopRunning = true;
    }

    private enum ErrorCode
    {
        Success,
        Generic,
        Onboarding
    }

    private enum LoginState
    {
        Stopped,
        Waiting,
        Success,
        OnboardingRequired,
        Error,
        ErrorOnboarding
    }

    private void CleanState()
    {
        _statusProvider.CleanState();
        _statusProvider.ProfilesControlledByAdminCollectives = new List<string>();
        SetupError = null;
        _lastError = null;
        _onboarding = false;
    }

    /// <summary>
    /// A null or empty message is ignored, so a successful setup leaves any earlier error in place
    /// until CleanState runs.
    /// </summary>
    private void HandleInitializeSetupResult(string errorMessage)
    {
        if (string.IsNullOrEmpty(errorMessage))
        {
            return;
        }

        _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, errorMessage);
        SetupError = errorMessage;
    }

    private async Task SetConfigRenewedAsync()
    {
        // CleanState runs before setup retrieval, so an old error cannot survive into the new
        // attempt.
        CleanState();

        // clear profiles while waiting for configuration to be provided by evsatix sdp
        _statusProvider.ClearProfiles();
        // Get config
        _statusProvider.SetupLogic.RetrieveSetupAsync();

        // Prefers the stored action, and falls back to the provider's current pending action.
        var tempAction = _loginAction ?? PendingLoginAction;
        if (tempAction is null)
        {
            // With no action, a logged-in service is logged out. Otherwise
            // ConsumerActionsUpdatedAsync has to deliver an action later.
            if (_statusProvider.ConnectionStatus.IsLoggedIn())
            {
                Log.Debug("No action exists and service is connected, logout!");
                RequestLogout();
            }
            else
            {
                Log.Warn("No action exists, wait for service to respond with new");
            }

            return;
        }

        await tempAction.SubmitWithLinksAsync(true).ConfigureAwait(false);
    }

    public override async Task ReloadAsync()
    {
        Log.Info("Reloading configuration.");
        await SetConfigRenewedAsync().ConfigureAwait(false);
    }


    /// <summary>
    /// True only for an idle action that can take a username and password.
    /// </summary>
    private static bool IsActionReadyForCredentials(ILoginAction loginAction)
    {
        // Check that action is set and is not authenticating.
        return loginAction is not null && !loginAction.Authenticating &&
               loginAction is IAuthenticationsAction;
    }

    /// <summary>
    /// The checks run in order: the same user already logged in gives AlreadyLoggedIn, and any
    /// other active session gives OtherUserLoggedIn. An idle action ready for credentials gives
    /// Initialized. Otherwise stored credentials are removed, and the service is either logged out
    /// or reloaded, and Initializing tells the caller to poll IsInitialized.
    /// </summary>
    public async Task<InitializeStatusCode> InitializeAsync(string username, string domain, string loggedInPlapUser,
        bool userActiveSession)
    {
        // Checked before userActiveSession, so an active session of the requested user still
        // yields AlreadyLoggedIn.
        if (CheckUserAlreadyLoggedIn(username, domain, loggedInPlapUser))
        {
            Log.Info("Requested user is already logged in.");
            return InitializeStatusCode.AlreadyLoggedIn;
        }

        if (userActiveSession)
        {
            Log.Info("There is another user logged in already.");
            return InitializeStatusCode.OtherUserLoggedIn;
        }

        // Cleared here so that GetPlapLoginContract does not show an onboarding screen left over
        // from an earlier attempt.
        _onboardingAction = null;
        CleanState();
        if (IsActionReadyForCredentials(_loginAction))
        {
            Log.Debug("LoginAction is in good state.");
            // There is one action and is ready for username/password.
            return InitializeStatusCode.Initialized;
        }

        await _configurationManager.RemoveCredentialsAsync().ConfigureAwait(false);
        // True only when the service was not disconnected. The action is then dropped so that a
        // fresh one must arrive after the logout.
        if (RequestLogout())
        {
            Log.Warn("Service is connected but not from the requested user.");
            _loginAction = null;
        }
        else
        {
            Log.Info("Reloading service to get a login action.");
            await ReloadAsync().ConfigureAwait(false);
        }

        return InitializeStatusCode.Initializing;
    }

    /// <summary>
    /// Both conditions are needed. For example, an action that is ready while the service is still
    /// connected still reports Initializing.
    /// </summary>
    public InitializeStatusCode IsInitialized()
    {
        return _statusProvider.ConnectionStatus.IsDisconnected() && IsActionReadyForCredentials(_loginAction)
            ? InitializeStatusCode.Initialized
            : InitializeStatusCode.Initializing;
    }

    private bool CheckUserAlreadyLoggedIn(string username, string domain, string loggedInPlapUser)
    {
        var requestedUser = WindowsClient.WindowsUtils.WindowsUser.CreateUserString(username, domain);
        // Requires the service to be logged in and compares the names case-insensitively under the
        // current culture.
        if (_statusProvider.ConnectionStatus.IsLoggedIn() &&
            string.Equals(requestedUser, loggedInPlapUser, StringComparison.CurrentCultureIgnoreCase))
        {
            Log.Info($"Service is already logged in for user '{requestedUser}', no need to reinitialize.");
            return true;
        }

        return false;
    }

    public async Task<bool> LoginAsync(Credentials credentials)
    {
        Log.Debug($"Doing login with '{credentials?.Username}'");
        // Login is refused unless a stored action exists, is not authenticating and implements
        // IAuthenticationsAction.
        if (!IsActionReadyForCredentials(_loginAction))
        {
            Log.Warn("Can't login, no action exists.");
            return false;
        }

        Log.Info($"Request to login for user '{credentials.Username}'");
        // Stored through the configuration manager before SetConfigRenewedAsync resubmits the
        // stored login action.
        await _configurationManager.StoreCredentialsAsync(credentials).ConfigureAwait(false);
        await SetConfigRenewedAsync().ConfigureAwait(false);
        return true;
    }

    public bool RequestLogout()
    {
        // Returns false when the service is already disconnected, and true after asking the
        // provider to log out.
        if (_statusProvider.ConnectionStatus.IsDisconnected())
        {
            return false;
        }

        Log.Info("Logging out PLAP service.");
        _statusProvider.Logout(true);
        return true;
    }

    protected override string GetConnectionStatus()
    {
        // Two statuses map to fixed texts, and every other status is reported by its enum name.
        return _statusProvider.ConnectionStatus switch
        {
            ConnectionStatus.LoggedIn => "Connected to 0 gateways.",
            ConnectionStatus.PendingConnect => "Connected to some gateways but not all.",
            _ => _statusProvider.ConnectionStatus.ToString()
        };
    }

    public LoginContract GetPlapLoginContract()
    {
        // The onboarding contract is used only when there is a non-push onboarding action and no
        // pin has been submitted since the last CleanState. Push actions fall through to the
        // normal status.
        var contract = _onboardingAction is
        {
            Push: false
        } && !_onboarding
            ? GetOnboardingLoginContract()
            : GetLoginContract();

        Log.Debug($"Current login status '{contract.Status}'");
        // Applies to both contract kinds and appends a period, so "Unsupported provider" becomes
        // "Unsupported provider.". It is null when there is no error.
        contract.Error = _lastError?.ErrorMessage is null ? null : $"{_lastError?.ErrorMessage}.";

        return contract;
    }

    private LoginContract GetOnboardingLoginContract()
    {
        Log.Debug("OnboardingAction found");
        var contract = new LoginContract
        {
            Status = LoginState.OnboardingRequired.ToString(),
            OnboardingSecret = _onboardingAction?.Secret,
            OnboardingMessage = _onboardingAction?.Message
        };

        // The image is added only for a non-empty barcode, converted by the Graphics helper.
        if (!string.IsNullOrEmpty(_onboardingAction?.Barcode))
        {
            contract.OnboardingImage = WindowsClient.Utility.Graphics.ConvertToBitmap(_onboardingAction.Barcode);
        }

        return contract;
    }

    private LoginContract GetLoginContract()
    {
        // With no error and no Connected state, Waiting is reported.
        var status = LoginState.Waiting;
        var waitSeconds = "";

        // Connected takes priority over any recorded error. Otherwise an Onboarding error gives
        // ErrorOnboarding, and a Generic error gives Error.
        if (_statusProvider.ConnectionStatus == ConnectionStatus.Connected)
        {
            Log.Debug("Service is connected");
            status = LoginState.Success;
        }
        else
        {
            switch (_lastError?.ErrorType)
            {
                case ErrorCode.Onboarding:
                    Log.Info(
                        $"PLAP tried logging in using unsupported on-boarding '{_lastError.ErrorMessage}'");
                    status = LoginState.ErrorOnboarding;

                    break;
                case ErrorCode.Generic:
                    Log.Info($"There are errors '{_lastError.ErrorMessage}'.");
                    status = LoginState.Error;

                    break;
            }
        }

        return new LoginContract
        {
            Status = status.ToString(),
            WaitingMessage = waitSeconds,
        };
    }

    public async Task<bool> OnboardAsync(string pin)
    {
        // Without a stored onboarding action, no pin can be submitted and false is returned.
        if (_onboardingAction == null)
        {
            return false;
        }

        Log.Info("Submitting onboarding pin.");
        CleanState();
        // Set after CleanState, because CleanState resets this flag to false.
        _onboarding = true;
        _onboardingAction.Otp = pin;
        await _onboardingAction.SubmitAsync().ConfigureAwait(false);

        return true;
    }

    private async Task ConsumerActionsUpdatedAsync()
    {
        var loginAction = PendingLoginAction;
        // A null action leaves the previously stored _loginAction unchanged.
        if (loginAction is null)
        {
            return;
        }

        Log.Debug($"Stored a loginaction '{loginAction.GetType()}' for PLAP service");
        _loginAction = loginAction;
        await HandleLoginActionAsync(loginAction).ConfigureAwait(false);
    }

    /// <summary>
    /// The checks run in order: an authenticating action or a disposed handler is ignored. Errors
    /// are recorded as Generic, and an onboarding action is kept for the UI. An action ready for
    /// credentials waits for LoginAsync, and any other action is answered automatically.
    /// </summary>
    private async Task HandleLoginActionAsync(ILoginAction loginAction)
    {
        if (loginAction.Authenticating || _stopRunning)
        {
            Log.Trace("Service is authenticating or should be disposed");
            return;
        }

        if (loginAction.ErrorMessage?.HasError() == true)
        {
            Log.Trace("Login action contained errors");
            // The action's error message is joined with spaces into a single Generic error.
            _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic,
                string.Join(" ", loginAction.ErrorMessage));
            return;
        }

        if (loginAction is OnBoardingOtpAction onBoardingAction)
        {
            Log.Debug("Got onboarding action");
            _onboardingAction = onBoardingAction;
            return;
        }

        if (IsActionReadyForCredentials(loginAction))
        {
            Log.Debug("Got authentication action");
            return;
        }

        await RespondToActionAsync(loginAction).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the two unsupported-provider exceptions are caught. Each records an error for
    /// GetPlapLoginContract and cancels the action, and any other exception reaches the event's
    /// caller.
    /// </summary>
    private async Task RespondToActionAsync(ILoginAction loginAction)
    {
        Log.Debug("Responding to action.");
        try
        {
            await loginAction.PlapResponseAsync(_configurationManager).ConfigureAwait(false);
        }
        catch (OnboardingProviderNotSupportedException)
        {
            Log.Warn("On-boarding with two-factor authentication not supported in PLAP.");
            // The Onboarding error type makes GetLoginContract report ErrorOnboarding rather than
            // Error.
            _lastError = new ServiceError<ErrorCode>(ErrorCode.Onboarding, "On-boarding not supported");
            // Cancel message to service.
            await loginAction.CancelAsync().ConfigureAwait(false);
        }
        catch (ProviderNotSupportedException)
        {
            Log.Warn("Unsupported provider selected.");
            _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, "Unsupported provider");
            // Cancel message to service.
            await loginAction.CancelAsync().ConfigureAwait(false);
        }
    }
}
