/*
 * Handles device script files: CheckScripts sorts checksums into scripts to fetch and scripts
 * already present, SaveScriptsAsync stores a pending download, and RunDeviceScriptAsync runs a
 * script once its path task resolves.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface IDeviceScriptHandler
{
    public void CleanUp()
    {
    }

    public Dictionary<string, string> CheckScripts(
        List<DeviceScriptChecksumContract> scriptChecksums,
        out Dictionary<string, string> scriptsAlreadyExist);

    public Task SaveScriptsAsync(
        Task<List<DeviceScriptFileContract>> downloadTask);

    public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask,
        string args,
        int timeout,
        CancellationToken token);
}
