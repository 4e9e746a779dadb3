using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// Flags a suspend or stall when the wall clock advances much more than the thread slept. After a
/// detection, the loop ends and the flag stays set until the next Start.
/// </summary>
public class TimingMonitor : IDisposable
{
    private Thread? _monitoringThread;
    private volatile bool _stopRequested; // Flag to signal the thread to stop
    private volatile bool _sleepDetected; // Indicates if a sleep event was detected
    private bool _disposed; // For IDisposable pattern

    private readonly int _sleepTimeMillis; // Time to sleep between checks
    private readonly int _maxRunTime; // Max allowed interval between checks
    private readonly ITimeProvider _timeProvider; // Time provider for testability

    // Constructor with customizable sleep time and buffer
    public TimingMonitor(int sleepTimeMillis = 1000, int bufferTimeMillis = 500, ITimeProvider? timeProvider = null)
    {
        _sleepTimeMillis = sleepTimeMillis;
        // With the defaults, 1000 + 500 means a gap over 1500 ms between checks counts as sleep.
        _maxRunTime = _sleepTimeMillis + bufferTimeMillis;

        _timeProvider = timeProvider ?? new SystemTimeProvider();
    }

    public bool SleepDetected()
    {
        // Throws before Start and also after Stop, because Stop clears the thread reference.
        if (_monitoringThread == null)
            throw new ThreadStateException("Monitoring thread not started.");
        return _sleepDetected;
    }

    // Initializes and starts the monitoring thread
    public void Start()
    {
        // Check if already started
        if (_monitoringThread != null)
        {
            // Restarting is only possible after Stop or Dispose has cleared the thread.
            throw new InvalidOperationException("Monitor is already started.");
        }

        _stopRequested = false;
        _sleepDetected = false;

        // Thread entry point
        _monitoringThread = new Thread(() =>
        {
            try
            {
                DateTime lastCheckTime = _timeProvider.UtcNow;

                while (!_stopRequested)
                {
                    // turnover control to other threads, equivalent to thread.Sleep
                    Thread.Sleep(_sleepTimeMillis);

                    // check if stop was requested
                    if (_stopRequested)
                        break;

                    DateTime now = _timeProvider.UtcNow;
                    double elapsedMs = (now - lastCheckTime).TotalMilliseconds;

                    if (elapsedMs > _maxRunTime)
                    {
                        _sleepDetected = true;
                        break;
                    }

                    lastCheckTime = now;
                }
            }
            catch (ThreadInterruptedException)
            {
                Log.Debug("Monitoring thread interrupted.");
            }
            catch (Exception ex)
            {
                Log.Error("Unexpected error while monitoring: " + ex.Message);
            }
        })
        {
            // A background thread does not keep the process alive if Stop is never called.
            IsBackground = true,
            Name = "TimingMonitorThread"
        };

        // Start the monitoring thread
        _monitoringThread.Start();
    }

    // Stops the monitoring thread gracefully
    public void Stop()
    {
        // If thread is not running or already finished, clear reference and return
        if (_monitoringThread == null || !_monitoringThread.IsAlive)
        {
            _monitoringThread = null;
            return;
        }

        // Signal thread to stop
        _stopRequested = true;

        // Wait for the thread to exit gracefully
        if (!_monitoringThread.Join(_sleepTimeMillis * 2))
        {
            Log.Warn("Thread join timeout reached. Interrupting thread...");
            _monitoringThread.Interrupt();
        }

        // Wait for thread to exit after interrupt
        _monitoringThread.Join();

        // Clear thread reference
        _monitoringThread = null;
    }

    // Implements IDisposable to clean up resources
    public void Dispose()
    {
        if (_disposed)
            return;

        // Stop runs before the flag is set, so a throwing Stop leaves Dispose retryable.
        Stop();
        _disposed = true;
    }
}
