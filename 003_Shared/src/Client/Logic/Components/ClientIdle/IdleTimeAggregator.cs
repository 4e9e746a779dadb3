namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Measures idle time on its own clock, resetting whenever the system idle counter fails to grow.
/// </summary>
public class IdleTimeAggregator
{
    private DateTimeOffset _lastInteraction = DateTimeOffset.UtcNow;
    private uint _lastSystemSecondsIdle;

    public int GetSecondsIdle(int systemSecondsIdle)
    {
        // Negative input counts as 0 and the result is capped at int.MaxValue.
        var s = GetSecondsIdle((uint)(systemSecondsIdle < 0 ? 0 : systemSecondsIdle));
        return s < int.MaxValue ? (int)s : int.MaxValue;
    }

    public uint GetSecondsIdle(uint systemSecondsIdle)
    {
        var now = DateTimeOffset.UtcNow;
        // A counter that did not grow means new input, which resets idle time. Example: readings
        // 30 and then 2 mean the user acted, so idle time starts again from now.
        if (systemSecondsIdle <= _lastSystemSecondsIdle)
        {
            _lastInteraction = now;
        }

        var derivedSecondsIdleDouble = (now - _lastInteraction).TotalSeconds;

        _lastSystemSecondsIdle = systemSecondsIdle;
        // Derived from elapsed wall time, not the system value, and capped at uint.MaxValue.
        return derivedSecondsIdleDouble < uint.MaxValue ? (uint)derivedSecondsIdleDouble : uint.MaxValue;
    }

    public void SetSecondsIdle(int newSecondsIdle)
    {
        SetSecondsIdle((uint)(newSecondsIdle < 0 ? 0 : newSecondsIdle));
    }

    /// <summary>
    /// Restarts the clock now and stores the baseline for the next comparison.
    /// </summary>
    public void SetSecondsIdle(uint newSecondsIdle)
    {
        _lastInteraction = DateTimeOffset.UtcNow;
        _lastSystemSecondsIdle = newSecondsIdle;
    }
}
