/*
 * Downloads one file over FTP into DownloadLocation, and checks whether a remote FTP file is
 * reachable. InitDownload and InitPing take an object array holding an AutoResetEvent and a state
 * object, and signal that event when they finish so a waiting caller can go on. Both build their
 * requests from the shared URL through GetFTPWebRequest. InitDownload tries to learn the size with
 * a SIZE request, then opens a RETR request and passes its response to DownloadFile. Failures are
 * reported through RaiseDownloaderCompleted or RaisePingCompleted, not thrown to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using SyteVia.Common;
using SyteVia.Common.FileDownloader.Properties;

namespace SyteVia.Common.FileDownloader
{
	public class DownloaderFTP : Downloader
	{
		public DownloaderFTP(Uri url)
			: base(url)
		{ }

		public DownloaderFTP(Uri url, string downloadLocation)
			: base(url, downloadLocation)
		{	}

		public DownloaderFTP(Uri url, string downloadLocation, DownloaderConfig config)
			: base(url, downloadLocation, config)
		{	}

		public DownloaderFTP(Uri url, string downloadLocation, System.Globalization.CultureInfo culture)
			: base(url, downloadLocation, culture)
		{	}

		private FtpWebRequest GetFTPWebRequest()
		{
			return DownloaderFTP.GetFTPWebRequest(this.URL.ToString());
		}

		private static FtpWebRequest GetFTPWebRequest(string url)
		{
			return (FtpWebRequest)WebRequest.Create(url);
		}

		private long GetContentLength()
		{
			FtpWebRequest request = GetFTPWebRequest();

			// SIZE asks the server for the file length without sending the file; the response is
			// disposed as soon as the length is read.
			request.Method = "SIZE";

			using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
			{
				return response.ContentLength;
			}
		}

		protected override bool InitDownload(object data)
		{
			if (!base.InitDownload(data))
			{
				return false;
			}

			// Arguments
			AutoResetEvent autoResetEvent;
			object state;
			GetArguments((object[])data, out autoResetEvent, out state);

			// -1 means the length is unknown, and it stays so if the SIZE query is skipped or
			// fails.
			long contentLength = -1L;

			try
			{
				if (base.Canceled)
				{
					RaiseDownloaderCompleted("", true, null, false, state);

					if (autoResetEvent != null)
					{
						autoResetEvent.Set();
					}

					return false;
				}

				if (string.IsNullOrEmpty(DownloadLocation))
				{
					throw new ArgumentException(String.Format(Resources.DownloadTargetMissing, ""));
				}

				try
				{
					// GetProxy returns the URL itself when no proxy applies, so SIZE is sent only
					// without a proxy; a WebException from it is ignored and the download goes on.
					IWebProxy proxy = WebRequest.DefaultWebProxy;
					Uri baseUri = proxy.GetProxy(URL);

					if (URL == baseUri)
					{
						contentLength = this.GetContentLength();
					}
				}
				catch (WebException)
				{
				}

				FtpWebRequest request = GetFTPWebRequest();

				request.Method = "RETR";
				request.KeepAlive = false;
				request.UseBinary = true;

				// This response is passed on to DownloadFile rather than disposed in this method.
				WebResponse response = request.GetResponse();

				if (response.ContentLength != -1L)
				{
					contentLength = response.ContentLength;
				}

				// Double quotes become spaces before the last path segment is taken as the file
				// name.
				string urlString = URL.ToString().Replace('"', ' ');

				string filename = IOUtility.CleanInvalidFileName(
					Path.GetFileName(urlString));

				string targetFileName = Path.Combine(DownloadLocation, filename);

				// An existing file of another size is deleted, so the download always starts at
				// offset 0; with an unknown length (-1), any existing file is deleted, since no
				// file length equals -1.
				if (File.Exists(targetFileName))
				{
					FileInfo fileInfo = new FileInfo(targetFileName);

					if (fileInfo.Length != contentLength)
					{
						IOUtility.FileDelete(targetFileName);
					}
				}

				DownloadFile(targetFileName, contentLength, 0, response, state, false);
			}
			catch (Exception error)
			{
				RaiseDownloaderCompleted("", false, error, false, state);

				if (autoResetEvent != null)
				{
					autoResetEvent.Set();
				}

				return false;
			}

			if (autoResetEvent != null)
			{
				autoResetEvent.Set();
			}

			return true;
		}

		protected override bool InitPing(object data)
		{
			base.InitPing(data);

			// Arguments
			AutoResetEvent autoResetEvent = (AutoResetEvent)((object[])data)[0];
			object state = ((object[])data)[1];
			bool success = false;

			try
			{
				if (base.Canceled)
				{
					return RaisePingCompleted(true, null, false,
						state);
				}

				FtpWebRequest request = GetFTPWebRequest();

				request.Method = "SIZE";
				request.KeepAlive = false;
				request.UseBinary = true;

				using (WebResponse response = request.GetResponse())
				{
					// A known length counts only if above zero, so a 0-byte file fails the ping;
					// an unknown length is treated as reachable.
					if (response.ContentLength != -1L)
					{
						success = (response.ContentLength > 0);
					}
					else
					{
						success = true;
					}
				}
			}
			catch (Exception error)
			{
				// On failure, the value returned by RaisePingCompleted becomes the method's
				// result.
				success = RaisePingCompleted(false, error, false, state);
			}

			if (autoResetEvent != null)
			{
				autoResetEvent.Set();
			}

			return success;
		}
	}
}
