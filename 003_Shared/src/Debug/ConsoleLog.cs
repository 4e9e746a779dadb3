using System;
using System.Runtime.CompilerServices;
using Shared.Debug.Interfaces;

namespace Shared.Debug
{
    /// <summary>
    /// Write logging output directly to Console or to DebugConsole.
    /// </summary>
    public class ConsoleLog : ILogTarget
    {
        private readonly bool _includeTimestamp;
        private readonly bool _useDebugConsole;

        /// <param name="includeTimestamp">Set whether the timestamp should be included in output.</param>
        /// <param name="useDebugConsole">Use the debug console instead of regular console.</param>
        public ConsoleLog(bool includeTimestamp = true, bool useDebugConsole = false)
        {
            _includeTimestamp = includeTimestamp;
            _useDebugConsole = useDebugConsole;
        }

        /// <summary>
        /// Any level not listed here, such as Trace or Dump, is shown in gray.
        /// </summary>
        private static ConsoleColor TextColor(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Debug:
                    return ConsoleColor.Cyan;
                case LogLevel.Error:
                    return ConsoleColor.Red;
                case LogLevel.Fatal:
                    return ConsoleColor.DarkRed;
                case LogLevel.Info:
                    return ConsoleColor.White;
                case LogLevel.Warn:
                    return ConsoleColor.Yellow;
                default:
                    return ConsoleColor.Gray;
            }
        }

        /// <summary>
        /// Sets the log entry color.
        /// </summary>
        /// <param name="level">The log level.</param>
        private void SetColor(LogLevel level)
        {
            Console.ForegroundColor = TextColor(level);
        }

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Log(DateTime time, LogLevel level, string output)
        {
            SetColor(level);
            // The time is always converted to UTC and written in ISO 8601 form with milliseconds,
            // for example "[2024-05-01T13:45:07.123Z] text".
            var line = _includeTimestamp
                ? "[" + time.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") + "] " +
                  output
                : output;
            // When the debug console is selected, the color is still set but nothing is written.
            if (_useDebugConsole) return;
            Console.WriteLine(line);
        }
    }
}
