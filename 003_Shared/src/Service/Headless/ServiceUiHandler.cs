using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Service.Exceptions;

namespace Shared.Service.Headless;

/// <summary>
/// Stands in for the UI of the headless service: every pending login action is answered with the
/// configured credentials or certificate, and the configurator's reload and status requests are
/// served from the status provider.
/// </summary>
public class ServiceUiHandler : ServiceConfigHandler, IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configuratorManager;
    private readonly IPlatformTools _platformTools;
    private string? _lastError;

    public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configuratorManager, IPlatformTools platformTools)
        : base(statusProvider)
    {
        _statusProvider = statusProvider;
        _configuratorManager = configuratorManager;
        _platformTools = platformTools;
        _statusProvider.OnPendingConsumerActionsUpdatedAsync += RespondToLoginActionAsync;
        _statusProvider.SetupLogic.OnInitializeSetupResult += HandleInitializeSetupResult;
    }

    /// <summary>
    /// Suspended while the platform wants the service paused, e.g. while the full client runs.
    /// </summary>
    public override bool Suspended => !_platformTools.ShouldIBeRunning;

    public void Dispose()
    {
        _statusProvider.OnPendingConsumerActionsUpdatedAsync -= RespondToLoginActionAsync;
        _statusProvider.SetupLogic.OnInitializeSetupResult -= HandleInitializeSetupResult;
    }

    /// <summary>
    /// Reads the stored configuration again and fetches the setup anew from it.
    /// </summary>
    public override async Task ReloadAsync()
    {
        Log.Info("Reloading configuration.");
        _lastError = null;
        await _configuratorManager.ReloadConfigurationAsync().ConfigureAwait(false);
        _statusProvider.SetupLogic.RetrieveSetupAsync();
    }

    public void Logout()
    {
        _statusProvider.Logout(false);
    }

    protected override string? GetError() => _lastError;

    private void HandleInitializeSetupResult(string? errorMessage)
    {
        if (!string.IsNullOrEmpty(errorMessage))
        {
            _lastError = errorMessage;
        }
    }

    /// <summary>
    /// A login action that is already authenticating is left alone; one that carries an error is
    /// only recorded, so a failing configuration is not retried in a loop.
    /// </summary>
    private async Task RespondToLoginActionAsync()
    {
        var loginAction = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
        if (loginAction is null || loginAction.Authenticating)
        {
            return;
        }

        if (loginAction.ErrorMessage?.HasError() == true)
        {
            _lastError = loginAction.ErrorMessage.Message;
            return;
        }

        try
        {
            await loginAction.ServiceResponseAsync(_configuratorManager).ConfigureAwait(false);
        }
        catch (Exception e) when (e is ProviderNotSupportedException or OnboardingProviderNotSupportedException)
        {
            Log.Warn($"Headless sign-in not possible: {e.Message}");
            _lastError = e.Message;
            await loginAction.CancelAsync().ConfigureAwait(false);
        }
    }
}
