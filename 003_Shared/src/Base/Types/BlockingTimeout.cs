/*
 * Provides a blocking wait whose length doubles after each full wait. The wait starts at 1000 ms
 * and is capped at the maximum. Another thread can cut the wait short with Cancel, which makes
 * Timeout throw OperationCanceledException.
 */
using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Base.Types;

internal class BlockingTimeout
{
	private const int DefaultTimeoutMilliseconds = 1000;

	private readonly int _maxTimeoutMilliseconds;
	private CancellationTokenSource _timeoutCancellationTokenSource;
	private int _currentTimeout;

	public BlockingTimeout(int maxTimeoutMilliseconds = 60000)
	{
		_maxTimeoutMilliseconds = maxTimeoutMilliseconds;
		_timeoutCancellationTokenSource = new CancellationTokenSource();
		_currentTimeout = DefaultTimeoutMilliseconds;
	}

	public void Timeout()
	{
		Log.Debug("Starting timeout");
		// Cancel, whether called before or during the wait, makes WaitOne return true. After
		// Dispose the source is null, so the condition is false and no wait happens.
		if (_timeoutCancellationTokenSource?.Token.WaitHandle.WaitOne(_currentTimeout) == true)
		{
			Log.Debug("Timeout was cancelled!");
			_timeoutCancellationTokenSource?.Dispose();
			// A fresh source consumes the cancellation, so the next Timeout waits again. The
			// current length is kept.
			_timeoutCancellationTokenSource = new CancellationTokenSource();
			throw new OperationCanceledException();
		}

		// With the default 60000 maximum, successive waits are 1000, 2000, 4000, 8000, 16000,
		// 32000 and then 60000 ms.
		_currentTimeout *= 2;
		if (_currentTimeout > _maxTimeoutMilliseconds)
		{
			_currentTimeout = _maxTimeoutMilliseconds;
		}

		Log.Debug($"Timeout increased to '{_currentTimeout}'");
	}

	public void Reset()
	{
		Log.Debug($"Timeout was reset to default value '{_currentTimeout}'");
		_currentTimeout = DefaultTimeoutMilliseconds;
	}

	public void Cancel()
	{
		_timeoutCancellationTokenSource?.Cancel();
	}
	
	public void Dispose()
	{
		_timeoutCancellationTokenSource?.Dispose();
		_timeoutCancellationTokenSource = null;
	}
}
