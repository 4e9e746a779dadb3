using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The controller wants an OTP to renew the claims token during a session. The callbacks report
/// the outcome back to the controller loop.
/// </summary>
public class RenewalMfaConsumable(
    string? message,
    Func<PostAuthenticationResponse, Task> doneAsync,
    Action needNewCredentials,
    Action logoutOnInitializeFailed,
    Func<Task> triggerCollectiveFailoverAsync) : IConsumable
{
    /// <summary>
    /// OTP message from the controller; null when it sent none.
    /// </summary>
    public string? Message { get; } = message;

    /// <summary>
    /// Called with the authentication result once the OTP was accepted.
    /// </summary>
    public Func<PostAuthenticationResponse, Task> DoneAsync { get; } = doneAsync;

    /// <summary>
    /// Called when the first sign-in step has expired and credentials are needed again.
    /// </summary>
    public Action NeedNewCredentials { get; } = needNewCredentials;

    public Action LogoutOnInitializeFailed { get; } = logoutOnInitializeFailed;

    public Func<Task> TriggerCollectiveFailoverAsync { get; } = triggerCollectiveFailoverAsync;
}
