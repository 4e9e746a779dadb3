namespace Shared.Debug;

/// <summary>
/// Ordered from most to least verbose; threshold checks compare by numeric value. The values
/// from Dump on are shared with the native proxy's log callback.
/// </summary>
public enum LogLevel
{
    /// <summary>Everything, including the native libraries' own logging.</summary>
    Level2 = -1,
    Dump,
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal,
    /// <summary>Nothing is logged.</summary>
    Off
}

public enum OperatingSystem
{
    Osx,
    Windows,
    Linux
}
