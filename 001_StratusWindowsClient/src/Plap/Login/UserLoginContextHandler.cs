/*
 * Tracks the single user who logged in through PLAP, and starts or tears down that user's login
 * context as Windows sessions appear and disappear. LoggedInPlapUser records the expected user
 * string. NewSessionUserAsync reacts only to a session for that same user: it switches the
 * settings manager out of service mode and runs a context from the factory. Session removal, a
 * PLAP logout and a new PLAP login all go through RemoveLoginContext, which logs out of the status
 * provider and restores service mode.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Stratus.WindowsClient.Plap.Login.Interfaces;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.Plap.Login;

/// <summary>
/// For handling a single login context.
/// </summary>
public class UserLoginContextHandler : IPlapSessionConsumer
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage",
        "Ast001:Inject navigation fields using methods or constructor instead of property accessors",
        Justification = "Suppressed as it is a constructor")]
    public UserLoginContextHandler(
        StatusProvider statusProvider,
        IUserLoginContextFactory userLoginContextFactory,
        ServiceSettingsManager settingsManager)
    {
        _statusProvider = statusProvider;
        _userLoginContextFactory = userLoginContextFactory;
        _settingsManager = settingsManager;
    }

    public string PlapUser { get; private set; }
    public bool UserPlapSessionIsActive { get; private set; }

    public async Task NewSessionUserAsync(WindowsUser user)
    {
        var newUser = user.CreateUserString();

        SLog.Debug($"New session as user '{newUser}', with expected user as '{PlapUser}'.");

        // Sessions for any other user are ignored, so nothing starts until LoggedInPlapUser has
        // set a matching PlapUser.
        if (PlapUser != newUser)
        {
            return;
        }

        SLog.Info($"Creating new login context for user '{user.Name}.'");

        // Service mode is switched off before the context runs, and it stays off even if RunAsync
        // fails, until RemoveLoginContext restores it.
        _settingsManager.OverrideIsService(false);

        _userLoginContext = _userLoginContextFactory.Create(user);

        if (await _userLoginContext.RunAsync().ConfigureAwait(false))
        {
            SLog.Info("User process successfully started.");
            UserPlapSessionIsActive = true;
        }
        else
        {
            SLog.Error("User process could not be started.");
            _userLoginContext.Dispose();
            UserPlapSessionIsActive = false;
        }
    }

    public void RemovedSessionUser(WindowsUser user)
    {
        var userString = user.CreateUserString();
        SLog.Debug($"Session removal detected for '{userString}', with expected user '{PlapUser}'");
        if (PlapUser != userString)
        {
            return;
        }

        SLog.Info("The currently logged in PLAP user has logged out");
        UserPlapSessionIsActive = false;

        RemoveLoginContext();
    }

    public void LoggedInPlapUser(string username, string domain)
    {
        var user = WindowsUser.CreateUserString(username, domain);
        SLog.Info($"User has logged in to EvsaTix from PLAP as '{user}'");

        // Any earlier context is torn down before the new user is stored, because
        // RemoveLoginContext also clears PlapUser.
        if (_userLoginContext != null)
        {
            SLog.Info("New login on PLAP, remove current context");
            RemoveLoginContext();
        }

        PlapUser = user;
    }

    public void LoggedOutPlapUser()
    {
        SLog.Info($"User has requested logout from EvsaTix using PLAP");
        RemoveLoginContext();
    }

    /// <summary>
    /// PlapUser is cleared here, so a caller that sets a new user must do it afterwards. Logout is
    /// called with true, and service mode is restored last.
    /// </summary>
    private void RemoveLoginContext()
    {
        _userLoginContext?.Dispose();
        _userLoginContext = null;
        PlapUser = null;
        _statusProvider.Logout(true);
        _settingsManager.OverrideIsService(true);
    }

    private readonly StatusProvider _statusProvider;
    private readonly IUserLoginContextFactory _userLoginContextFactory;
    private readonly ServiceSettingsManager _settingsManager;
    private UserLoginContext? _userLoginContext;
}
