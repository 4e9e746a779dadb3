/*
 * Time is a point in seconds since a start instant captured once when the type is initialized, and
 * TimePassed is a span in seconds. Subtracting two Times gives a TimePassed, and adding a
 * TimePassed to a Time gives a Time. Both convert implicitly from double, which lets the operators
 * return plain arithmetic results. ComputeBackoff produces a randomized retry delay.
 */
using System;

namespace Shared.Base.Types;

public struct Time
{
	private static readonly DateTime StartTime = DateTime.UtcNow;

	internal readonly double SecondsSinceStart;

	private Time(double secondsSinceStart = 1.0f)
	{
		SecondsSinceStart = secondsSinceStart;
	}

	public DateTimeOffset ToDateTimeOffset()
	{
		// The result is in UTC, because StartTime comes from DateTime.UtcNow and the offset is
		// zero.
		return new DateTimeOffset(StartTime.AddSeconds(SecondsSinceStart), TimeSpan.Zero);
	}

	public override string ToString() => $"[time:{SecondsSinceStart}]";

	public static Time GetTimeInSecondsSinceStart() =>
		new((DateTime.UtcNow - StartTime).TotalSeconds);

	public static Time operator ++(Time currentTime)
	{
		return new Time(currentTime.SecondsSinceStart + 1.0f);
	}

	public static implicit operator Time(double seconds)
	{
		// Narrowing to float keeps about seven significant digits, so 1234.56789 becomes about
		// 1234.568.
		return new Time((float)seconds);
	}

	public static TimePassed operator +(Time lhs, Time rhs)
	{
		return lhs.SecondsSinceStart + rhs.SecondsSinceStart;
	}

	public static TimePassed operator -(Time lhs, Time rhs)
	{
		return lhs.SecondsSinceStart - rhs.SecondsSinceStart;
	}

	public static bool operator >=(Time lhs, Time rhs)
	{
		return lhs.SecondsSinceStart >= rhs.SecondsSinceStart;
	}

	public static bool operator <=(Time lhs, Time rhs)
	{
		return lhs.SecondsSinceStart <= rhs.SecondsSinceStart;
	}

	public static TimeSpan ComputeBackoff(int attempt)
	{
		// Delay lies between cap/2 and cap. Attempt 1 gives 2.5–5 s, attempt 3 gives 10–20 s, and
		// from attempt 6 on the cap is 120, giving 60–120 s.
		var cap = Math.Min(5.0 * Math.Pow(2, attempt - 1), 120);
		return TimeSpan.FromSeconds(cap / 2 + Random.Shared.NextDouble() * (cap / 2));
	}
}

public struct TimePassed
{
	private readonly double _seconds;

	private TimePassed(double seconds)
	{
		_seconds = seconds;
	}

	public override string ToString() => $"delta:{_seconds}";

	public TimePassed Min(TimePassed other)
	{
		return this < other ? this : other;
	}

	public static TimePassed operator +(TimePassed start, TimePassed passed)
	{
		return start._seconds + passed._seconds;
	}

	public static TimePassed operator -(TimePassed start, TimePassed passed)
	{
		return start._seconds - passed._seconds;
	}

	/// <summary>
	/// Placed in TimePassed because it needs the private _seconds. The double result becomes a Time
	/// through the implicit conversion.
	/// </summary>
	public static Time operator +(Time start, TimePassed passed)
	{
		return start.SecondsSinceStart + passed._seconds;
	}

	public static implicit operator TimePassed(double seconds)
	{
		return new TimePassed(seconds);
	}

	public static bool operator >=(TimePassed lhs, TimePassed rhs)
	{
		return lhs._seconds >= rhs._seconds;
	}

	public static bool operator <=(TimePassed lhs, TimePassed rhs)
	{
		return lhs._seconds <= rhs._seconds;
	}
	
	public static bool operator >(TimePassed lhs, TimePassed rhs)
	{
		return lhs._seconds > rhs._seconds;
	}

	public static bool operator <(TimePassed lhs, TimePassed rhs)
	{
		return lhs._seconds < rhs._seconds;
	}
}
