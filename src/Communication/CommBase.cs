using System;
using System.Collections;
using System.Collections.Generic;

namespace SyteVia.Common.Communication
{
	/// <summary>
	/// Base for the classes that talk to a remote end. A failed call is made again through
	/// OnRetry, up to MaxRetryCount times for each retry delegate type.
	/// </summary>
	public abstract class CommBase
	{
		#region Private Fields

		private readonly object _retryLock = new object();
		private readonly Dictionary<Type, int> _retryCounts = new Dictionary<Type, int>();
		private int _maxRetryCount;

		#endregion

		#region Properties

		/// <summary>
		/// How many times a failed call is made again. Defaults to 0 (no retry)
		/// </summary>
		public int MaxRetryCount
		{
			get
			{
				return _maxRetryCount;
			}
			set
			{
				_maxRetryCount = value;
			}
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// Sets the count of tries of the given delegate type back to 0
		/// </summary>
		protected void InitializeRetryCount(Type retryType)
		{
			lock (_retryLock)
			{
				_retryCounts[retryType] = 0;
			}
		}

		/// <summary>
		/// Calls the retry function again while its delegate type is under MaxRetryCount
		/// </summary>
		/// <param name="retryFunction">The call to make again</param>
		/// <param name="asynchronous">True when the retry function queues its own work</param>
		/// <param name="arguments">The arguments of the call, or null to pass the state alone</param>
		/// <param name="exception">The error that made the call fail</param>
		/// <param name="state">State object that was passed into the failed call</param>
		protected RetryEventArgs OnRetry(Delegate retryFunction, bool asynchronous, ArrayList arguments, Exception exception, object state)
		{
			RetryEventArgs retry = new RetryEventArgs();
			Type retryType = retryFunction.GetType();

			lock (_retryLock)
			{
				int count;
				_retryCounts.TryGetValue(retryType, out count);

				//at the limit, nothing is called
				if (count >= MaxRetryCount)
				{
					return retry;
				}

				_retryCounts[retryType] = count + 1;
			}

			object[] parameters = (arguments != null) ? arguments.ToArray() : new object[] { state };

			retry.RetryFunctionCalled = true;
			retry.RetryFunctionReturnValue = retryFunction.DynamicInvoke(parameters);

			return retry;
		}

		#endregion
	}
}
