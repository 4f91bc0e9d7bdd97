/*
 * Command-line example that downloads a URL into a folder, printing each progress report and the
 * outcome, or with --ping checks that a URL can be reached. The exit code is 0 on success, 1 on
 * failure and 2 on a wrong argument count.
 */
using System;
using SyteVia.Common.FileDownloader;

namespace SyteVia.Common.FileDownloader.Example
{
	/// <summary>
	/// Downloads one file into a folder, or pings a URL.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			// Both modes take exactly two arguments, so a lone "--ping" or a URL with no folder
			// gets the usage text.
			if (args.Length != 2)
			{
				Console.WriteLine("usage: <url> <folder>, or --ping <url>");
				return 2;
			}

			if (args[0] == "--ping")
			{
				Downloader pinger = Downloader.CreateDownloader(args[1]);
				pinger.PingCompleted += delegate(object sender, DownloaderCompletedEventArgs e)
				{
					if (e.Exception != null)
					{
						Console.WriteLine(String.Format("error: {0}", e.Exception.Message));
					}
				};

				bool reached = pinger.Ping();
				Console.WriteLine(reached ? "reached" : "not reached");
				return reached ? 0 : 1;
			}

			Downloader downloader = Downloader.CreateDownloader(args[0], args[1]);
			bool successful = false;

			downloader.DownloaderProgressChanged += delegate(object sender, DownloaderProgressChangedEventArgs e)
			{
				Console.WriteLine(String.Format("{0}% ({1} bytes)", e.DownloadProgress, e.BytesRecieved));
			};
			downloader.DownloaderCompleted += delegate(object sender, DownloaderCompletedEventArgs e)
			{
				// successful is read only after Download returns, so the exit code is 0 only if
				// DownloaderCompleted has fired with Successful set by then; otherwise it stays
				// false and the code is 1.
				successful = e.Successful;

				if (e.Canceled)
				{
					Console.WriteLine("canceled");
				}
				else if (e.Exception != null)
				{
					Console.WriteLine(String.Format("error: {0}", e.Exception.Message));
				}
				else
				{
					Console.WriteLine(String.Format("saved: {0}", e.FilePath));
				}
			};

			downloader.Download();
			return successful ? 0 : 1;
		}
	}
}
