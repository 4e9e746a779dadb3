/*
 * Binds a login handler factory, a controller login API, the action center and sign-in telemetry
 * once, then builds a LoginLogic for each LoginData, with all of those parts shared.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Telemetry;

namespace Shared.Client.Logic.Factory;

public class LoginLogicFactory
{
    private readonly LoginHandlerFactory _loginHandlerFactory;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly IActionCenter _actionCenter;
    private readonly SigninTelemetryScope _signinTelemetry;

    public LoginLogicFactory(LoginHandlerFactory loginHandlerFactory, ControllerLoginApi controllerLoginApi, IActionCenter actionCenter, SigninTelemetryScope signinTelemetry)
    {
        _loginHandlerFactory = loginHandlerFactory;
        _controllerLoginApi = controllerLoginApi;
        _actionCenter = actionCenter;
        _signinTelemetry = signinTelemetry;
    }

    /// <summary>
    /// autoLoginEnabledProvider is a delegate, so its value is read whenever LoginLogic invokes it
    /// rather than fixed when Create is called. keepActionData defaults to false.
    /// </summary>
    public LoginLogic Create(LoginData loginData, Func<bool> autoLoginEnabledProvider, bool keepActionData = false)
    {
        return new LoginLogic(_loginHandlerFactory, _controllerLoginApi, loginData, _actionCenter, _signinTelemetry, autoLoginEnabledProvider, keepActionData);
    }
}
