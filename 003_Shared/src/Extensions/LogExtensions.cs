using Shared.Debug;

namespace Shared.Extensions;

public static class LogExtensions
{
    /// <summary>
    /// Prefixes a log message with the name of the part that writes it, e.g. "[Gateway A] Connected".
    /// </summary>
    public static string CreateCallerLog(this string debugName, string message)
    {
        return $"[{debugName}] {message}";
    }

    /// <summary>
    /// Reads a level name as given on the command line or in settings, ignoring case ("debug"
    /// gives Debug); anything else, numbers included, gives null.
    /// </summary>
    public static LogLevel? ToLogLevel(this string level)
    {
        if (string.IsNullOrWhiteSpace(level) || int.TryParse(level, out _))
        {
            return null;
        }

        return Enum.TryParse(level.Trim(), true, out LogLevel parsed) ? parsed : null;
    }
}
