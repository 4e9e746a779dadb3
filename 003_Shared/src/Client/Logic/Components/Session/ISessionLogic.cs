/*
 * Declares the per-session logic contract, two profile-switch callback types and the SessionState
 * enum. A session exposes its connection status, action center, profile, settings and working or
 * idle status. It can be suspended, resumed or logged out, driven by ProcessAsync with the current
 * time, and asked to prepare or discard a state transition.
 */
using System.Text.Json.Serialization;

using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session;

public delegate void FinishProfileSwitchDelegate();
public delegate void StartProfileSwitchDelegate();

public interface ISessionLogic
{
    ConnectionStatus ConnectionStatus { get; }
    IActionCenter ActionCenter { get; }
    SessionDetailsHandler SessionDetailsHandler { get; }
    bool IsSuspended { get; }
    Profile Profile { get; }

    /// <summary>
    /// Represents the time at which all gateways were unavailable
    /// </summary>
    DateTimeOffset UnavailableAt { get; set; }

    /// <summary>
    /// Contains the unique identifier of the device claims at the time that they were uploaded to the controller
    /// </summary>
    Guid? RetryGuid { get; set; }
    ControllerDefinedClientSettings ClientSettings { get; }
    string? HelpUrl { get; }

    LogicStatus Status { get; }

    /// <summary>
    /// Declared directly on the interface, which does not extend IAsyncDisposable, so callers
    /// dispose a session through this member.
    /// </summary>
    ValueTask DisposeAsync();

    Task SuspendAsync(bool byPolicy = false);
    void Resume();
    void PortalBannerShown();

    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);
    Task AbortPendingUserActionsAsync(Type type);
    SessionLogic.ConnectedSitesStatus? GetConnectedSites();
    Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime);
    void Logout(bool removeCredentials, ErrorMessage? errorMessage = null);
    /// <summary>
    /// A null result is a third outcome beside reachable and unreachable.
    /// </summary>
    Task<bool?> IsControllerReachable(CancellationToken cancellationToken);
    void HandleConnectionStatusChanged();
    Task ProcessAsync(Time currentTime);

    /// <summary>
    /// PrepareStateAsync and DiscardStateAsync share IStateLogic's signatures, taking the state
    /// being entered or abandoned.
    /// </summary>
    Task PrepareStateAsync(IInternalState internalState);
    Task DiscardStateAsync(IInternalState internalState);
    Task LogExtraInfoAsync(string systemTempDir);
    void ClearLoginErrorMessage();
    bool IsLicenseExpiredErrorMessage();
    void ResetAllSitesDownTimeStamp();
}

/// <summary>
/// Members carry lowercase JsonPropertyName names, and the enum names a custom JSON converter for
/// them.
/// </summary>
[JsonConverter(typeof(JsonEnumMemberJsonConverter<SessionState>))]
public enum SessionState
{
    [JsonPropertyName("idle")]
    Idle,
    [JsonPropertyName("suspended")]
    Suspended,
    [JsonPropertyName("active")]
    Active,
}
