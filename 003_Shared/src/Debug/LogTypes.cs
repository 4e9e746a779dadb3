namespace Shared.Debug;

/// <summary>
/// Ordered from most to least verbose; threshold checks compare by numeric value.
/// </summary>
public enum LogLevel
{
    Dump,
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal
}

public enum OperatingSystem
{
    Osx,
    Windows,
    Linux
}
