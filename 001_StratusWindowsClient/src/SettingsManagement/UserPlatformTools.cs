/*
 * Decides whether this client instance should be running based on Windows console sessions, and
 * supplies no-op pause and cookie handling for IPlatformTools.
 */
using Microsoft.Win32;
using Optional.Unsafe;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.SettingsManagement
{
    public class UserPlatformTools : IPlatformTools
    {
        private readonly bool _isNormalDesktopApp;
        private readonly int _processSessionId;
        private bool _current = true;

        public UserPlatformTools()
        {
            // Read once, together with the process's session id, so a registry change takes effect
            // only for a new instance.
            _isNormalDesktopApp = WindowsUtils.Registry.RegistryManager.ReadRegValueInt(Stratus.WindowsClient.Resources.RegistryQueries.RegistryApplicationNormalDesktop, RegistryView.Default) != 0;
            _processSessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;
            Log.Info($"Is normal desktop app: {_isNormalDesktopApp}, Process Session ID: {_processSessionId}");
        }

        public bool ShouldIBeRunning
        {
            get
            {
                uint activeSessionId = WindowsUtils.Session.GetActiveConsoleSessionId();
                // Returns false only for a normal desktop app whose session differs from the
                // console session while that session is active. For example, such an app in
                // session 2 with session 1 active returns false.
                var current = !_isNormalDesktopApp || _processSessionId == activeSessionId || !WindowsUtils.Session.IsSessionActive(activeSessionId);
                if (current != _current)
                {
                    // Logs only when the answer changes. Because _current starts true, the first
                    // log appears once the answer becomes false.
                    _current = current;
                    Log.Info("Active Session: " + _current);
                }
                return current;
            }
        }

        public bool Pause
        {
            set { }
        }

        public void ClearCookies()
        {
        }
    }
}
