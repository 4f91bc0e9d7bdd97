using System;

namespace SyteVia.Common.Communication
{
	/// <summary>
	/// Tells whether CommBase.OnRetry called the retry function, and what that call returned.
	/// </summary>
	public class RetryEventArgs : EventArgs
	{
		#region Private Fields

		private bool _retryFunctionCalled;
		private object _retryFunctionReturnValue;

		#endregion

		#region Properties

		public bool RetryFunctionCalled
		{
			get
			{
				return _retryFunctionCalled;
			}
			set
			{
				_retryFunctionCalled = value;
			}
		}

		public object RetryFunctionReturnValue
		{
			get
			{
				return _retryFunctionReturnValue;
			}
			set
			{
				_retryFunctionReturnValue = value;
			}
		}

		#endregion
	}
}
