/*
 * Hands out a callback that records the outcome of a request, and lets the owner poll for that
 * outcome and then take it once. The callback and the readers share one stored result, guarded by
 * a single lock, so ResultCollected and GetResult see it whole.
 */
using System;
using System.Threading;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel
{
	/// <summary>
	/// A controller object to handle blocking requests.
	/// </summary>
	public class ControlChannelRequestHandler : IControlChannelRequestHandler
	{
		private readonly string _debugName;
		private readonly object _requestLock;
		private readonly AutoResetEvent _waitForResult;
		/// <summary>
		/// Null means no result has been collected yet, or GetResult has already taken it. A second
		/// callback before any read replaces the first.
		/// </summary>
		private AsyncRequestResult<bool>? _result;

		public ControlChannelRequestHandler(string debugName)
		{
			_debugName = debugName;

			_requestLock = new();
			_waitForResult = new(false);
		}

		/// <summary>
		/// Create a request.
		/// </summary>
		public Action<AsyncRequestResult<bool>, string> CreateRequest()
		{
			return CollectResult;
		}

		private void CollectResult(AsyncRequestResult<bool> requestResult, string requesterName)
		{
			lock (_requestLock)
			{
				Log.Trace(_debugName.CreateCallerLog($"Collected result for '{requesterName}' with result '{requestResult.Result}' and exception '{requestResult.Exception}'."));
				if (!requestResult.Result)
				{
					Log.Debug(_debugName.CreateCallerLog($"Request for '{requesterName}' failed with exception '{requestResult.Exception}'."));
				}
				_result = new AsyncRequestResult<bool>(requestResult.Result, requestResult.Exception);
				_waitForResult.Set();
			}
		}

		/// <summary>
		/// Fetch the request result.
		/// </summary>
		/// <returns>the result for that request</returns>
		public bool GetResult()
		{
			lock (_requestLock)
			{
				var res = _result;
				// Clearing the result before reading it makes each result readable only once. A
				// repeat call returns false until the callback runs again.
				_result = null;
				if (res?.Exception != null)
				{
					// A stored exception is thrown to the reader instead of returning false. The
					// result has already been cleared at this point.
					throw res.Exception;
				}

				return res?.Result ?? false;
			}
		}

		public bool ResultCollected()
		{
			lock (_requestLock)
			{
				return _result != null;
			}
		}
	}
}
