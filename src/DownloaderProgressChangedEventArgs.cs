/*
 * Carries one progress report to DownloaderProgressChanged handlers, as a bag of settable fields
 * with no checks of its own. Most fields share names with the DownloadState fields, where the
 * whole file's bytes so far are FileStreamStart plus BytesRecieved. The object is handed to a
 * handler, which may write to it.
 */
using System;

namespace SyteVia.Common.FileDownloader
{
	/// <summary>
	/// The progress of a download. A handler may change FileName to rename the target file.
	/// </summary>
	public class DownloaderProgressChangedEventArgs : EventArgs
	{
		#region Private Fields

		private long _bytesRecieved;
		/// <summary>
		/// A percentage: the example prints it with a % sign, and the tests expect the last value
		/// of a finished download to be 100 and intermediate steps of at least
		/// ProgressChangedThreshold.
		/// </summary>
		private int _downloadProgress;
		private long _fileSize;
		private int _downloadSpeed;
		private int _secondsRemaining;
		private int _totalSeconds;
		private string _fileName;
		private string _downloadLocation;
		private bool _hasEstimate;
		private object _state;
		/// <summary>
		/// In DownloadState this is the length already on disk when a resume starts, so after
		/// resuming from 4000 bytes and receiving 1000 more, FileStreamBytes there is 5000 while
		/// BytesRecieved counts only the 1000.
		/// </summary>
		private long _fileStreamStart;
		private bool _isSuspendable;

		#endregion

		#region Properties

		public long BytesRecieved
		{
			get
			{
				return _bytesRecieved;
			}
			set
			{
				_bytesRecieved = value;
			}
		}

		public int DownloadProgress
		{
			get
			{
				return _downloadProgress;
			}
			set
			{
				_downloadProgress = value;
			}
		}

		public long FileSize
		{
			get
			{
				return _fileSize;
			}
			set
			{
				_fileSize = value;
			}
		}

		public int DownloadSpeed
		{
			get
			{
				return _downloadSpeed;
			}
			set
			{
				_downloadSpeed = value;
			}
		}

		public int SecondsRemaining
		{
			get
			{
				return _secondsRemaining;
			}
			set
			{
				_secondsRemaining = value;
			}
		}

		public int TotalSeconds
		{
			get
			{
				return _totalSeconds;
			}
			set
			{
				_totalSeconds = value;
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

		public string DownloadLocation
		{
			get
			{
				return _downloadLocation;
			}
			set
			{
				_downloadLocation = value;
			}
		}

		public bool HasEstimate
		{
			get
			{
				return _hasEstimate;
			}
			set
			{
				_hasEstimate = value;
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

		public long FileStreamStart
		{
			get
			{
				return _fileStreamStart;
			}
			set
			{
				_fileStreamStart = value;
			}
		}

		public bool IsSuspendable
		{
			get
			{
				return _isSuspendable;
			}
			set
			{
				_isSuspendable = value;
			}
		}

		#endregion
	}
}
