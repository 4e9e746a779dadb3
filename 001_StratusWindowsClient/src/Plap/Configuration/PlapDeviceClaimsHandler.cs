/*
 * Runs device-claims updates for the PLAP client type, either directly or under an impersonated
 * user. Whenever the impersonator raises OnNewImpersonatorAvailable, the base handler's
 * NotifyOnDeviceClaimsNeedUpdate is called. Device scripts are allowed only while the settings
 * manager is not in service mode.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Setup;
using Shared.Debug;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.Plap.Configuration;

public class PlapDeviceClaimsHandler : DeviceClaimsHandler
{
    private readonly ISettingsManager _settingsManager;
    private readonly PlapImpersonator _plapImpersonator;

    public PlapDeviceClaimsHandler(Setup setup, AppConfiguration config, PlapImpersonator plapImpersonator)
        : base(setup, config, ClientType.Plap)
    {
        _plapImpersonator = plapImpersonator;
        _settingsManager = config.SettingsManager;
        _plapImpersonator.OnNewImpersonatorAvailable += NotifyOnDeviceClaimsNeedUpdate;
    }

    public override async Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
    {
        // In service mode the update runs in the current context without impersonation; in any
        // other mode it is wrapped in ImpersonateAsync.
        if (_settingsManager.IsService)
        {
            SLog.Debug($"RunDeviceClaimsUpdate as service");
            await UpdateDeviceClaimsAsync(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunctionAsync);
            return;
        }
        
        SLog.Debug("Impersonating user to RunDeviceClaimsUpdate");
        await ImpersonateAsync(async () =>
        {
            await UpdateDeviceClaimsAsync(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunctionAsync);
        });
    }

    protected override Task<bool> CanRunDeviceScriptsAsync()
    {
        return Task.FromResult(!_settingsManager.IsService);
    }

    /// <summary>
    /// The scope runs inside the impersonator's value-returning callback, so it returns a
    /// placeholder 1. An InvalidOperationException is logged as a closed pipe and swallowed, so the
    /// caller sees a completed task.
    /// </summary>
    private async Task ImpersonateAsync(ImpersonateScopeAsync scope)
    {
        try
        {
            await _plapImpersonator.ImpersonateAsync(async () =>
            {
                await scope().ConfigureAwait(false);
                return 1;
            }).ConfigureAwait(false);
        }
        catch (InvalidOperationException e)
        {
            SLog.Error($"Tried accessing closed pipe '{e.Message}'");
        }
    }
}
