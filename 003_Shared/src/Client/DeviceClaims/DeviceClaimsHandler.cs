/*
 * Builds and keeps the device claims token for the client. Each update renews the previous token's
 * claims, evaluates on-demand claims, runs downloaded or cached device scripts under a shared
 * timeout, then adds profile and settings claims. StartDeviceClaimsUpdateAsync is the public entry
 * and wraps UpdateDeviceClaimsAsync. That method serializes updates with a one-slot semaphore,
 * swaps in the new token and raises DeviceClaimsUpdated only when the token differs from the old
 * one. The script handler's CleanUp runs after every attempt, and AddReasonClaim and CleanUp
 * change the same token property outside that lock.
 */
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.DeviceClaims;

public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    private Setup _setup;
    private ClientType _clientType;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly IOnDemandClaimProvider _onDemandClaimProvider;
    private readonly IDeviceScriptHandler _deviceScriptHandler;
    private readonly ISettingsManager _settingsManager;
    /// <summary>
    /// One-slot semaphore so only one UpdateDeviceClaimsAsync builds and swaps the token at a time;
    /// a second caller waits instead of running in parallel.
    /// </summary>
    private readonly SemaphoreSlim _deviceClaimLock;

    /// <summary>
    /// Set after the first failed update, so later failures in this instance log only their message
    /// and not the stack trace again.
    /// </summary>
    private bool _stacktracePrinted;

    public DeviceClaimsHandler(Setup setup, AppConfiguration appConfig, ClientType clientType)
    {
        _setup = setup;
        _clientType = clientType;
        DeviceClaimsToken = new DeviceClaimsToken();
        _systemInformationProvider = appConfig.SystemInformationProvider;
        _onDemandClaimProvider = appConfig.DemandClaimProvider;
        _deviceScriptHandler = appConfig.DeviceScriptHandler;
        _settingsManager = appConfig.SettingsManager;
        _deviceClaimLock = new(1, 1);
    }

    public event Action DeviceClaimsNeedUpdate;
    public event DeviceClaimsUpdated DeviceClaimsUpdated;

    public DeviceClaimsToken DeviceClaimsToken { get; private set; }

    /// <summary>
    /// Replaces the token with an empty one without raising any event; the next update then renews
    /// from and compares against that empty token.
    /// </summary>
    public void CleanUp()
    {
        DeviceClaimsToken = new DeviceClaimsToken();
    }

    /// <summary>
    /// Adds to the live token and notifies at once, with no lock and no check that the claim
    /// changed anything.
    /// </summary>
    public void AddReasonClaim(string claimSuffix, string value)
    {
        DeviceClaimsToken.AddReasonClaim(claimSuffix, value);
        NotifyOnDeviceClaimsUpdated(DeviceClaimsToken);
    }

    public virtual async Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
    {
        try
        {
            // Any exception from the update is logged and swallowed, so callers never see a
            // failure; if it came before the swap, the token keeps its previous value.
            await UpdateDeviceClaimsAsync(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums,
                downloadFunctionAsync);
        }
        catch (Exception ex)
        {
            Log.Error($"Device claim update failed '{ex.Message}'");
            if (!_stacktracePrinted)
            {
                Log.Error(ex.StackTrace ?? "No stack trace");
                _stacktracePrinted = true;
            }
        }
        finally
        {
            // Runs after success and failure alike; the interface's default CleanUp does nothing.
            _deviceScriptHandler.CleanUp();
        }
    }

    protected async Task UpdateDeviceClaimsAsync(DeviceClaimsToken oldDeviceClaimsToken,
        List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
    {
        DeviceClaimsToken assembledDeviceClaimsToken;
        bool claimsUpdated;
        await _deviceClaimLock.WaitAsync();
        try
        {
            // A null old token is treated as empty, so the update renews from and compares against
            // an empty token.
            oldDeviceClaimsToken ??= new DeviceClaimsToken();
            var renewedClaims =
                await DeviceClaimCollector.RenewAndMigrateClaimsAsync(_systemInformationProvider, oldDeviceClaimsToken,
                    _clientType).ConfigureAwait(false);
            assembledDeviceClaimsToken = await RetrieveNewDeviceClaimsTokenAsync(renewedClaims,
                onDemandClaims,
                deviceScriptChecksums,
                downloadFunctionAsync);
            AddSpaKeyAndProfileClaims(assembledDeviceClaimsToken);
            // These two claims are read from the settings manager on every update; the gate that
            // decides whether scripts run uses _setup's flag instead.
            assembledDeviceClaimsToken.AddClaim("PPModeEnabled", _settingsManager.ProtectionProfileMode);
            assembledDeviceClaimsToken.AddClaim("deviceScriptsDisabled", _settingsManager.AreScriptsDisabled);
            DeviceClaimsToken = assembledDeviceClaimsToken;
            // Compared inside the lock, but the event is raised after Release, so a handler that
            // starts another update does not block on the non-reentrant semaphore.
            claimsUpdated = !oldDeviceClaimsToken.Equals(assembledDeviceClaimsToken);
        }
        finally
        {
            _deviceClaimLock.Release();
        }
        if (claimsUpdated)
        {
            NotifyOnDeviceClaimsUpdated(assembledDeviceClaimsToken);
        }
    }

    private void AddSpaKeyAndProfileClaims(DeviceClaimsToken token)
    {
        var selectedProfile = _setup?.SelectedProfile;
        if (selectedProfile != null)
        {
            string resolvedSpaKey = (selectedProfile.ControllerUrl?.Spa != null)
                ? selectedProfile.ControllerUrl.Spa.Name
                : SpaConfig.BuiltIn().Name;

            token.AddClaim("spaKey", resolvedSpaKey);
            token.AddClaim("profileName", selectedProfile.Name);
        }

        token.AddClaim("profileHostnames",
            new ComparableList((_setup?.Profiles ?? new List<Profile>())
                .Select(profile => profile?.ControllerUrl?.Url?.Host).ToList()));
    }

    /// <summary>
    /// Fills the given token in place and returns it. Non-script on-demand claims are awaited one
    /// by one, while runScript claims start concurrently and are awaited together under one
    /// scriptTimeout. The loop runs again only when that timeout hit and the timing monitor reports
    /// a sleep; it then reruns the claims whose scripts had not finished.
    /// </summary>
    private async Task<DeviceClaimsToken> RetrieveNewDeviceClaimsTokenAsync(DeviceClaimsToken deviceClaimsToken,
        List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
    {
        var canRunDeviceScripts = await CanRunDeviceScriptsAsync().ConfigureAwait(false);
        var scriptTasks = new Dictionary<string, Task<string>>();
        // Script files are prepared only when scripts may run and checksums exist; otherwise
        // scriptTasks stays empty and every runScript claim takes the skip or warning branch.
        if (canRunDeviceScripts && deviceScriptChecksums != null && deviceScriptChecksums.Count > 0)
        {
            scriptTasks = PrepareDeviceScripts(deviceScriptChecksums, downloadFunctionAsync);
        }

        Log.Info("Processing on-demand claims.");
        int scriptTimeout = _settingsManager.TimeoutSettings.RunScriptTimeout;
        // A copy, so Clear and reassignment below never touch the caller's list, which stays the
        // source for restarts.
        var claimsToRun = new List<OnDemandClaimContract>(onDemandClaims);
        while (claimsToRun.Any())
        {
            var asyncOnDemandCommands = new List<Task>();
            var taskIdClaimNameMap = new Dictionary<int, string>();
            // Both disposables live for one loop pass; the token of this CancellationTokenSource
            // goes to each script and is cancelled at the end of the pass.
            using var monitor = new TimingMonitor(1000, 500, null);
            monitor.Start();
            using var cancellationTokenSource = new CancellationTokenSource();
            foreach (var onDemandClaim in claimsToRun)
            {
                if (onDemandClaim.Command != "runScript")
                {
                    var onDemandValue = await DeviceClaimCollector.GetOnDemandClaimValueAsync(_onDemandClaimProvider,
                        onDemandClaim).ConfigureAwait(false);
                    if (onDemandValue != null && onDemandClaim.ClaimName != null)
                    {
                        deviceClaimsToken.AddClaim(onDemandClaim.ClaimName, onDemandValue);
                    }
                }
                else
                {
                    // scriptName stays null when the claim has no name parameter, which leads to
                    // the warning branch.
                    onDemandClaim.Parameters.TryGetValue("name", out var scriptName);
                    if (!canRunDeviceScripts)
                    {
                        Log.Info(
                            $"Skipping device script '{scriptName}' because Client is running in elevated mode or has device scripts disabled.");
                    }
                    else if (scriptName != null && scriptTasks.ContainsKey(scriptName))
                    {
                        var runScriptTask = RunDeviceScriptAsync(deviceClaimsToken, scriptTimeout, onDemandClaim,
                            scriptTasks, scriptName, cancellationTokenSource.Token);
                        asyncOnDemandCommands.Add(runScriptTask);
                        // Mapping each task Id to its claim name lets the timeout handler name and
                        // restart the unfinished scripts.
                        taskIdClaimNameMap[runScriptTask.Id] = onDemandClaim.ClaimName;
                    }
                    else
                    {
                        Log.Warn($"Failed to execute script '{scriptName}'.");
                    }
                }
            }

            claimsToRun.Clear();

            // With no scripts started there is nothing to wait for, and since claimsToRun was just
            // cleared, continue ends the loop.
            if (asyncOnDemandCommands.Count <= 0) continue;
            using var cts = new CancellationTokenSource(scriptTimeout);
            try
            {
                // RunDeviceScriptAsync catches its own exceptions, so this wait ends either with
                // all tasks done or with the timeout's OperationCanceledException.
                await Task.WhenAll(asyncOnDemandCommands).WaitAsync(cts.Token);
                Log.Info("All on-demand device scripts completed successfully.");
            }
            catch (OperationCanceledException)
            {
                if (monitor.SleepDetected())
                {
                    var notCompleted = asyncOnDemandCommands.Where(task => !task.IsCompleted);
                    var taskNames = notCompleted.Select(task => taskIdClaimNameMap[task.Id]).ToHashSet();
                    Log.Warn($"Sleep detected. Restarting the following claims: {string.Join(", ", taskNames)}.");
                    // The restart set is every original claim whose ClaimName matches an
                    // unfinished task: with scripts A, B and C where only B is unfinished, only B
                    // reruns, and claims sharing that name all rerun.
                    claimsToRun = onDemandClaims.Join(taskNames, claim => claim.ClaimName, taskName => taskName,
                        (claim, _) => claim).ToList();
                }
                else
                {
                    Log.Warn($"Not all on-demand device scripts are complete after {scriptTimeout} milliseconds.");
                }
            }

            monitor.Stop();
            // Cancels the token given to this pass's scripts, so any still running are asked to
            // stop before the next pass or the return.
            await cancellationTokenSource.CancelAsync();
        }

        return deviceClaimsToken;
    }

    /// <summary>
    /// Scripts are refused for service client types, for elevated processes, or when setup disables
    /// them; a null setup counts as not disabled. Virtual so derived handlers can change the rule.
    /// </summary>
    protected virtual async Task<bool> CanRunDeviceScriptsAsync()
    {
        bool mandatoryDisable = _setup?.AreScriptsDisabled ?? false;
        bool elevated = await _systemInformationProvider.IsElevatedAsync().ConfigureAwait(false);
        return !DeviceClaimCollector.IsServiceType(_clientType) && !elevated && !mandatoryDisable;
    }

    /// <summary>
    /// The handler awaits the script's path task as part of its run call. The result becomes the
    /// claim only when it is non-empty and the claim has a name, and each failure is logged and
    /// swallowed so one script never faults the shared WhenAll.
    /// </summary>
    private async Task RunDeviceScriptAsync(DeviceClaimsToken deviceClaimsToken,
        int runScriptTimeout,
        OnDemandClaimContract onDemandClaim,
        Dictionary<string, Task<string>> scriptTasks,
        string scriptName,
        CancellationToken cancellationToken)
    {
        try
        {
            onDemandClaim.Parameters.TryGetValue("args", out var args);
            string result = await _deviceScriptHandler
                .RunDeviceScriptAsync(scriptTasks[scriptName], args, runScriptTimeout, cancellationToken);
            if (!string.IsNullOrEmpty(result) && onDemandClaim.ClaimName != null)
            {
                deviceClaimsToken.AddClaim(onDemandClaim.ClaimName, result);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Run script '{scriptName}' has failed. Reason: {ex.Message}");
        }
    }

    /// <summary>
    /// Calling downloadFunctionAsync starts the download at once; the returned save task wraps it,
    /// and the script tasks chain on that save.
    /// </summary>
    private Task CreateDownloadScriptsTaskAsync(Dictionary<string, string> scriptsToDownload,
        Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
    {
        var downloadTask = downloadFunctionAsync(scriptsToDownload.Keys);
        return _deviceScriptHandler.SaveScriptsAsync(downloadTask);
    }

    private Dictionary<string, Task<string>> PrepareDeviceScripts(
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
    {
        Task saveScriptsTask = null;
        // CheckScripts splits the checksums into scripts to download and scripts already present,
        // and each map gives a name the value its script task yields.
        var scriptsToDownload = _deviceScriptHandler.CheckScripts(deviceScriptChecksums, out var scriptsAlreadyExist);
        if (downloadFunctionAsync != null && scriptsToDownload.Count > 0)
        {
            Log.Info($"Downloading device scripts: {scriptsToDownload.Keys.ToArrayString()}");
            saveScriptsTask = CreateDownloadScriptsTaskAsync(scriptsToDownload, downloadFunctionAsync);
        }

        var scripts = new Dictionary<string, Task<string>>();

        // Duplicate names in the checksum list make Add throw, which ends the whole update in the
        // outer catch.
        foreach (var deviceScript in deviceScriptChecksums)
        {
            if (deviceScript.Name == null)
            {
                Log.Info("Device script name is null; cannot create task. Skipping.");
            }
            else if (scriptsToDownload.ContainsKey(deviceScript.Name) && saveScriptsTask != null)
            {
                // A downloaded script's task yields its mapped value once saving finishes; with
                // NotOnFaulted, a faulted save leaves the continuation canceled instead.
                scripts.Add(deviceScript.Name,
                    saveScriptsTask.ContinueWith(_ => scriptsToDownload[deviceScript.Name], CancellationToken.None,
                        TaskContinuationOptions.NotOnFaulted, TaskScheduler.Default));
            }
            else
            {
                // Scripts that need a download but have no save task, and names found in neither
                // map, get no entry, so their runScript claim logs a failure warning.
                if (scriptsAlreadyExist != null && scriptsAlreadyExist.TryGetValue(deviceScript.Name,
                        out var scriptAlreadyExistPath))
                {
                    scripts.Add(deviceScript.Name, Task.FromResult(scriptAlreadyExistPath));
                }
            }
        }

        return scripts;
    }

    private void NotifyOnDeviceClaimsUpdated(DeviceClaimsToken deviceClaimsToken)
    {
        DeviceClaimsUpdated?.Invoke(deviceClaimsToken);
    }

    /// <summary>
    /// Protected so derived classes can tell subscribers that a fresh update is wanted.
    /// </summary>
    protected void NotifyOnDeviceClaimsNeedUpdate()
    {
        DeviceClaimsNeedUpdate?.Invoke();
    }
}
