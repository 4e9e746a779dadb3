/*
 * Manages Windows services through the advapi32 service control manager. Each public method opens
 * a manager handle with only the rights it needs, then opens the service, and closes both in
 * nested finally blocks, the service handle before the manager handle. GetServiceStatus turns the
 * "service does not exist" error into NotFound; ServiceIsInstalled builds on it. InstallAndStart
 * reuses or creates the service before starting it, and Uninstall stops the service by name before
 * deleting it through its handle.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Shared.Debug;

namespace Stratus.WindowsClient.Application.Service
{
    /// <summary>
    /// Installs, starts, queries and removes Windows services through the service control manager
    /// (advapi32). Failures to reach the manager or to create a service throw ApplicationException.
    /// </summary>
    public static class ServiceInstaller
    {
        /// <summary>
        /// These are access masks for OpenSCManager and OpenService: connect and query-status
        /// rights are enough for a status check, and full access is needed to create, start or
        /// delete.
        /// </summary>
        private const int ScManagerAllAccess = 0xF003F;
        private const int ScManagerConnect = 0x0001;
        private const int ServiceAllAccess = 0xF01FF;
        private const int ServiceQueryStatus = 0x0004;
        private const int ServiceWin32OwnProcess = 0x00000010;
        /// <summary>
        /// This Win32 error code lets GetServiceStatus tell a service that is not installed apart
        /// from other open failures such as denied access.
        /// </summary>
        private const int ErrorServiceDoesNotExist = 1060;

        /// <summary>
        /// Sequential layout keeps the field order of the native SERVICE_STATUS that
        /// QueryServiceStatus fills. Only CurrentState is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ServiceStatus
        {
            public int ServiceType;
            public int CurrentState;
            public int ControlsAccepted;
            public int Win32ExitCode;
            public int ServiceSpecificExitCode;
            public int CheckPoint;
            public int WaitHint;
        }

        /// <summary>
        /// The W entry points with CharSet.Unicode pass UTF-16 strings. SetLastError lets
        /// Marshal.GetLastWin32Error and new Win32Exception() read the error code of the most
        /// recent failed call.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, int desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, int desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName,
            int desiredAccess, int serviceType, ServiceBootFlag startType, ServiceError errorControl,
            string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies,
            string serviceStartName, string password);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatus(IntPtr service, ref ServiceStatus status);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartService(IntPtr service, int numServiceArgs, string[] serviceArgs);

        public static bool ServiceIsInstalled(string serviceName)
        {
            // Unknown counts as installed, so an open that fails for any reason other than
            // ErrorServiceDoesNotExist still returns true.
            return GetServiceStatus(serviceName) != ServiceState.NotFound;
        }

        public static ServiceState GetServiceStatus(string serviceName)
        {
            // If the manager can't be reached, OpenScManager throws ApplicationException, so this
            // method throws instead of returning Unknown.
            IntPtr scm = OpenScManager(ScManagerConnect);
            try
            {
                IntPtr service = OpenService(scm, serviceName, ServiceQueryStatus);
                if (service == IntPtr.Zero)
                {
                    // The error has to be read right after OpenService, before any later P/Invoke
                    // call replaces it.
                    return Marshal.GetLastWin32Error() == ErrorServiceDoesNotExist ? ServiceState.NotFound : ServiceState.Unknown;
                }

                try
                {
                    ServiceStatus status = new ServiceStatus();
                    // The raw state code is cast without any check, so a code that the enum does
                    // not name comes back as that bare number.
                    return QueryServiceStatus(service, ref status) ? (ServiceState)status.CurrentState : ServiceState.Unknown;
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Creates the service as an automatically started own-process service, or reuses an existing
        /// one of that name, and starts it.
        /// </summary>
        public static void InstallAndStart(string serviceName, string displayName, string fileName)
        {
            IntPtr scm = OpenScManager(ScManagerAllAccess);
            try
            {
                // Opening first lets an existing service of this name be reused; its display name
                // and binary path are left unchanged.
                IntPtr service = OpenService(scm, serviceName, ServiceAllAccess);
                if (service == IntPtr.Zero)
                {
                    // Passing null for the load order group, dependencies, account and password,
                    // and a zero tag pointer, leaves those settings out of the new service.
                    service = CreateService(scm, serviceName, displayName, ServiceAllAccess, ServiceWin32OwnProcess,
                        ServiceBootFlag.AutoStart, ServiceError.Normal, fileName, null, IntPtr.Zero, null, null, null);
                }

                if (service == IntPtr.Zero)
                {
                    // When CreateService was attempted, Win32Exception picks up its error code,
                    // because it ran last.
                    throw new ApplicationException($"Failed to install service '{serviceName}': {new Win32Exception().Message}");
                }

                try
                {
                    // A start failure is only logged, so this method returns normally even if the
                    // service is already running or will not start.
                    StartService(service);
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Stops the service if it runs and marks it for deletion; the manager removes it once every
        /// handle to it is closed.
        /// </summary>
        public static void Uninstall(string serviceName)
        {
            IntPtr scm = OpenScManager(ScManagerAllAccess);
            try
            {
                IntPtr service = OpenService(scm, serviceName, ServiceAllAccess);
                if (service == IntPtr.Zero)
                {
                    throw new ApplicationException($"Service '{serviceName}' is not installed.");
                }

                try
                {
                    // The service is stopped through a separate ServiceController, looked up by
                    // name. If it has not stopped within 30 seconds, the exception propagates and
                    // DeleteService never runs.
                    StopService(serviceName);
                    if (!DeleteService(service))
                    {
                        throw new ApplicationException($"Could not delete service '{serviceName}': {new Win32Exception().Message}");
                    }
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Null machine and database names connect to the local machine's active service database.
        /// </summary>
        private static IntPtr OpenScManager(int rights)
        {
            IntPtr scm = OpenSCManager(null, null, rights);
            if (scm == IntPtr.Zero)
            {
                throw new ApplicationException($"Could not connect to service control manager: {new Win32Exception().Message}");
            }

            return scm;
        }

        private static void StartService(IntPtr service)
        {
            if (!StartService(service, 0, null))
            {
                Log.Warn($"Could not start service: {new Win32Exception().Message}");
            }
        }

        private static void StopService(string serviceName)
        {
            using ServiceController controller = new ServiceController(serviceName);
            // The Stop call is skipped for a service that is already stopped; a service in any
            // other state gets the stop request.
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }
    }
}
