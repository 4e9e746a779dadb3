/*
 * Builds a TraceSource whose switch follows the current Log.Level and whose only listener forwards
 * to Log.Raw.
 */
using System.Diagnostics;

namespace Shared.Debug;

public static class LogTraceSourceCreator
{
    public static TraceSource CreateDefaultTraceSource(string name)
    {
        SourceLevels level;
        switch (Log.Level)
        {
            case LogLevel.Debug: level = SourceLevels.Verbose; break;
            case LogLevel.Trace: level = SourceLevels.All; break;
                case LogLevel.Dump: level = SourceLevels.All; break;
            // Info and every other level turn tracing off; the level is read once, so later
            // Log.Level changes leave existing sources unchanged.
            default: level = SourceLevels.Off; break;
        }
        return new TraceSource(name) { Switch = { Level = level }, Listeners = { new LogTraceListener() } };
    }
}
