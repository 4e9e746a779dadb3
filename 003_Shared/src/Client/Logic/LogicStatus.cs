namespace Shared.Client.Logic;

/// <summary>
/// Tells whether a logic object is busy in an async process or idle.
/// </summary>
public enum LogicStatus
{
    Working, // Logic object is working in an async process
    Idle     // Logic object is in idle state
}
