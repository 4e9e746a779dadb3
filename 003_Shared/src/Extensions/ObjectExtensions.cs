using System.ComponentModel;
using System.Net;

namespace Shared.Extensions;

public static class ObjectExtensions
{
    /// <summary>
    /// The runtime class name, for logs, e.g. "LoggedInState".
    /// </summary>
    public static string PrintClassName(this object? value)
    {
        return value?.GetType().Name ?? "null";
    }

    /// <summary>
    /// The message with the native error code where the exception carries one.
    /// </summary>
    public static string GetMessage(this Exception exception)
    {
        return exception is Win32Exception win32Exception
            ? $"{exception.Message} (error {win32Exception.NativeErrorCode})"
            : exception.Message;
    }

    public static string ToLogString(this IPHostEntry entry)
    {
        return $"Host '{entry.HostName}': addresses [{entry.AddressList.ToArrayString()}], aliases [{entry.Aliases.ToArrayString()}].";
    }
}
