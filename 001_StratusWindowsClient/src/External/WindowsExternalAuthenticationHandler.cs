/*
 * Supplies the Windows side of external sign-in: it starts the local callback HTTP server and
 * opens the provider URL in a browser. The server port depends on multi-user mode. Opening works
 * through a chain of attempts: an optional minimized Edge launch driven by a registry flag, then
 * the shell default handler, then the browser command registered in the registry, then Edge. If
 * every attempt fails, it throws a user-facing error.
 */
using Microsoft.Win32;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Communication.Rest.Server.Factory;
using Shared.Debug;
using Shared.Http.Server;
using Shared.Utility;
using Stratus.WindowsClient.WindowsUtils.Registry;
using System;
using System.IO;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.External
{
    public class WindowsExternalAuthenticationHandler : ExternalAuthenticationHandler
    {
        public WindowsExternalAuthenticationHandler(bool isMultiUser) => IsMultiUser = isMultiUser;

        private bool IsMultiUser { get; }

        protected override HttpServer CreateHttpServer(ExternalProviderService service)
        {
            // Single-user mode binds the fixed port 29001, while multi-user mode passes 0 instead.
            var port = IsMultiUser ? 0 : 29001;
            return RestServerFactory.CreateWwwFormRestServer(port, service, false);
        }

        public override void OpenBrowserAndNavigate(string url, bool saml, bool remedy, Guid? resource = null)
        {
            // Remedy requests skip the registry Edge preference and go straight to the
            // default-browser chain.
            if (!remedy)
            {
                var useEdgeForSaml = RegistryManager.ReadRegValueInt(RegistryQueries.RegistryApplicationSamlEdge);
                // Any non-zero registry value turns on the Edge-first attempt; if it fails, the
                // method falls through to the default chain.
                if (useEdgeForSaml != 0)
                {
                    var success = OpenUrlInEdge(url, "--start-minimized"); // start-minimized to prevent popup from being shown
                    if (success) return;

                    Log.Warn("Failed to open URL with Edge browser. Trying to fallback to Default Browser.");
                }
            }

            // 1. Try to open URL with default Windows browser
            if (ProcessExecution.OpenUrl(url))
            {
                return;
            }

            Log.Warn("Failed to open URL with default browser. Trying to read default browser from registry.");
            // 2.A Read the browser settings
            var defaultBrowserPath = GetSystemDefaultBrowser();

            // 2.B Open browser
            if (!string.IsNullOrEmpty(defaultBrowserPath) && ProcessExecution.OpenUrl(defaultBrowserPath, url))
            {
                Log.Info("Fallback to default browser from registry successful.");
                return;
            }

            Log.Warn("Failed to open URL with default browser. Trying to fallback to Edge browser.");
            // 3. Fallback - Edge browser
            if (OpenUrlInEdge(url))
            {
                Log.Info("Fallback to Edge browser successful.");
                return;
            }

            // Could not open in a browser
            throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
        }

        /// <summary>
        /// Uses the registered Edge location and falls back to msedge.exe under Program Files (x86)
        /// only when the registry value is null. An empty registry value therefore makes this
        /// return false without trying the fallback path.
        /// </summary>
        private static bool OpenUrlInEdge(string url, params string[] arguments)
        {
            var edgeLocation = RegistryManager.ReadRegValue(RegistryQueries.RegistryEdgeLocation) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe");

            return !string.IsNullOrEmpty(edgeLocation) && ProcessExecution.OpenUrl(edgeLocation, url, arguments);
        }

        /// <summary>
        /// Looks up the open command registered for the default browser and trims it to an
        /// executable path; returns null if any step throws.
        /// </summary>
        private static string GetSystemDefaultBrowser()
        {
            RegistryKey regKey = null;
            try
            {
                var registryDefaultBrowser = RegistryManager.ReadRegValue(RegistryQueries.RegistryDefaultBrowser);
                regKey = Registry.ClassesRoot.OpenSubKey(registryDefaultBrowser + "\\shell\\open\\command", false);
                // The command is lowercased and its quotes are stripped, so
                // "C:\Apps\Browser\app.exe" --arg "%1" becomes c:\apps\browser\app.exe --arg %1.
                var result = regKey?.GetValue(null)?.ToString()?.ToLower().Replace("\"", "");
                if (result?.EndsWith("exe") == false)
                {
                    // Keeps the text up to and including the last ".exe", so the example above
                    // ends as c:\apps\browser\app.exe.
                    result = result[..(result.LastIndexOf(".exe", StringComparison.Ordinal) + 4)];
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to get system default browser: {ex.Message}");
                return null;
            }
            finally
            {
                // The key is closed in finally so that the handle is released on both the success
                // path and the exception path.
                regKey?.Close();
            }
        }
    }
}
