using System;

namespace SyteVia.Common.FileDownloader
{
	/// <summary>
	/// Handles the DownloaderProgressChanged event
	/// </summary>
	public delegate void DownloaderProgressChangedHandler(object sender, DownloaderProgressChangedEventArgs e);

	/// <summary>
	/// Handles the DownloaderCompleted event
	/// </summary>
	public delegate void DownloaderCompletedHandler(object sender, DownloaderCompletedEventArgs e);

	/// <summary>
	/// Handles the PingCompleted event
	/// </summary>
	public delegate void DownloaderPingCompleteHandler(object sender, DownloaderCompletedEventArgs e);
}
