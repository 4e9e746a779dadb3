/*
 * Holds the registry paths the client uses for its uninstall entry, shared install keys and
 * per-user auto-start, and picks which uninstall path applies to the running process.
 */
using Microsoft.Win32;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.Resources
{
    public static class RegistryConstants
    {
        public const string Arp = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\EvsaTix Lite\";
        public const string Arp86 = @"HKCU\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\EvsaTix Lite\";
        public const string ArpSoftware = @"HKLM\Software\\EvsaTix\\Lite\";
        public const string ArpSoftwareShared = @"HKLM\Software\\EvsaTix\\\";
        public const string RunPath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\Evsatix SDP";
        public const string StartupApprovedPath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run\Evsatix SDP";
        public static string GetArpFromArchitecture()
        {
            // A 32-bit process always gets the WOW6432Node path. A 64-bit process gets the native
            // path only if that key exists in the 64-bit view, and otherwise falls back to
            // WOW6432Node.
            if (System.IntPtr.Size == 4)
            {
                return Arp86;
            }

            return WindowsUtils.Registry.RegistryManager.RegKeyExists(new RegistryQuery(Arp), RegistryView.Registry64) ? Arp : Arp86;
        }
    }
}
