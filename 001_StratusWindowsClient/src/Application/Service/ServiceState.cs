namespace Stratus.WindowsClient.Application.Service
{
    /// <summary>
    /// State of an installed service. The values from Stopped on mirror the Win32 SERVICE_STATUS
    /// dwCurrentState codes; NotFound means no service of that name is installed.
    /// </summary>
    public enum ServiceState
    {
        Unknown = -1,
        NotFound = 0,
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
