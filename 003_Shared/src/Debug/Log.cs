using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Shared.Debug.Interfaces;

namespace Shared.Debug;

/// <summary>
/// Logging used throughout the client.
/// </summary>
public static class Log
{
    public delegate void LogLevelChanged(LogLevel logLevel);

    /// <summary>
    /// Gets the logger instance. Use the Logger property to get and set it.
    /// </summary>
    public static ILogTarget Logger { get; set; }

    /// <summary>
    /// Instance variable keeps track of the log level threshold.
    /// </summary>
    private static LogLevel _threshold = LogLevel.Debug;

    /// <summary>
    /// Gets or sets the log level threshold.
    /// </summary>
    public static LogLevel Level
    {
        get => _threshold;
        set
        {
            _threshold = value;
            // The cached flags let callers skip building expensive messages. Higher enum values
            // are more severe, so a level is logged when it is at or above the threshold.
            IsDebugEnabled = WillLogLevel(LogLevel.Debug);
            IsTraceEnabled = WillLogLevel(LogLevel.Trace);
            IsDumpEnabled = WillLogLevel(LogLevel.Dump);
            NotifyOnLogLevelChanged(value);
        }
    }

    private static bool WillLogLevel(LogLevel level)
    {
        return level >= _threshold;
    }

    public static bool IsDumpEnabled { get; private set; }

    public static bool IsTraceEnabled { get; private set; }

    public static bool IsDebugEnabled { get; private set; }

    static Log()
    {
        Logger = new ConsoleLog();
    }

    private static readonly Dictionary<string, string> SourceFileDictionary = [];

    private static void OutputLog(LogLevel level, string message, string sourceFile, string memberName, int lineNumber)
    {
        // Messages below the threshold are dropped before any formatting is done.
        if (!WillLogLevel(level)) { return; }

        string msg;
        // Caller details (file, member, line) are added only at Debug threshold or lower, for
        // example "Info : [FileLog - Log:42] text".
        if (_threshold <= LogLevel.Debug)
        {
            // The dictionary is never filled, because the store below only happens when the key
            // already exists. The name is therefore recomputed on every call.
            var sourceFileClassName = SourceFileDictionary.ContainsKey(sourceFile) ? SourceFileDictionary[sourceFile] : null;

            if (sourceFileClassName == null)
            {
                // With an empty caller path, GetFullPath resolves to the current directory, so its
                // folder name is shown.
                sourceFileClassName = Path.GetFileNameWithoutExtension(Path.GetFullPath(sourceFile).TrimEnd(Path.DirectorySeparatorChar));

                if (SourceFileDictionary.ContainsKey(sourceFile))
                    SourceFileDictionary[sourceFile] = sourceFileClassName;
            }

            msg = memberName != null
                ? $"{level} : [{sourceFileClassName} - {memberName}:{lineNumber}] {message}"
                : $"{level} : [{sourceFileClassName}:{lineNumber}] {message}";
        }
        else
        {
            msg = $"{level} : {message}";
        }

        InternalLog(level, msg);
    }

    /// <summary>
    /// Logs a message at trace level.
    /// </summary>
    /// <param name="message"> The message.</param>
    /// <param name="sourceFile">The source code file name.</param>
    /// <param name="memberName">The method name.</param>
    /// <param name="lineNumber">The source code line number.</param>
    public static void Trace(string message, [CallerFilePath] string sourceFile = "", [CallerMemberName] string memberName = null, [CallerLineNumber] int lineNumber = 0)
        => OutputLog(LogLevel.Trace, message, sourceFile, memberName, lineNumber);

    /// <summary>
    /// Logs a message at dump level.
    /// </summary>
    /// <param name="message"> The message.</param>
    /// <param name="sourceFile">The source code file name.</param>
    /// <param name="memberName">The method name of the current code.</param>
    /// <param name="lineNumber">The source code line number.</param>
    public static void Dump(string message, [CallerFilePath] string sourceFile = "", [CallerMemberName] string memberName = null, [CallerLineNumber] int lineNumber = 0)
        => OutputLog(LogLevel.Dump, message, sourceFile, memberName, lineNumber);


    /// <summary>
    /// Logs a message at debug level.
    /// </summary>
    /// <param name="message"> The message.</param>
    /// <param name="sourceFile">The source code file name.</param>
    /// <param name="memberName">The method name of the current code.</param>
    /// <param name="lineNumber">The source code line number.</param>
    public static void Debug(string message, [CallerFilePath] string sourceFile = "", [CallerMemberName] string memberName = null, [CallerLineNumber] int lineNumber = 0)
        => OutputLog(LogLevel.Debug, message, sourceFile, memberName, lineNumber);

    /// <summary>
    /// Logs a message at info level.
    /// </summary>
    /// <param name="message"> The message.</param>
    /// <param name="sourceFile">The source code file name.</param>
    /// <param name="memberName">The method name of the current code.</param>
    /// <param name="lineNumber">The source code line number.</param>
    public static void Info(string message, [CallerFilePath] string sourceFile = "", [CallerMemberName] string memberName = null, [CallerLineNumber] int lineNumber = 0)
        => OutputLog(LogLevel.Info, message, sourceFile, memberName, lineNumber);

    /// <summary>
    /// Logs a message at warn level.
    /// </summary>
    /// <param name="message"> The message.</param>
    /// <param name="sourceFile">The source code file name.</param>
    /// <param name="memberName">The method name of the current code.</param>
    /// <param name="lineNumber">The source code line number.</param>
    public static void Warn(string message, [CallerFilePath] string sourceFile = "", [CallerMemberName] string memberName = null, [CallerLineNumber] int lineNumber = 0)
        => OutputLog(LogLevel.Warn, message, sourceFile, memberName, lineNumber);

    /// <summary>
    /// Logs a message at error level.
    /// </summary>
    /// <param name="message"> The message.</param>
    /// <param name="sourceFile">The source code file name.</param>
    /// <param name="memberName">The method name of the current code.</param>
    /// <param name="lineNumber">The source code line number.</param>
    public static void Error(string message, [CallerFilePath] string sourceFile = "", [CallerMemberName] string memberName = null, [CallerLineNumber] int lineNumber = 0)
        => OutputLog(LogLevel.Error, message, sourceFile, memberName, lineNumber);

    /// <summary>
    /// Logs a message at error level with exception.
    /// </summary>
    /// <param name="exception">The exception.</param>
    /// <param name="message"> The message.</param>
    /// <param name="sourceFile">The source code file name.</param>
    /// <param name="memberName">The method name of the current code.</param>
    /// <param name="lineNumber">The source code line number.</param>
    public static void Error(Exception exception, string message, [CallerFilePath] string sourceFile = "", [CallerMemberName] string memberName = null, [CallerLineNumber] int lineNumber = 0)
        => OutputLog(LogLevel.Error, $"{message}: {exception}", sourceFile, memberName, lineNumber);

    /// <summary>
    /// Logs a message at fatal level.
    /// </summary>
    /// <param name="message"> The message.</param>
    /// <param name="sourceFile">The source code file name.</param>
    /// <param name="memberName">The method name of the current code.</param>
    /// <param name="lineNumber">The source code line number.</param>
    public static void Fatal(string message, [CallerFilePath] string sourceFile = "", [CallerMemberName] string memberName = null, [CallerLineNumber] int lineNumber = 0)
        => OutputLog(LogLevel.Fatal, message, sourceFile, memberName, lineNumber);

    /// <summary>
    /// Logs raw output without adding log level and source code line number.
    /// </summary>
    /// <param name="output">The message.</param>
    public static void Raw(string output) => InternalLog(_threshold, output);

    /// <summary>
    /// Logs a message to the selected logger.
    /// </summary>
    /// <param name="level">The log level of the log entry.</param>
    /// <param name="outputString">The string to be output to the logger.</param>
    private static void InternalLog(LogLevel level, string outputString)
    {
        // Masking runs on every message, including raw and trace-listener output, before it
        // reaches any target. A null Logger would throw here.
        Logger.Log(DateTime.UtcNow, level, outputString.MaskJsonValue());
    }

    private static string MaskJsonValue(this string outputString)
    {
        return outputString
            .MaskJsonValue("password")
            .MaskJsonValue("spaKey")
            .MaskJsonValue("ag_url");
    }

    private static string MaskJsonValue(this string outputString, string key)
    {
        // This is a cheap substring check that avoids building a regex when the key is absent.
        if (!outputString.Contains(key, StringComparison.OrdinalIgnoreCase))
        {
            return outputString;
        }

        // Only a JSON string value directly after the quoted key is replaced, with escaped
        // characters handled. For example, "password":"a\"b" becomes "password":"******". Numbers
        // and unquoted values are left as they are.
        string strongPasswordPattern = "(?<=" + key + "\"\\s*:\\s*\")[^\"\\\\]*(?:\\\\.[^\"\\\\]*)*(?=\")";
        // A new compiled regex is built on each call where the key appears, which is costly per
        // message.
        var strongRegex = new Regex(strongPasswordPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        outputString = strongRegex.Replace(outputString, "******");

        return outputString;
    }

    private static void NotifyOnLogLevelChanged(LogLevel logLevel)
    {
        OnLogLevelChanged?.Invoke(logLevel);
    }

    public static LogLevelChanged OnLogLevelChanged;
}
