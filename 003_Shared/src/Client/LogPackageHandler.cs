/*
 * Collects client logs and diagnostics into one zip and returns its path, running the work through
 * the provider's RunAsClientAsync. A temporary directory is created and passed to OnSaveLogsAsync
 * handlers, whose shortcut store yields up to two hostnames. CollectSystemInformationAsync fills
 * that directory with config copies, system-info.json, settings.json with truncated links, and
 * provider-supplied files. The directory is then zipped together with the provider's log paths and
 * deleted.
 */
using System.Net;
using System.Text.Json;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Debug;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Client;

public class LogPackageHandler
{
    private readonly ISettingsManager settingsManager;
    private readonly ISystemInformationProvider systemInformationProvider;

    public LogPackageHandler(ISettingsManager settingsManager, ISystemInformationProvider systemInformationProvider)
    {
        this.settingsManager = settingsManager;
        this.systemInformationProvider = systemInformationProvider;
    }

    /// <summary>
    /// Handlers get the temporary directory path before it is filled. The shortcut store they
    /// return supplies hosts for resolution, and a null result means no hosts.
    /// </summary>
    public event Func<string, Task<AppShortcutStore?>>? OnSaveLogsAsync;

    public async Task<string> SaveLogsAsync()
    {
        return await systemInformationProvider.RunAsClientAsync(SaveLogsPrivateAsync).ConfigureAwait(false);
    }

    private async Task<string> SaveLogsPrivateAsync()
    {
        // Quoting the separators makes them literal, so ':' and '-' are not replaced by
        // culture-specific separators.
        Log.Info($"Collecting logs. Local time on machine: {DateTime.Now:yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff}.");
        var systemTempDir = Filesystem.CreateTempDirectory();
        var shortcuts = await AsyncEvent
            .InvokeAsync(OnSaveLogsAsync, systemTempDir);
        var shortcutUris = shortcuts?
            .GetShortcuts()
            .Select(x => x.Uri);
        // Path and name pairs for CreateTempZipFromPaths. The temp directory joins as "system"
        // only if collection throws no SystemException.
        var paths = new List<(string, string)>();
        paths.AddRange(await systemInformationProvider.GetLogPathsAsync().ConfigureAwait(false));
        try
        {
            var resolves = shortcutUris?
                .Select(x => Uri.TryCreate(x, UriKind.Absolute, out var uri) ? uri : null)
                .Where(x => !string.IsNullOrEmpty(x?.Host) && !IPAddress.TryParse(x.Host, out _))
                .Select(x => x!)
                .Take(2);
            // No handler or no store leaves a null query, which is replaced by an empty list.
            await CollectSystemInformationAsync(systemTempDir, resolves ?? new List<Uri>()).ConfigureAwait(false);
            paths.Add((systemTempDir, "system"));
        }
        catch (SystemException ex)
        {
            Log.Warn("Failed to collect system information: " + ex.Message);
        }
        // Zipping must come before deletion because it reads the directory. Deletion errors are
        // ignored, so the zip path is still returned.
        var zipFile = Filesystem.CreateTempZipFromPaths(paths);
        try
        {
            if (Directory.Exists(systemTempDir))
            {
                Directory.Delete(systemTempDir, true);
            }
        }
        catch (SystemException)
        {
        }

        Log.Info("Done collecting logs.");

        return zipFile;
    }

    /// <summary>
    /// A SystemException before the custom-file step propagates to SaveLogsPrivateAsync, which then
    /// leaves the directory out of the zip. Custom-file failures are caught here, so the earlier
    /// files remain. CopyTo without overwrite throws on a duplicate file name.
    /// </summary>
    private async Task CollectSystemInformationAsync(string systemTempDir, IEnumerable<Uri> dnsAddressesToResolve)
    {
        foreach (var file in (await systemInformationProvider.GetConfigFilesAsync().ConfigureAwait(false))
                 .Where(file => file.Exists))
        {
            file.CopyTo(Path.Combine(systemTempDir, file.Name));
        }

        var json = (await systemInformationProvider.GetLoggableSystemInfoContractAsync().ConfigureAwait(false))
            .ToJson(Serializer.IndentedJson);

        File.WriteAllText(Path.Combine(systemTempDir, "system-info.json"), json);

        var settingsManagerJson = GetSettingsManagerJson(settingsManager);

        File.WriteAllText(Path.Combine(systemTempDir, "settings.json"), settingsManagerJson);

        try
        {
            var customSystemInformation = await systemInformationProvider
                .GetCustomSystemInformationAsync(dnsAddressesToResolve).ConfigureAwait(false);

            foreach (var (filename, content) in customSystemInformation)
            {
                File.WriteAllText(Path.Combine(systemTempDir, filename), content);
            }
        }
        catch (SystemException ex)
        {
            Log.Warn("Failed to collect all system information: " + ex.Message + ".");
        }
    }

    /// <summary>
    /// Serializes the whole settings manager to a JSON node. It then overwrites DefaultProfiles,
    /// ControllerUrl and the ag_url entry of ManagedAppConfig with TruncateProfileLink output, and
    /// returns the result as indented JSON.
    /// </summary>
    private static string GetSettingsManagerJson(ISettingsManager settingsManager)
    {
        // Profile links can contain sensitive info, so we truncate them to a quarter for security reasons
        // Since JsonSerializer.SerializeToNode() serializes the custom implicit getter of ManagedAppConfig
        // we split the ManagedAppConfig into a dictionary, truncate the profile link and convert it back to JSON again
        var baseSettingsJson = JsonSerializer.SerializeToNode(settingsManager)
                               ?? throw new InvalidOperationException("Failed to serialize SettingsManager to JSON: JsonSerializer.SerializeToNode returned null.");
        if (settingsManager.DefaultProfiles?.Any() ?? false)
        {
            baseSettingsJson["DefaultProfiles"] = settingsManager.DefaultProfiles.Select(TruncateProfileLink)
                .ToJson();
        }

        if (settingsManager.ControllerUrl != null)
        {
            baseSettingsJson["ControllerUrl"] = TruncateProfileLink(settingsManager.ControllerUrl.ToString());
        }
        
        if (string.IsNullOrEmpty(settingsManager.ManagedAppConfig))
        {
            return baseSettingsJson.ToJsonString(Serializer.IndentedJson);
        }
        try
        {
            var managedAppConfig = ISettingsManager.ParseManagedAppConfig(settingsManager.ManagedAppConfig);
            if (managedAppConfig != null && managedAppConfig.TryGetValue("ag_url", out var url))
            {
                managedAppConfig["ag_url"] = TruncateProfileLink(url);
                baseSettingsJson["ManagedAppConfig"] = managedAppConfig.ToJson();
            }
        }
        catch (FormatException)
        {
            Log.Warn("Failed to deserialize ManagedAppConfig");
        }

        return baseSettingsJson.ToJsonString(Serializer.IndentedJson);
    }

    /// <summary>
    /// Keeps the first Length / 4 characters, rounded down, and appends "...". A 22-character link
    /// keeps 5 characters, a 3-character link becomes just "...", and null or empty input gives "".
    /// </summary>
    public static string TruncateProfileLink(string controllerUrl)
    {
        return string.IsNullOrEmpty(controllerUrl) ? "" : controllerUrl[..(controllerUrl.Length / 4)] + "...";
    }
}
