/*
 * Decides when a retry is due from a base interval plus an accumulated extension. The window is
 * measured from a start time that the first check sets lazily. RetryTimerIncreasing grows the
 * interval after each due check, up to a threshold.
 */
using System;

namespace Shared.Base.Types;

public class RetryTimer
{
	protected TimePassed Interval => _interval + _intervalExtension;
	public enum TimerState
	{
		Due,
		Running,
		Paused,
		/// <summary>Not started yet; Start makes it Running.</summary>
		NotRunning,
	}
	
	private TimePassed _interval;
	private TimePassed _intervalExtension;
	private readonly TimerState _defaultState;
	private Time? _startTime;

	public TimerState State { get; set; }

	public RetryTimer(TimePassed interval, TimerState defaultState = TimerState.Running)
	{
		_interval = interval;
		_intervalExtension = 0.0;
		_defaultState = defaultState;
		State = defaultState;
	}

	public void Start(Time now)
	{
		State = TimerState.Running;
		_startTime = now;
	}
	
	public virtual bool IsDue(Time now)
	{
		// IsDue treats Running and NotRunning alike and measures elapsed time. Due always reports
		// true, and Paused always reports false.
		return State switch
		{
			TimerState.Due => true,
			TimerState.Paused => false,
			_ => HasIntervalPassed(now)
		};
	}

	private bool HasIntervalPassed(Time now)
	{
		// The first check starts the window at now, so it returns true only for an interval of
		// zero or less.
		var startTime = _startTime ?? (_startTime = now).Value;
		var timePassed = now - startTime;
		// Example: interval 5 and start 10 give false at 14. At 15 the result is true and the
		// window restarts at 15.
		if (timePassed >= Interval)
		{
			_startTime = now;
			return true;
		}
		return false;
	}

	public void ResetToDefault()
	{
		State = _defaultState;
		_intervalExtension = (0.0);
		// Clearing the start time makes the next check open a new window.
		_startTime = null;
	}

	public void ExtendInterval(TimePassed extension)
	{
		_intervalExtension += extension;
	}
}

public class RetryTimerIncreasing : RetryTimer
{
	private readonly TimePassed _threshold;

	public RetryTimerIncreasing(TimePassed interval, TimePassed threshold, TimerState defaultState = TimerState.Running) 
		: base(interval, defaultState)
	{
		_threshold = threshold;
		// Runs after the base constructor, so an invalid threshold still throws but no object is
		// returned.
		if (threshold < interval)
		{
			throw new InvalidOperationException("Threshold can't be lower than interval");
		}
	}

	public override bool IsDue(Time now)
	{
		var isDue = base.IsDue(now);
		if (isDue && Interval <= _threshold)
		{
			// Each due check roughly doubles the interval until it reaches the threshold. Example:
			// interval 2 and threshold 10 become 4, 8, 10, and then stay at 10 because the
			// extension is 0.
			var extension = Interval.Min(_threshold - Interval);
			ExtendInterval(extension);
		}

		return isDue;
	}
}
