/*
 * Callback contract with one method per control-channel message kind. Gateway relay, OpenTelemetry
 * endpoint, token revocation and renewal, session removal, app updates and log requests are
 * handled synchronously. Display messages and the OTP, reason and password prompts return tasks.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

using System.Threading.Tasks;

using ControlChannel.Contracts;
using Types;

public interface IControlChannelRemedyEvents
{
    void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);
    void HandleOtelConfig(OtelCollectorEndpoint endpoint);
    Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage);
    Task HandleOtpAsync(RemedyOtp otp);
    Task HandleReasonAsync(RemedyReason reason);
    Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword);
    void HandleTokenRevocation(TokenRevocation tokenRevocation);
    void HandleTokenRenewal(TokenRenewal tokenRenewal);
    void HandleSessionRemoved(SessionRemoved reason);
    void HandleAppUpdate(AppsContract appsContract);
    void HandleSendLogs(string id, string hostname);
}
