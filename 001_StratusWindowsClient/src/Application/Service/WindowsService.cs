/*
 * Hosts an ISystemService as a Windows service. The static StartAsync hands an instance to
 * ServiceBase.Run, OnStart launches the system service without waiting for it, and both OnStop and
 * Dispose block on its DisposeAsync. Failures in start, stop, disposal and event-log setup are
 * logged rather than propagated.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Stratus.WindowsClient.Application.Service
{
    public class WindowsService : ServiceBase
    {
        private const string DefaultServiceName = "Evsatix SDP Client Service";
        private readonly ISystemService _systemService;

        /// <summary>
        /// Protected, so instances come from the static StartAsync or from a subclass. The service
        /// accepts stop, shutdown, power and session-change events but not pause.
        /// </summary>
        protected WindowsService(ISystemService systemService, string serviceName = DefaultServiceName)
        {
            _systemService = systemService;
            ServiceName = serviceName;
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            CanPauseAndContinue = false;
            CanShutdown = true;
            CanStop = true;
        }

        public static async Task StartAsync(ISystemService service, string serviceName = DefaultServiceName)
        {
            await StartAsync(new WindowsService(service, serviceName));
        }

        /// <summary>
        /// ServiceBase.Run blocks until the service stops, so this returns only then and completes
        /// synchronously despite its signature.
        /// </summary>
        public static async Task StartAsync(WindowsService service)
        {
            ServiceBase.Run(service);
        }

        /// <summary>
        /// The flag is forwarded as given; the OnStart path always passes false.
        /// </summary>
        private async Task StartAsync(bool blocking = false)
        {
            await _systemService.StartServiceAsync(blocking);
        }

        protected override void Dispose(bool disposing)
        {
            Log.Debug($"Disposing service '{disposing}'.");
            base.Dispose(disposing);

            try
            {
                // Blocks the calling thread until disposal finishes, and a thrown exception is
                // logged instead of escaping Dispose.
                _systemService.DisposeAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Warn($"DisposeAsync failed during Dispose: {e}");
            }
        }

        protected override void OnStart(string[] args)
        {
            Log.Debug("Starting service.");
            base.OnStart(args);

            // The source is registered before the entry is written. Creating a source needs
            // administrative rights, and EnsureEventSource only logs a failure to do so.
            EnsureEventSource(ServiceName);

            try
            {
                EventLog.WriteEntry(ServiceName, "Service starting", EventLogEntryType.Information);
            }
            catch
            {
                // Ignore event log failures, continue with fire-and-forget start.
            }

            // Not awaited, so OnStart returns to the service control manager at once, and start
            // errors surface only inside RunStartAsync.
            _ = RunStartAsync();
        }

        private async Task RunStartAsync()
        {
            try
            {
                await StartAsync(false);
            }
            catch (Exception e)
            {
                Log.Error($"Service start failed: {e}");
                try
                {
                    // Stopping after a failed start runs OnStop, which disposes the system
                    // service.
                    Stop();
                }
                catch (Exception stopException)
                {
                    Log.Warn($"Stop after failed start threw: {stopException}");
                }
            }
        }

        protected override void OnStop()
        {
            Log.Debug("Stopping service.");
            base.OnStop();

            try
            {
                // Disposal is requested here and again from Dispose, and an exception on either
                // path is only logged.
                _systemService.DisposeAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Warn($"DisposeAsync failed during OnStop: {e}");
            }
        }

        private static void EnsureEventSource(string source)
        {
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(new EventSourceCreationData(source, "Application"));
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Unable to ensure event source '{source}': {e.Message}");
            }
        }
    }
}
