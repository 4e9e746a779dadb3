using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Tasks;

/// <summary>
/// Tracks a <see cref="Task"/> sending an OTP to the controller.
/// </summary>
public class PushOtpTask
{
    public Task Task { get; set; }
    /// <summary> True if the loop for <see cref="Task"/> should be ended. </summary>
    public bool HasResult;

    /// <summary> If true, we should stop looping on our own. </summary>
    public bool Canceled;
}
