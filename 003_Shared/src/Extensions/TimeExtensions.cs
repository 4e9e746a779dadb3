/*
 * Converts Unix seconds to a UTC DateTime and tests whether a time lies more than a given number
 * of seconds in the past.
 */
using System;

namespace Shared.Extensions;

public static class TimeExtensions
{
    public static DateTime UnixToUtc(this long seconds) {
        return DateTime.UnixEpoch.ToUniversalTime().AddSeconds(seconds);
    }

    public static bool IsEarlierThanSecondsAgo(this DateTime utcDateTime, int seconds)
    {
        // Local and unspecified kinds are converted to UTC first. The test is strict, so a time
        // exactly that many seconds ago returns false.
        var utc = utcDateTime.ToUniversalTime();
        var totalSeconds = (DateTime.UtcNow - utc).TotalSeconds;
        return totalSeconds > seconds;
    }
}
