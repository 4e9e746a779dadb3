/*
 * Maps the running platform to the shared OperatingSystem value, checking Windows first and then
 * macOS, and reports every other platform as Linux; PrintOs returns that value's name.
 */
using System;
using System.Runtime.InteropServices;
using Shared;

namespace Shared.Debug
{
    public static class PlatformInformation
    {
        [DllImport("libc")]
        private static extern int uname(IntPtr buf);
        
        public static OperatingSystem DetectOs()
        {
            if (System.OperatingSystem.IsWindows())
                return OperatingSystem.Windows;
            if (System.OperatingSystem.IsMacOS())
                return OperatingSystem.Osx;

            return OperatingSystem.Linux;
        }

        public static string PrintOs()
        {
            return DetectOs().ToString();
        }
    }
}
