using System.Runtime.CompilerServices;

namespace Shared.Debug;

/// <summary>
/// Short form of <see cref="Log"/> for the service side; the caller's file, member and line are
/// kept as if Log had been called directly.
/// </summary>
public static class SLog
{
    public static void Debug(string message, [CallerFilePath] string sourceFile = "", [CallerMemberName] string memberName = null, [CallerLineNumber] int lineNumber = 0)
        => Log.Debug(message, sourceFile, memberName, lineNumber);

    public static void Info(string message, [CallerFilePath] string sourceFile = "", [CallerMemberName] string memberName = null, [CallerLineNumber] int lineNumber = 0)
        => Log.Info(message, sourceFile, memberName, lineNumber);

    public static void Error(string message, [CallerFilePath] string sourceFile = "", [CallerMemberName] string memberName = null, [CallerLineNumber] int lineNumber = 0)
        => Log.Error(message, sourceFile, memberName, lineNumber);
}
