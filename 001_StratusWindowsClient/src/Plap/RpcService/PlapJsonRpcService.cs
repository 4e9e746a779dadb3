/*
 * Exposes the PLAP login flow over JSON-RPC: configuration check, initialization, login, PIN
 * onboarding, login status, logout and an LDAP reachability check. Most calls are forwarded to
 * PlapLoginHandler, while IPlapSessionConsumer records which user is logged in through PLAP. The
 * domain from the latest login request is remembered and used by the LDAP check. That check runs
 * in the background and its result is polled across successive calls.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Stratus.WindowsClient.SystemInformation;
using StreamJsonRpc;
using static Stratus.WindowsClient.Plap.RpcService.PlapLoginHandler;

namespace Stratus.WindowsClient.Plap.RpcService;

internal class PlapJsonRpcService : ConfiguratorJsonRpcService
{
    #region Construction

    public PlapJsonRpcService(PlapLoginHandler plapLoginHandler, ConfigureParser configureParser,
        IPlapSessionConsumer plapSessionConsumer) : base(configureParser, plapLoginHandler)
    {
        _plapLoginHandler = plapLoginHandler;
        _configureParser = configureParser;
        _plapSessionConsumer = plapSessionConsumer;

        // Turns on the base class's IgnoreAuthenticationParameters option for every call served
        // here.
        IgnoreAuthenticationParameters = true;
    }

    #endregion Construction

    #region PRC Methods

    [JsonRpcMethod("check-config")]
    public GenericContract CheckConfig()
    {
        Log.Info("Received request to check config");

        // Succeeds only when both the controller URL and the provider report as configured; if
        // either is missing the result is false.
        var contract = new GenericContract
        {
            Success = _configureParser.GetControllerUrlResponse().Configured &&
                      _configureParser.GetProviderResponse().Configured
        };

        return contract;
    }

    [JsonRpcMethod("request-initialize")]
    public async Task<StatusResponseContract> RequestInitializeAsync(string username, string domain)
    {
        Log.Info("Received request to initialize");
        // Clears the domain remembered from an earlier login, so a later LDAP check uses the
        // machine's domain, or null, until a new login request sets it again.
        _domain = null;

        var contract = new StatusResponseContract
        {
            Status = (await _plapLoginHandler.InitializeAsync(username, domain, _plapSessionConsumer.PlapUser,
                    _plapSessionConsumer.UserPlapSessionIsActive))
                .ToString()
        };

        return contract;
    }

    [JsonRpcMethod("check-initialize")]
    public StatusResponseContract CheckInitialize(string username, string domain)
    {
        Log.Info("Received request to check if service is initialized");

        var contract = new StatusResponseContract
        {
            Status = _plapLoginHandler.IsInitialized().ToString()
        };

        return contract;
    }

    [JsonRpcMethod("request-login")]
    public async Task<GenericContract> RequestLoginAsync(string username, string domain, string password)
    {
        Log.Info($"Received login request for '{username}'");
        var contract = new GenericContract { Success = false };
        // The domain is stored before the active-session check, so it is remembered even when the
        // login itself is skipped.
        _domain = domain;

        // With an active PLAP session the handler is not called and Success stays false.
        if (_plapSessionConsumer.UserPlapSessionIsActive)
        {
            Log.Info("User is already logged in, skipping action");
            return contract;
        }

        // The consumer records the user before the handler attempts the login, whatever the
        // outcome.
        _plapSessionConsumer.LoggedInPlapUser(username, domain);

        contract.Success = await _plapLoginHandler.LoginAsync(new(username, password)).ConfigureAwait(false);

        return contract;
    }

    [JsonRpcMethod("request-onboarding")]
    public async Task<GenericContract> RequestOnboardingAsync(string pin)
    {
        var contract = new GenericContract
        {
            Success = await _plapLoginHandler.OnboardAsync(pin).ConfigureAwait(false)
        };

        return contract;
    }

    [JsonRpcMethod("get-login-status")]
    public LoginContract GetLoginStatus()
    {
        Log.Info("Received request to get login status");

        return _plapLoginHandler.GetPlapLoginContract();
    }

    [JsonRpcMethod("check-ldap-connection")]
    public async Task<GenericContract> CheckLdapConnectionAsync(bool forceKill)
    {
        Log.Info($"Received request to check LDAP connection for domain '{_domain}' with force kill set to '{forceKill}'");

        // Dropping the reference does not cancel a check that is still running; it only makes the
        // next step start a fresh one. Only a completed task is disposed.
        if (forceKill)
        {
            Log.Info("Stop any ongoing LDAP check");

            if (_checkLdapTask?.IsCompleted == true)
            {
                _checkLdapTask.Dispose();
            }
            _checkLdapTask = null;
        }

        // A new check starts when none exists or the last one completed with false. A completed
        // true result is reused, and a running check is left alone. For example, a first call
        // starts the task and returns false; later calls return true once it has succeeded,
        // without starting another check.
        if (_checkLdapTask == null || _checkLdapTask.IsCompleted && !await _checkLdapTask.ConfigureAwait(false))
        {
            Log.Info("Start a new LDAP check");

            _checkLdapTask = Task.Run(IsConnectedToLdap);
        }

        // Never waits for a running check: while it runs the result is false, so callers must
        // poll.
        return new GenericContract { Success = _checkLdapTask.IsCompleted && await _checkLdapTask.ConfigureAwait(false) };
    }

    [JsonRpcMethod("request-logout")]
    public GenericContract RequestLogout()
    {
        Log.Info("Received request to logout");

        var contract = new GenericContract { Success = false };

        if (_plapSessionConsumer.UserPlapSessionIsActive)
        {
            Log.Info("User is already logged in, skipping action");
            return contract;
        }

        // The consumer's PLAP user is cleared before the handler is asked to log out, and the
        // handler's result becomes Success.
        _plapSessionConsumer.LoggedOutPlapUser();

        contract.Success = _plapLoginHandler.RequestLogout();

        return contract;
    }

    #endregion PRC Methods
    #region Private Methods

    /// <summary>
    /// Base class logout hook; the handler's result is discarded here.
    /// </summary>
    protected override void Logout()
    {
        _plapLoginHandler.RequestLogout();
    }

    private bool IsConnectedToLdap()
    {
        // Starts from the domain of the last login request and replaces it with the machine's DNS
        // domain when WMI reports the machine as domain-joined.
        var domain = _domain;
        // The WMI value is compared lower-cased to "true", and a null reply counts as not joined.
        if (WMIHandler.GetWMIInfo("Win32_ComputerSystem", "PartOfDomain")?.ToLower() == "true")
        {
            var dnsDomain = WMIHandler.GetWMIInfo("Win32_ComputerSystem", "Domain");
            if (!string.IsNullOrEmpty(dnsDomain))
            {
                domain = dnsDomain;
            }
        }

        try
        {
            Log.Debug($"Query if LDAP is connected to domain '{domain}'");
            // Binding a domain PrincipalContext contacts a domain controller. A non-empty
            // ConnectedServer means success, and any exception is reported as false.
            using (var pctx = new PrincipalContext(ContextType.Domain, domain))
            {
                Log.Debug($"Connected to '{pctx.ConnectedServer}'");
                return !string.IsNullOrEmpty(pctx.ConnectedServer);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to check for connected server '{ex.Message}'");
            return false;
        }
    }

    #endregion Private Methods

    private readonly PlapLoginHandler _plapLoginHandler;
    private readonly ConfigureParser _configureParser;
    private readonly IPlapSessionConsumer _plapSessionConsumer;
    /// <summary>
    /// Holds the latest LDAP check so its result carries over between RPC calls.
    /// </summary>
    private Task<bool> _checkLdapTask;
    /// <summary>
    /// Set by each login request and cleared by initialization.
    /// </summary>
    private string _domain;
}
