using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Service;
using Shared.Communication.Rest.Server.Factory;
using Shared.Http.Server;

namespace Shared.Client.Logic.IdentityProviders.Handler;

public class ExternalAuthenticationHandler
{
    /// <summary>
    /// Fixed loopback port. It must match the localhost redirect URI that OidcHandler builds, or
    /// the callback is never received.
    /// </summary>
    public const int LocalPort = 29001;

    private HttpServer _httpServer;

    // Single in-flight flow. Cleared by CleanUp.
    private static bool _isFlowActive;

    public static bool IsFlowActive => Volatile.Read(ref _isFlowActive);

    public StatusProvider StatusProvider { protected get; set; }

    protected virtual HttpServer CreateHttpServer(ExternalProviderService service)
    {
        return RestServerFactory.CreateWwwFormRestServer(LocalPort, service, false);
    }

    /// <summary>
    /// On a bind failure doneAsync is called and the method returns without opening the browser. If
    /// opening the browser fails, doneAsync is called and the exception is rethrown.
    /// </summary>
    public async Task StartAsync(ExternalProviderService service, string url, Func<Task> doneAsync,
        bool saml, bool remedy, Guid? liveAppInstance)
    {
        // Server needs to be started before opening the browser.
        CleanUp();

        try
        {
            _httpServer = CreateHttpServer(service);
            _httpServer.Start();
            // Marked active only after Start succeeds, so a failed bind never leaves the flag set.
            Volatile.Write(ref _isFlowActive, true);
        }
        catch (Exception e) when (e is System.IO.IOException or System.Net.Sockets.SocketException)
        {
            // We refuse to launch the provider URL if the local loopback listener can't bind:
            // otherwise the browser would eventually redirect to an endpoint that isn't us, and
            // the authorization code would be sitting in someone else's process. The user retries.
            Log.Error($"OIDC/SAML loopback listener could not be opened: {e}. " +
                      "Refusing to start authentication flow to prevent authorization code interception.");
            CleanUp();
            await doneAsync().ConfigureAwait(false);
            return;
        }

        Log.Info("Opening the URL on default browser.");

        try
        {
            OpenBrowserAndNavigate(url, saml, remedy, liveAppInstance);
        }
        catch
        {
            CleanUp();
            await doneAsync().ConfigureAwait(false);
            throw;
        }
    }

    public virtual void OpenBrowserAndNavigate(string url, bool saml, bool remedy, Guid? actionLiveAppInstance)
    {
        Utility.ProcessExecution.OpenUrl(url);
    }

    /// <summary>
    /// Safe to call more than once. The server is nulled after Dispose, so a repeat call does
    /// nothing to it.
    /// </summary>
    public void CleanUp()
    {
        Volatile.Write(ref _isFlowActive, false);
        _httpServer?.Dispose();
        _httpServer = null;
        CloseBrowser();
    }

    protected virtual void CloseBrowser()
    {
    }
}
