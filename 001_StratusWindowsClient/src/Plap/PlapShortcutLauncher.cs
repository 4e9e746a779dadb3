/*
 * Handles a URL by starting the service executable as the current user with a utility command and
 * waiting up to 60 seconds for it. Failures are logged and reported as false. WeblinkActivated has
 * empty accessors, so subscriptions are dropped and it never fires.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.Plap;

public class PlapShortcutLauncher(string servicePath) : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated
    {
        add { }
        remove { }
    }

    public Task<bool> HandleUrlAsync(string url)
    {
        try
        {
            var process = ProcessExtensions.StartProcessAsCurrentUser(servicePath, GetLaunchString(url), null, false);
            ProcessExtensions.WaitForProcess(process, 60000);
            return Task.FromResult(true);
        }
        catch (Exception e)
        {
            Log.Error("Failed to launch application as user " + e.Message);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Quotes become %22 so the URL stays one quoted argument; e.g. a"b gives  utility -o "a%22b".
    /// A null URL yields an empty quoted argument.
    /// </summary>
    private static string GetLaunchString(string url) => " utility -o \"" + url?.Replace("\"", "%22") + "\"";
}
