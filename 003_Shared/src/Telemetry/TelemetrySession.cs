/*
 * Traces one sign-in as a tree of System.Diagnostics activities. A root sign-in span stays open
 * across sign-in attempts. Under it sit a lazily created controller span, with an MFA span below
 * that, plus an external-provider waiting span and a VPN driver connect span. RecordLoginResult
 * closes the open children before their parents. A successful result keeps the root open until
 * CompleteSigninForConnectionStatus sees the site connection outcome. Sign-out gets its own span,
 * tagged with the last sign-in id, and then clears that id. Starting or ending a sign-in resets
 * the shared SiteConnectionTelemetry, and Activity.Current is always restored after each temporary
 * switch.
 */
using System.Diagnostics;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Telemetry;

public sealed class SigninTelemetryScope : IDisposable
{
    private readonly ProfileTelemetryActivityFactory _activityFactory;
    private readonly SiteConnectionTelemetry _siteConnectionTelemetry;

    /// <summary>
    /// These strings become the result tags. CompleteExternalProviderWaitingForUserInput compares
    /// its argument only with ResultFailed, so every other string gives an Ok status.
    /// </summary>
    public const string ResultSuccess = "success";
    public const string ResultFailed = "failure";
    public const string ResultCancelled = "cancelled";

    /// <summary>
    /// The root span of the sign-in in progress. It is non-null exactly while a sign-in is open,
    /// and every public method that starts a child first checks it.
    /// </summary>
    private Activity? _signinActivity;
    private Activity? _controllerActivity;
    private Activity? _mfaActivity;
    private Activity? _mfaWaitingActivity;
    private Activity? _externalProviderWaitingActivity;
    /// <summary>
    /// This is set when a root span starts. Completing the sign-in does not clear it, so a later
    /// RunSignoutAsync can still tag the sign-out with it; only sign-out resets it to null.
    /// </summary>
    private string? _signinId;
    private string? _providerName;
    /// <summary>
    /// Counts how often the browser was opened for the current external-provider wait. It is 1
    /// after the wait starts, rises on each reopen, and goes back to 0 when the wait completes.
    /// </summary>
    private int _externalProviderBrowserOpenCount;
    /// <summary>
    /// Holds Success between a successful login result and the connection status that finally
    /// closes the root span.
    /// </summary>
    private SigninResult? _pendingCompleteResult;

    internal SigninTelemetryScope(ProfileTelemetryActivityFactory activityFactory,
                                  SiteConnectionTelemetry siteConnectionTelemetry)
    {
        _activityFactory = activityFactory;
        _siteConnectionTelemetry = siteConnectionTelemetry;
    }

    public bool HasActiveSignin => _signinActivity != null;

    public async Task RunAttemptAsync(SigninTrigger trigger,
                                      LoginData loginData,
                                      Func<Task> action)
    {
        // If the root span already exists, the attempt reuses it, so the id and trigger tags come
        // from the first attempt only. Disposing the returned scope puts back the caller's
        // Activity.Current.
        using var attempt = BeginAttempt(trigger, loginData);
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only a failure is recorded here. A normal return leaves the result to
            // RecordLoginResult(LoginHandlerResult), which the caller is expected to call.
            RecordLoginResult(SigninResult.Failed, StratusTelemetry.DescribeException(ex));
            throw;
        }
    }

    private IDisposable BeginAttempt(SigninTrigger trigger, LoginData loginData)
    {
        // This is captured before the root is made current, so SigninAttemptScope can restore it
        // on dispose.
        var previousActivity = Activity.Current;
        if (_signinActivity == null)
        {
            _siteConnectionTelemetry.Reset();
            _signinActivity = _activityFactory.StartActivity("evsatix.signin", default);
            // If the factory yields no activity, Activity.Current is left alone and a no-op scope
            // is returned. Provider and id state stay as they were.
            if (_signinActivity == null)
                return EmptyScope.Instance;

            _providerName = loginData.IdentityProvider.Name;
            _signinId = Guid.NewGuid().ToString();
            _signinActivity.SetTag("evsatix.signin.id", _signinId);
            _signinActivity.SetTag("evsatix.signin.trigger", FormatTrigger(trigger));
            AddProviderTags(_signinActivity);
        }

        Activity.Current = _signinActivity;
        return new SigninAttemptScope(previousActivity);
    }

    public void BeginMfaWaitingForUserInput()
    {
        // This is idempotent while a wait is open. Calling it lazily creates the controller and
        // MFA spans that the wait hangs under.
        if (_signinActivity == null || _mfaWaitingActivity != null)
            return;

        var mfaActivity = EnsureMfaActivity();
        if (mfaActivity == null)
            return;

        _mfaWaitingActivity = StartChildActivity("evsatix.signin.mfa.waiting_for_user_input",
                                                 mfaActivity);
    }

    public void BeginExternalProviderWaitingForUserInput()
    {
        if (_signinActivity == null)
            return;

        // A second call during an open wait counts as a browser reopen: 1 becomes 2, and an event
        // is added instead of a new span.
        if (_externalProviderWaitingActivity != null)
        {
            _externalProviderBrowserOpenCount++;
            _externalProviderWaitingActivity.SetTag("evsatix.signin.external_provider.browser_open_count",
                                                    _externalProviderBrowserOpenCount);
            _externalProviderWaitingActivity.AddEvent(new ActivityEvent("evsatix.signin.external_provider.browser_reopened"));
            return;
        }

        var previousActivity = Activity.Current;
        // The root is made current only while the child starts, and the previous current activity
        // is put back afterwards.
        Activity.Current = _signinActivity;
        _externalProviderWaitingActivity = _activityFactory.StartActivity("evsatix.signin.external_provider.waiting_for_user_input",
                                                                           _signinActivity.Context);
        AddProviderTags(_externalProviderWaitingActivity);
        Activity.Current = previousActivity;

        // The count is set even if the factory returned null. The next call then starts a fresh
        // wait, because the field is still null.
        _externalProviderBrowserOpenCount = 1;
        _externalProviderWaitingActivity?.SetTag("evsatix.signin.external_provider.browser_open_count",
                                                  _externalProviderBrowserOpenCount);
    }

    public async Task<T> RunExternalProviderWaitingForUserInputAsync<T>(Func<Task<T>> action)
    {
        BeginExternalProviderWaitingForUserInput();
        // The action runs with the waiting span as Activity.Current, or with the root if the wait
        // could not start. It runs untraced when no sign-in is open. The wait is not completed
        // here.
        var activity = _externalProviderWaitingActivity ?? _signinActivity;
        if (activity == null)
            return await action().ConfigureAwait(false);

        var previousActivity = Activity.Current;
        Activity.Current = activity;
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            Activity.Current = previousActivity;
        }
    }

    public void CompleteExternalProviderWaitingForUserInput(string result, string? errorDescription = null)
    {
        if (_externalProviderWaitingActivity == null)
            return;

        _externalProviderWaitingActivity.SetTag("evsatix.signin.external_provider.result", result);
        // Only "failure" gives an error status, falling back to a fixed message when the sanitized
        // description is null. "cancelled" and "unknown" end with Ok.
        if (result == ResultFailed)
            _externalProviderWaitingActivity.SetStatus(ActivityStatusCode.Error,
                                                        StratusTelemetry.SanitizeStatusDescription(errorDescription)
                                                     ?? "external provider sign-in failed");
        else
            _externalProviderWaitingActivity.SetStatus(ActivityStatusCode.Ok);

        _externalProviderWaitingActivity.Dispose();
        _externalProviderWaitingActivity = null;
        _externalProviderBrowserOpenCount = 0;
    }

    public async Task RunControllerPhaseAsync(SigninControllerPhase phase,
                                              Func<Task> action,
                                              Func<Exception, bool>? isExpectedException = null)
    {
        // Adapts an action that returns nothing to the generic overload by returning null.
        await RunControllerPhaseAsync<object?>(phase, async () =>
        {
            await action().ConfigureAwait(false);
            return null;
        }, isExpectedException).ConfigureAwait(false);
    }

    public async Task<T> RunControllerPhaseAsync<T>(SigninControllerPhase phase,
                                                    Func<Task<T>> action,
                                                    Func<Exception, bool>? isExpectedException = null)
    {
        // The activity name is resolved before the controller span is ensured. An unknown phase
        // therefore throws before any controller span is created.
        return await RunActivityAsync(GetControllerPhaseActivityName(phase),
                                      EnsureControllerActivity(),
                                      action,
                                      isExpectedException).ConfigureAwait(false);
    }

    public async Task RunControllerMfaChallengeAsync(Func<Task> action)
    {
        await RunControllerMfaChallengeAsync<object?>(async () =>
        {
            await action().ConfigureAwait(false);
            return null;
        }).ConfigureAwait(false);
    }

    public async Task<T> RunControllerMfaChallengeAsync<T>(Func<Task<T>> action)
    {
        return await RunActivityAsync("evsatix.signin.mfa.challenge",
                                      EnsureMfaActivity(),
                                      action).ConfigureAwait(false);
    }

    private async Task<T> RunActivityAsync<T>(string name,
                                              Activity? parentActivity,
                                              Func<Task<T>> action,
                                              Func<Exception, bool>? isExpectedException = null)
    {
        // The callback starts the named child under the context supplied by
        // StratusTelemetry.RunChildActivityAsync and stamps the sign-in id and provider on it.
        return await StratusTelemetry.RunChildActivityAsync(parentActivity,
                                                            parentContext =>
                                                            {
                                                                var activity = _activityFactory.StartActivity(name, parentContext);
                                                                AddProviderTags(activity);
                                                                return activity;
                                                            },
                                                            action,
                                                            isExpectedException: isExpectedException).ConfigureAwait(false);
    }

    /// <summary>
    /// The MFA wait always ends with Ok. Failure is recorded on the MFA span itself.
    /// </summary>
    public void CompleteMfaWaitingForUserInput()
    {
        if (_mfaWaitingActivity == null)
            return;

        _mfaWaitingActivity.SetStatus(ActivityStatusCode.Ok);
        _mfaWaitingActivity.Dispose();
        _mfaWaitingActivity = null;
    }

    public void CompleteControllerMfa(SigninResult result, string? errorDescription = null)
    {
        if (_mfaActivity == null)
            return;

        // The waiting span is its child, so it is closed first to keep end times nested.
        CompleteMfaWaitingForUserInput();
        SetActivityStatus(_mfaActivity, result, errorDescription);
        _mfaActivity.Dispose();
        _mfaActivity = null;
    }

    public void RecordLoginResult(SigninResult result, string? errorDescription = null)
    {
        if (_signinActivity == null)
            return;

        // Spans close bottom-up: the MFA wait, the external-provider wait, and the controller
        // (which closes MFA). The root closes last.
        CompleteMfaWaitingForUserInput();
        CompleteExternalProviderWaitingForUserInput(FormatResult(result), errorDescription);
        CompleteController(result, errorDescription);

        // Success is deferred. For example, a LoggingIn result followed by
        // ConnectionStatus.PartiallyConnected finally marks the sign-in as failed.
        if (result == SigninResult.Success)
        {
            _pendingCompleteResult = result;
            return;
        }

        CompleteSignin(result, errorDescription);
    }

    public async Task RunVpnDriverConnectAsync(Func<Task> action)
    {
        // This is a direct child of the root, not of the controller span, so it is unaffected by
        // CompleteController.
        await RunActivityAsync("evsatix.signin.vpn_driver.connect",
                               _signinActivity,
                               async () =>
                               {
                                   await action().ConfigureAwait(false);
                                   return true;
                               }).ConfigureAwait(false);
    }

    public SigninDeployTelemetry? CurrentDeployTelemetry
    {
        get
        {
            // Activity.Id is the trace parent string, so this returns null once the root has been
            // closed or never started.
            var traceParent = _signinActivity?.Id;
            return traceParent != null && _signinId != null
                ? new SigninDeployTelemetry(traceParent, _signinId)
                : null;
        }
    }

    private void CompleteSignin(SigninResult result, string? errorDescription = null)
    {
        if (_signinActivity == null)
            return;

        _signinActivity.SetTag("evsatix.signin.result", FormatResult(result));
        if (result == SigninResult.Failed)
            _signinActivity.SetStatus(ActivityStatusCode.Error,
                                      StratusTelemetry.SanitizeStatusDescription(errorDescription)
                                   ?? "sign-in failed");
        else
            _signinActivity.SetStatus(ActivityStatusCode.Ok);

        // Resetting at both start and end keeps one sign-in's site connection data from leaking
        // into the next.
        _siteConnectionTelemetry.Reset();
        _signinActivity.Dispose();
        _signinActivity = null;
        // Clearing this makes later CompleteSigninForConnectionStatus calls no-ops until another
        // success is recorded.
        _pendingCompleteResult = null;
    }

    public void RecordLoginResult(LoginHandlerResult result)
    {
        // The guarded Login case must stay above plain Login. Otherwise a Login result carrying an
        // error would be recorded as cancelled.
        switch (result.LoginState)
        {
            case LoginState.LoggingIn:
                RecordLoginResult(SigninResult.Success);
                break;
            case LoginState.Login when result.ErrorMessage?.HasError() == true:
                RecordLoginResult(SigninResult.Failed, result.ErrorMessage.Message);
                break;
            // These states mean the sign-in is still under way, so nothing is closed.
            case LoginState.NeedsProcessing:
            case LoginState.OnBoardingOtp:
                break;
            case LoginState.Login:
            case LoginState.Setup:
            default:
                RecordLoginResult(SigninResult.Cancelled);
                break;
        }
    }

    public void CompleteSigninForConnectionStatus(ConnectionStatus connectionStatus)
    {
        if (_pendingCompleteResult != SigninResult.Success)
            return;

        // Any status not listed leaves the root open and the pending result in place, so a later
        // status can still finish it.
        switch (connectionStatus)
        {
            case ConnectionStatus.Connected:
                CompleteSignin(SigninResult.Success);
                break;
            case ConnectionStatus.NoneConnected:
                CompleteSignin(SigninResult.Failed, "no sites connected after sign-in");
                break;
            case ConnectionStatus.PartiallyConnected:
                CompleteSignin(SigninResult.Failed, "only some sites connected after sign-in");
                break;
        }
    }

    public async Task RunSignoutAsync(Func<Task> action)
    {
        // Without a sign-in id, either no sign-in happened or a sign-out has already been traced,
        // so the action runs with no span.
        if (_signinId == null)
        {
            await action().ConfigureAwait(false);
            return;
        }

        var previousActivity = Activity.Current;

        Activity? signoutActivity = null;
        try
        {
            signoutActivity = _activityFactory.StartActivity("evsatix.signout", default);
            AddProviderTags(signoutActivity);
            // If the factory gave no activity, the caller's current activity stays ambient for the
            // action.
            Activity.Current = signoutActivity ?? previousActivity;

            await action().ConfigureAwait(false);
            signoutActivity?.SetStatus(ActivityStatusCode.Ok);
        }
        catch (Exception ex)
        {
            signoutActivity?.SetStatus(ActivityStatusCode.Error,
                                       StratusTelemetry.DescribeException(ex) ?? "sign-out failed");
            throw;
        }
        finally
        {
            signoutActivity?.Dispose();
            Activity.Current = previousActivity;
            // The id is cleared even when the action throws. Later spans then lose the id tag, and
            // a repeat sign-out is not traced.
            _signinId = null;
        }
    }

    private Activity? EnsureMfaActivity()
    {
        var controllerActivity = EnsureControllerActivity();
        if (controllerActivity == null)
            return null;

        // If the child cannot be started, `??=` leaves the field null, so creation is tried again
        // on the next call.
        return _mfaActivity ??= StartChildActivity("evsatix.signin.mfa", controllerActivity);
    }

    private Activity? EnsureControllerActivity()
    {
        if (_signinActivity == null)
            return null;

        return _controllerActivity ??= StartChildActivity("evsatix.signin.controller", _signinActivity);
    }

    private Activity? StartChildActivity(string name, Activity parentActivity)
    {
        // Activity.Current is restored after the start, so a long-lived child never stays ambient
        // for the caller.
        var previousActivity = Activity.Current;
        Activity.Current = parentActivity;
        var activity = _activityFactory.StartActivity(name, parentActivity.Context);
        AddProviderTags(activity);
        Activity.Current = previousActivity;
        return activity;
    }

    /// <summary>
    /// This tolerates a null activity from the factory and tags only the values that are set.
    /// </summary>
    private void AddProviderTags(Activity? activity)
    {
        if (activity == null)
            return;

        if (_signinId != null)
            activity.SetTag("evsatix.signin.id", _signinId);

        if (_providerName != null)
            activity.SetTag("evsatix.signin.provider.name", _providerName);
    }

    private static void SetActivityStatus(Activity activity, SigninResult result, string? errorDescription = null)
    {
        // Only Failed is an error. Cancelled and Success both end with Ok, and the difference
        // shows only in the result tags.
        if (result == SigninResult.Failed)
        {
            activity.SetStatus(ActivityStatusCode.Error,
                               StratusTelemetry.SanitizeStatusDescription(errorDescription) ?? "sign-in failed");
        }
        else
        {
            activity.SetStatus(ActivityStatusCode.Ok);
        }
    }

    private void CompleteController(SigninResult result, string? errorDescription = null)
    {
        if (_controllerActivity == null)
            return;

        // MFA is closed before its parent controller span.
        CompleteControllerMfa(result, errorDescription);
        SetActivityStatus(_controllerActivity, result, errorDescription);
        _controllerActivity.Dispose();
        _controllerActivity = null;
    }

    public void Dispose()
    {
        // Disposing with a success still pending closes the root as cancelled with Ok status. With
        // no sign-in open it does nothing.
        RecordLoginResult(SigninResult.Cancelled);
    }

    private static string FormatTrigger(SigninTrigger trigger)
    {
        // Every trigger other than Auto is reported as "user".
        return trigger == SigninTrigger.Auto ? "auto" : "user";
    }

    private static string FormatResult(SigninResult result)
    {
        return result switch
        {
            SigninResult.Success => ResultSuccess,
            SigninResult.Failed => ResultFailed,
            SigninResult.Cancelled => ResultCancelled,
            _ => "unknown",
        };
    }

    private static string GetControllerPhaseActivityName(SigninControllerPhase phase)
    {
        // A phase without a mapping throws ArgumentOutOfRangeException instead of producing an
        // unnamed span.
        return phase switch
        {
            SigninControllerPhase.Initialize => "evsatix.signin.initialize",
            SigninControllerPhase.Authentication => "evsatix.signin.authentication",
            SigninControllerPhase.Authorize => "evsatix.signin.authorize",
            SigninControllerPhase.VpnCertificate => "evsatix.signin.vpn_certificate",
            _ => throw new ArgumentOutOfRangeException(nameof(phase), phase, null),
        };
    }

    /// <summary>
    /// Returned by BeginAttempt. Disposing it restores only Activity.Current and never ends the
    /// root span.
    /// </summary>
    private sealed class SigninAttemptScope : IDisposable
    {
        private readonly Activity? _previousActivity;

        public SigninAttemptScope(Activity? previousActivity)
        {
            _previousActivity = previousActivity;
        }

        public void Dispose()
        {
            Activity.Current = _previousActivity;
        }
    }

    /// <summary>
    /// A shared no-op scope, used when the root span could not be started and Activity.Current was
    /// never changed.
    /// </summary>
    private sealed class EmptyScope : IDisposable
    {
        public static readonly EmptyScope Instance = new();

        private EmptyScope()
        {
        }

        public void Dispose()
        {
        }
    }
}

/// <summary>
/// TraceParent is the sign-in span's W3C id and SigninId matches the evsatix.signin.id tag.
/// </summary>
public sealed record SigninDeployTelemetry(string TraceParent, string SigninId);
