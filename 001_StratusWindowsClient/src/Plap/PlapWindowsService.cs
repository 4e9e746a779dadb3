/*
 * Keeps a session store (Session) in step with Windows session logon and logoff events, and tells
 * the UserLoginContextHandler which user appeared or left. Events are handled one at a time under
 * a lock. Logon runs its async path synchronously inside that lock, so the store update and the
 * handler notification both finish before the next session change is taken.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Application.Service;
using Stratus.WindowsClient.Plap.Login;
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.Plap;

public class PlapWindowsService : WindowsService
{
    private UserLoginContextHandler _userLoginContextHandler;
    /// <summary>
    /// Serializes session change handling, so logons and logoffs for any session id never
    /// interleave.
    /// </summary>
    private readonly object _sessionChangeLock;

    public PlapWindowsService(ISystemService systemService, UserLoginContextHandler userLoginContextHandler)
        : base(systemService, "Evsatix SDP Client Service")
    {
        _userLoginContextHandler = userLoginContextHandler;
        _sessionChangeLock = new();
    }

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        Log.Debug($"On Session change {changeDescription.SessionId}");

        lock (_sessionChangeLock)
        {
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                    // Blocks until the async logon completes while still holding the lock, so the
                    // lookup, the add and the handler notification finish before another event is
                    // processed.
                    Task.Run(() => SessionLogonAsync(changeDescription.SessionId)).GetAwaiter().GetResult();
                    break;
                case SessionChangeReason.SessionLogoff:
                    SessionLogoff(changeDescription.SessionId);
                    break;
            }
        }

        base.OnSessionChange(changeDescription);
    }

    private async Task SessionLogonAsync(int sessionId)
    {
        // If the session is already stored, it is neither added again nor announced again, so a
        // repeated logon event for the same id is ignored.
        var user = Session.Get(sessionId);
        if (user != null)
        {
            Log.Debug($"User with sessionId '{sessionId}' already exists as '{user.Name}'");
            return;
        }

        // A null result means the add failed; only a non-null user is passed on to the handler.
        user = Session.Add(sessionId);

        // get user name of session id, save it and notify UserLoginContext of new user 
        if (user != null)
        {
            Log.Info($"New user '{user.Name}' found with sessionId '{sessionId}'");
            await _userLoginContextHandler.NewSessionUserAsync(user).ConfigureAwait(false);
        }
        else
        {
            Log.Warn($"Failed to add '{sessionId}'");
        }
    }

    private void SessionLogoff(int sessionId)
    {
        // The user is read before removal so the handler still receives the user object after it
        // has left the store.
        var user = Session.Get(sessionId);

        // notify UserLoginContext of removed user and remove it from the session store
        Session.Remove(sessionId);

        if (user == null)
        {
            Log.Warn($"User with sessionId '{sessionId}' doesn't exist but was removed");
        }
        else
        {
            Log.Info($"Removing user '{user.Name}' with sessionId '{sessionId}'");
            _userLoginContextHandler.RemovedSessionUser(user);
        }
    }
}
