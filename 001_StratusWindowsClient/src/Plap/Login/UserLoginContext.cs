/*
 * Starts a helper process as the current user and waits up to a minute for it to exit. It then
 * opens a named-pipe listener and launches the UI process as the current user. The pipe name and
 * the UI arguments share one GUID per context, which links the two. RunAsync creates the listener
 * and the process handle. Dispose cancels pending steps, disposes the listener and terminates the
 * UI process. It logs each failure instead of throwing, so it also works before RunAsync has run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Service;
using Shared.Debug;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.Plap.Login;

public class UserLoginContext : IDisposable
{
    /// <summary>
    /// StartClient fills {0} with _uiUuid, so the UI receives the same ID that names the pipe.
    /// </summary>
    private const string UiParams = " --plap --pipeArgs=\"{0}\"";
    private const string ServiceParams = " utility -w";
    /// <summary>
    /// Set once per context, so the pipe name and the UI argument still match if StartClient runs
    /// again.
    /// </summary>
    private readonly string _uiUuid;
    private IServiceListener _serviceListener;
    private ProcessExtensions.ProcessInformation? _process;
    /// <summary>
    /// Passed to each Task.Run in RunAsync, so a step that has not started yet after Dispose is
    /// skipped.
    /// </summary>
    private readonly CancellationTokenSource _clientCancellationToken;
    private readonly PlapPipeServiceListenerFactory _serviceListenerFactory;
    private readonly string _uiPath;
    private readonly WindowsUser _user;
    private readonly string _servicePath;

    public UserLoginContext(PlapPipeServiceListenerFactory serviceListenerFactory, string uiPath,
        string servicePath, WindowsUser user)
    {
        _serviceListenerFactory = serviceListenerFactory;
        _uiPath = uiPath;
        _servicePath = servicePath;
        _user = user;
        // One ID per UI process created.
        _uiUuid = Guid.NewGuid().ToString();
        _clientCancellationToken = new CancellationTokenSource();
    }

    public void Dispose()
    {
        // Cancel first so that neither RunAsync step starts once disposal begins.
        _clientCancellationToken.Cancel();
        try
        {
            _serviceListener?.Dispose();
        }
        catch (Exception e)
        {
            Log.Trace($"Service listener threw error '{e.Message}'");
        }

        // Kept in its own try block so that a listener failure cannot stop the process from being
        // terminated.
        try
        {
            TerminateProcess(_process);
        }
        catch (Exception e)
        {
            Log.Trace($"Failed to terminate process '{e.Message}'");
        }
    }

    private void TerminateProcess(ProcessExtensions.ProcessInformation? processHandle)
    {
        if (!_process.HasValue)
        {
            return;
        }

        Log.Info("Terminating Evsatix process");
        ProcessExtensions.TerminateProcess(processHandle.GetValueOrDefault());
    }

    public async Task<bool> RunAsync()
    {
        try
        {
            // If the token is cancelled before the task starts, the await throws and RunAsync
            // returns false.
            await Task.Run(WaitForWindows, _clientCancellationToken.Token);
        }
        catch (Exception e)
        {
            Log.Error($"Error occurred when waiting for tray '{e.Message}'");
            return false;
        }

        try
        {
            // StartClient reports failure as false rather than throwing, so both paths are checked
            // here.
            if (!await Task.Run(StartClient, _clientCancellationToken.Token))
            {
                return false;
            }
        }
        catch (Exception e)
        {
            Log.Error($"Error occurred when starting client process '{e.Message}'");
            return false;
        }

        return true;
    }

    private bool WaitForWindows()
    {
        try
        {
            Log.Info($"Waiting for Windows to boot '{_servicePath}'");
            var process = ProcessExtensions.StartProcessAsCurrentUser(_servicePath, ServiceParams, null, false);
            // Waits at most 60 000 ms (1000 * 60) for the helper started with ServiceParams.
            ProcessExtensions.WaitForProcess(process, 1000 * 60);
        }
        catch (Exception e)
        {
            Log.Error($"Waiting for Windows failed with '{e.Message}'");
            return false;
        }

        return true;
    }

    private bool StartClient()
    {
        // For example, _uiUuid "1f2e…" gives the pipe "evsatix.plap.ui.1f2e…", which matches the
        // --pipeArgs value sent to the UI.
        var pipeName = $"evsatix.plap.ui.{_uiUuid}";
        Log.Debug($"Start listener using pipe '{pipeName}'");
        // Dispose old listener.
        _serviceListener?.Dispose();
        // The listener is keyed by "Domain\Name" from CreateUserId and is started before the UI
        // launches.
        _serviceListener = _serviceListenerFactory.CreateServiceListener(CreateUserId(_user), pipeName);
        _serviceListener.Start();

        Log.Info($"Start new Ui process using path '{_uiPath}' for '{_user.Name}'");
        try
        {
            var arguments = string.Format(UiParams, _uiUuid);
            Log.Debug($"Process UI params '{arguments}'");
            _process = ProcessExtensions.StartProcessAsCurrentUser(_uiPath, arguments, null, true);
            // A missing handle and an exception both return false, and the listener stays running
            // until Dispose.
            if (!_process.HasValue)
            {
                Log.Error("Invalid process handle returned when starting UI for PLAP");
                return false;
            }
        }
        catch (Exception e)
        {
            Log.Error($"Could not start process '{e.Message}'");
            return false;
        }

        return true;
    }

    private static string CreateUserId(WindowsUser user)
    {
        return $"{user.Domain}\\{user.Name}";
    }
}
