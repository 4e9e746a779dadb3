/*
 * Measures wall-clock duration from construction to Stop and formats it as seconds with two
 * decimals; for example, 1.234 s gives "1.23".
 */
using System;

namespace Shared.Base.Types
{
	public class Timing
	{
		private readonly DateTime _start;
		private DateTime _end;

		public Timing()
		{
			_start = DateTime.UtcNow;
		}

		public void Stop()
		{
			_end = DateTime.UtcNow;
		}

		/// <summary>
		/// Needs Stop first: otherwise _end keeps its default DateTime and the result is a large
		/// negative number. The format uses the current culture's decimal separator.
		/// </summary>
		public string DiffString()
		{
			return TimeDiffString(_start, _end);
		}

		static double TimeDiff(DateTime start, DateTime now)
		{
			return Math.Round((now - start).TotalSeconds, 2);
		}

		static string TimeDiffString(DateTime start, DateTime now)
		{
			return $"{TimeDiff(start, now):0.00}";
		}
	}
}
