using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.FIDO2;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Login.Handler.Factory;

/// <summary>
/// Login handler factory.
/// </summary>
public class LoginHandlerFactory
{
    /// <summary>
    /// Provider handler factory.
    /// </summary>
    private readonly ProviderHandlerFactory _providerHandlerFactory;

    /// <summary>
    /// Action center provided.
    /// </summary>
    private readonly IActionCenter _actionCenter;

    /// <summary>
    /// App settings.
    /// </summary>
    private readonly AppSettings _appSettings;

    /// <summary>
    /// Settings Manager.
    /// </summary>
    private readonly ISettingsManager _settingsManager;

    /// <summary>
    /// Secure Storage.
    /// </summary>
    private readonly ISecureStorage _secureStorage;

    /// <summary>
    /// Controller Login API.
    /// </summary>
    private readonly ControllerLoginApi _controllerLoginApi;

    /// <summary>
    /// FIDO2 Handler.
    /// </summary>
    private readonly Fido2Handler _fidoHandler;

    /// <summary>
    /// Optional per-signin telemetry scope. May be null.
    /// </summary>
    private readonly SigninTelemetryScope? _signinTelemetry;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="providerHandlerFactory"></param>
    /// <param name="actionCenter"></param>
    /// <param name="appSettings"></param>
    /// <param name="settingsManager"></param>
    /// <param name="secureStorage"></param>
    /// <param name="controllerLoginApi"></param>
    /// <param name="fido2Handler"></param>
    public LoginHandlerFactory(ProviderHandlerFactory providerHandlerFactory, IActionCenter actionCenter, AppSettings appSettings, ISettingsManager settingsManager, ISecureStorage secureStorage, ControllerLoginApi controllerLoginApi, Fido2Handler fido2Handler, SigninTelemetryScope? signinTelemetry)
    {
        _providerHandlerFactory = providerHandlerFactory;

        _actionCenter = actionCenter;
        _appSettings = appSettings;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _controllerLoginApi = controllerLoginApi;
        _fidoHandler = fido2Handler;
        // Passed on unchanged to every handler created here, so a null scope reaches the handlers
        // as null.
        _signinTelemetry = signinTelemetry;
    }

    /// <summary>
    /// Create the login handler.
    /// </summary>
    /// <returns></returns>
    public ILoginHandler? CreateFromProvider(LoginData loginData)
    {
        // Returns null when the login data has no identity provider, so callers must handle the
        // missing handler.
        return loginData.IdentityProvider?.CreateLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, _providerHandlerFactory, _settingsManager, _secureStorage, loginData, _signinTelemetry);
    }

    /// <summary>
    /// Create the On-boarding OTP login handler.
    /// </summary>
    public async Task<ConnectLoginHandler<OnBoardingOtpAction>> CreateOnBoardingOtpLoginHandlerAsync(LoginData loginData)
    {
        // The checks run in order on the seed's type; push is tested first, and any seed that is
        // neither push nor FIDO2, null included, gets the typed-code handler.
        if (loginData.OnBoardingOtpSeed is PushOtp)
        {
            return new OnboardingOtpPushLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, loginData, _signinTelemetry);
        }

        if (loginData.OnBoardingOtpSeed is FIDO2Otp)
        {
            // The FIDO2 handler is built through an async factory, which is why this method is
            // async even though the other branches return at once.
            return await OnboardingOtpFido2LoginHandler.CreateAsync(_actionCenter, _appSettings, _controllerLoginApi, _fidoHandler, loginData, _signinTelemetry).ConfigureAwait(false);
        }

        return new OnboardingOtpLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, loginData, _signinTelemetry);
    }
}
