/*
 * Base class for login handlers that reach a controller through IControllerLoginApi. It
 * initializes the controller connection on demand from the URL and identity provider name in
 * LoginData, then performs the login or fetches provider details. A semaphore serializes
 * initialization and disposal, so concurrent calls set the controller up once and disposal waits
 * for any initialization in progress. Login errors are translated: I/O failures become an
 * IOErrorMessageException with a connection message, and onboarding OTP exceptions copy their
 * message and username into LoginData before propagating.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Login.Handler;

public abstract class
        ConnectLoginHandler<T>(
            IActionCenter actionCenter, 
            AppSettings appSettings, 
            IControllerLoginApi loginApi, 
            LoginData loginData,
            SigninTelemetryScope signinTelemetry,
            AuthenticationDisplayMessages displayMessages)
    : LoginHandler<T>(actionCenter, loginData, signinTelemetry)
    where T : class, ILoginAction, new()
{
    protected readonly AppSettings AppSettings = appSettings;
    protected readonly IControllerLoginApi LoginApi = loginApi;
    protected readonly LoginData LoginData = loginData;
    
    private readonly AuthenticationDisplayMessages _displayMessages = displayMessages;

    /// <summary>
    /// This constructor supplies a default AuthenticationDisplayMessages for handlers that do not
    /// pass their own.
    /// </summary>
    protected ConnectLoginHandler(
        IActionCenter actionCenter, 
        AppSettings appSettings, 
        IControllerLoginApi loginApi, 
        LoginData loginData, 
        SigninTelemetryScope signinTelemetry)
        : this(actionCenter, appSettings, loginApi, loginData, signinTelemetry, new AuthenticationDisplayMessages())
    {
    }

    /// <summary>
    /// Initialization and login share one try block, so an IOException from either step becomes the
    /// connection message that callers show to the user.
    /// </summary>
    protected async Task LoginAsync()
    {
        try
        {
            await InitializeAsync(LoginData).ConfigureAwait(false);
            await LoginApi.LoginAsync(LoginData, _displayMessages).ConfigureAwait(false);
        }
        catch (OnBoardingOtpException e)
        {
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            LoginData.OnBoardingUsername = e.Username;
            throw;
        }
        catch (IOException)
        {
            throw new IOErrorMessageException(DisplayMessages.CouldNotEstablishConnection);
        }
    }

    /// <summary>
    /// Returns null when the identity provider name is null. In that case InitializeAsync has also
    /// skipped controller setup.
    /// </summary>
    protected async Task<ProviderNameObject?> FetchProviderDetailsAsync()
    {
        await InitializeAsync(LoginData).ConfigureAwait(false);

        var providerName = LoginData.IdentityProvider.Name;
        if (providerName == null)
        {
            Log.Warn("Provider name is null. Cannot get provider details.");
            return null;
        }

        return await LoginApi.GetProviderDetailsAsync(providerName).ConfigureAwait(false);
    }
    
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// The checks run inside the lock, so two callers cannot both see an uninitialized controller
    /// and initialize it twice. A missing provider name skips initialization and only logs, so
    /// later API calls find the controller still uninitialized. No CA fingerprint is passed.
    /// </summary>
    private async Task InitializeAsync(LoginData loginData)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (LoginApi.IsControllerInitialized())
            {
                return;
            }

            if (loginData.IdentityProvider.Name == null)
            {
                Log.Warn("Login data identity provider name is null. Cannot initialize controller.");
                return;
            }

            await LoginApi.InitializeControllerAsync(
                    loginData.ControllerUrl,
                    caFingerprint: null,
                    loginData.IdentityProvider.Name,
                    null)
                .ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Passes straight through to the API. Derived handlers call it after catching
    /// OnBoardingOtpException.
    /// </summary>
    protected Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync() => LoginApi.InitializeOnBoardingOtpSeedAsync();

    /// <summary>
    /// Disposal takes the same lock, so base cleanup cannot run while InitializeAsync is inside its
    /// critical section.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await base.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }
}
