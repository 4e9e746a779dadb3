/*
 * Forwards System.Diagnostics trace output to Log.Raw, dropping null messages; Write and WriteLine
 * behave identically.
 */
using System.Diagnostics;

namespace Shared.Debug;

public class LogTraceListener : TraceListener
{
    public override void Write(string message) {  if (message != null) { Log.Raw(message); } }
    public override void WriteLine(string message) { if (message!=null) { Log.Raw(message); } }
}
