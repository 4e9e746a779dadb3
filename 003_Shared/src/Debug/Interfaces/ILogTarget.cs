/*
 * Receives each log entry with its time, its level and the formatted text.
 */
namespace Shared.Debug.Interfaces;

public interface ILogTarget
{
    void Log(DateTime time, LogLevel level, string output);
}
