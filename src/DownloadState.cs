using System;

namespace SyteVia.Common.FileDownloader
{
	/// <summary>
	/// The state of a running download, kept by DownloadFile.
	/// </summary>
	public class DownloadState
	{
		#region Private Fields

		private long _fileSize;
		private long _fileStreamStart;
		private bool _isSuspendable;
		private string _fileName;
		private long _bytesRecieved;
		private int _downloadSpeed;
		private int _totalSeconds;
		private int _secondsRemaining;
		private bool _hasEstimate = true;

		#endregion

		#region Properties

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

		/// <summary>
		/// True when the download resumes a file that is partly on disk
		/// </summary>
		public bool IsPartialDownload
		{
			get
			{
				return _fileStreamStart > 0;
			}
		}

		/// <summary>
		/// The whole file's bytes so far: those on disk before the download and those received
		/// </summary>
		public long FileStreamBytes
		{
			get
			{
				return _fileStreamStart + _bytesRecieved;
			}
		}

		/// <summary>
		/// True when the size is known and all of the file's bytes are there
		/// </summary>
		public bool IsDownloadComplete
		{
			get
			{
				return _fileSize > 0 && FileStreamBytes >= _fileSize;
			}
		}

		#endregion
	}
}
