namespace Stratus.WindowsClient.Application.Service
{
    /// <summary>
    /// State of an installed service: the Win32 SERVICE_STATUS dwCurrentState code (1 and up), or
    /// NotFound when no service of that name is installed.
    /// </summary>
    public enum ServiceState
    {
        Unknown = -1,
        NotFound = 0
    }
}
