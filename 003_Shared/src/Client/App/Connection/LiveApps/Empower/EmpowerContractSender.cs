/*
 * Sends UI-bound contracts as JSON-RPC notifications, which get no reply. Each public method picks
 * a fixed method name for its contract and passes it to SendContract. SendContract starts the
 * notification under a cancellation token. If starting fails with an I/O, cancellation or
 * aggregate error, it is logged rather than rethrown.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication;
using Shared.Debug;
using StreamJsonRpc;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Threading;

namespace Shared.Client.App.Connection.LiveApps.Empower;

public class EmpowerContractSender
{
    private readonly StreamJsonRpc.JsonRpc _jsonRpc;

    public EmpowerContractSender(StreamJsonRpc.JsonRpc jsonRpc)
    {
        _jsonRpc = jsonRpc;
    }

    public void SendSetModel(SetModelContract contract)
    {
        SendContract("setModel", contract);
    }

    public void SendStoredSettings(StoredSettingsContract storedSettingsContract)
    {
        SendContract("storedSettings", storedSettingsContract);
    }

    public void SendWeblink(WeblinkContract clientActionDataContract)
    {
        SendContract("webLink", clientActionDataContract);
    }

    /// <summary>
    /// Sends the same contract type as SendWeblink, but under the "samlLink" method name.
    /// </summary>
    public void SendSamlLink(WeblinkContract clientActionDataContract)
    {
        SendContract("samlLink", clientActionDataContract);
    }

    public void SendRemoteSession(RemoteSessionContract contract)
    {
        SendContract("openRemoteSession", contract);
    }

    public void SendToastNotification(ToastNotificationContract contract)
    {
        SendContract("toast", contract);
    }

    public void SendUiNavigation(UiNavigationContract contract)
    {
        SendContract("navigate", contract);
    }
    
    public void SendOsNotification(OsNotificationContract contract)
    {
        SendContract("osNotification", contract);
    }

    [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming",
        Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
    private void SendContract(string method, object contract)
    {
        try
        {
            // The token source is disposed when the method returns, right after the notification
            // has been started.
            using var tokenSource = CommunicationHelper.GetTimeoutTokenSource();
            // The resulting task is not awaited, so callers do not wait for the message to be
            // written.
            _jsonRpc.NotifyWithParameterObjectAsync(method, contract).WithCancellation(tokenSource.Token);
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
        {
            Log.Error($"Sending empower contract failed: {e.Message}");
        }
    }
}
