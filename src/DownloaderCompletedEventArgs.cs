/*
 * Carries the outcome of a download or ping to DownloaderCompleted and PingCompleted handlers: the
 * saved path and name, the caller's state, and whether it was canceled, failed with an exception
 * or succeeded. Every member is a plain settable field with no checks tying Successful, Canceled
 * and Exception together.
 */
using System;

namespace SyteVia.Common.FileDownloader
{
	/// <summary>
	/// The outcome of a download or a ping.
	/// </summary>
	public class DownloaderCompletedEventArgs : EventArgs
	{
		#region Private Fields

		private string _filePath;
		private string _fileName;
		/// <summary>
		/// Handed back from the state argument of Download, DownloadAsynch or Ping, as the tests
		/// check.
		/// </summary>
		private object _state;
		private bool _canceled;
		private Exception _exception;
		private bool _successful;

		#endregion

		#region Properties

		public string FilePath
		{
			get
			{
				return _filePath;
			}
			set
			{
				_filePath = value;
			}
		}

		public string FileName
		{
			get
			{
				return _fileName;
			}
			set
			{
				_fileName = value;
			}
		}

		public object State
		{
			get
			{
				return _state;
			}
			set
			{
				_state = value;
			}
		}

		public bool Canceled
		{
			get
			{
				return _canceled;
			}
			set
			{
				_canceled = value;
			}
		}

		public Exception Exception
		{
			get
			{
				return _exception;
			}
			set
			{
				_exception = value;
			}
		}

		public bool Successful
		{
			get
			{
				return _successful;
			}
			set
			{
				_successful = value;
			}
		}

		#endregion
	}
}
