/*
 * Manages Windows services. It replaces an old service by uninstalling it with bounded retries
 * before installing and starting a new one. It changes service options by running an external
 * program with an option word, the quoted service name and an argument. Most failures come back as
 * false with a logged warning.
 */
using System;
using System.Diagnostics;
using System.Threading;

using Shared.Debug;

using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.Application.Service
{
    /// <summary>
    /// Values run from 0 to 4 in declaration order.
    /// </summary>
    public enum ServiceBootFlag
    {
        Start = 0x00000000,
        SystemStart,
        AutoStart,
        DemandStart,
        Disabled
    }

    /// <summary>
    /// Values run from 0 to 3 in declaration order.
    /// </summary>
    public enum ServiceError
    {
        Ignore = 0x00000000,
        Normal,
        Severe,
        Critical
    }

    public static class ServiceTools
    {
        /// <summary>
        /// With one-second sleeps between tries, removal waits about five seconds at most before
        /// giving up.
        /// </summary>
        private const int MaxTriesGetStatus = 5;
        private const int StatusRetrySleepTime = 1000; // millisec

        public static bool InstallAndStartService(string oldServiceName, string newServiceName,
            string serviceDisplayName, string servicePath)
        {
            ServiceState status = ServiceInstaller.GetServiceStatus(oldServiceName);

            int tries = 0;
            // Skipped entirely when the old service is already absent. Otherwise each round
            // retries the uninstall, waits, and re-reads the status, so removal counts once the
            // status turns NotFound, even if an earlier uninstall call threw.
            while (status != ServiceState.NotFound && tries < MaxTriesGetStatus)
            {
                try
                {
                    Log.Info($"Uninstalling current service '{oldServiceName}'");
                    ServiceInstaller.Uninstall(oldServiceName);
                }
                catch (Exception e)
                {
                    // Swallowed so the loop still sleeps, re-reads the status and may try again.
                    Log.Warn($"Could not uninstall current service '{e.Message}'");
                }

                Thread.Sleep(StatusRetrySleepTime);
                status = ServiceInstaller.GetServiceStatus(oldServiceName);

                tries++;
            }

            if (status != ServiceState.NotFound)
            {
                Log.Warn($"Service was never fully removed");
                return false;
            }

            Log.Info($"Service successfully removed");
            try
            {
                Log.Info($"Installing and starting current service '{newServiceName}'");
                // A null path is passed on as an empty string.
                ServiceInstaller.InstallAndStart(newServiceName, serviceDisplayName, servicePath ?? "");
            }
            catch (ApplicationException e)
            {
                Log.Warn($"Could not install current service '{newServiceName}' in path " +
                         $"'{servicePath}' with reason '{e.Message}'");
                return false;
            }
            catch (InvalidOperationException e)
            {
                Log.Warn($"Could not set restart options for service '{newServiceName}' " +
                         $"in path '{servicePath}' with reason '{e.Message}'");
                return false;
            }

            // The result comes from a fresh installation check, not merely from the absence of an
            // exception.
            return ServiceInstaller.ServiceIsInstalled(newServiceName);
        }

        public static bool SetDescription(string serviceName, string description)
        {
            return SetServiceOptions(serviceName, "description", description);
        }

        public static bool SetDependency(string serviceName, string dependency)
        {
            return SetServiceOptions(serviceName, "config", dependency);
        }

        public static bool SetRecoveryOptions(string serviceName, string failureArguments)
        {
            return SetServiceOptions(serviceName, "failure", failureArguments);
        }

        /// <summary>
        /// Runs the program at WindowsPaths.ScPath with a hidden window and treats only exit code 0
        /// as success. For example, SetDescription("Svc", "text") builds the arguments description
        /// "Svc" text: the service name is quoted and the argument is inserted exactly as given.
        /// </summary>
        private static bool SetServiceOptions(string serviceName, string option, string argument)
        {
            try
            {
                int exitCode;
                using (Process proc = new Process())
                {
                    ProcessStartInfo procInfo = proc.StartInfo;
                    procInfo.FileName = WindowsPaths.ScPath;
                    procInfo.WindowStyle = ProcessWindowStyle.Hidden;

                    procInfo.Arguments = $"{option} \"{serviceName}\" {argument}";

                    proc.Start();
                    // There is no timeout, so the call blocks for as long as the program runs.
                    proc.WaitForExit();

                    exitCode = proc.ExitCode;
                }

                if (exitCode != 0)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // Any failure to launch or wait on the process ends here and returns false.
                Log.Warn($"Failed to set service {serviceName} option '{option}' with arguments '{argument}'" +
                         $"and error {e.Message}");
                return false;
            }

            return true;
        }
    }
}
