/*
 * Exercises Downloader over HTTP against in-process HttpListener servers. Most tests build a
 * TestHost with a request handler, create a downloader for a URL under its BaseUrl and a fresh
 * folder, capture event args from handlers into locals, then check them along with the bytes on
 * disk and the requests the handler recorded. Asynchronous cases wait on a wait handle with a
 * ten-second limit, and retry cases count requests through Interlocked because the handler can run
 * on listener threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace SyteVia.Common.FileDownloader.Tests
{
	/// <summary>
	/// The jobs of the library over HTTP, against the HttpListener test host.
	/// </summary>
	public class DownloaderHttpTests
	{
		private const string Binary = "application/octet-stream";
		/// <summary>
		/// 2^31, one past int.MaxValue, so the resume offset fits only in a long.
		/// </summary>
		private const long LargePart = 2147483648L;

		/// <summary>
		/// Serves the file at /file.bin and /files/c%2B%2B.bin, a web page at /page.html, 404 else
		/// </summary>
		private static void ServeFiles(HttpListenerContext context)
		{
			// The path is compared in its escaped form, so the c%2B%2B.bin route matches only
			// while the %2B escapes arrive intact.
			string path = context.Request.Url.AbsolutePath;

			if (path == "/file.bin" || path == "/files/c%2B%2B.bin")
			{
				// The last argument is the flag that Download_ResumesOn206AndFetchesWholeOn200
				// toggles to have range requests answered or ignored.
				TestHost.Serve(context, TestHost.FileBytes, Binary, true);
			}
			else if (path == "/page.html")
			{
				TestHost.Serve(context, Encoding.UTF8.GetBytes("<html></html>"), "text/html; charset=utf-8", false);
			}
			else
			{
				context.Response.StatusCode = 404;
			}
		}

		[Fact]
		public void CreateDownloader_PicksTheDownloaderByScheme()
		{
			string folder = TestHost.NewFolder();

			// Every overload is tried: http and https give the HTTP downloader, ftp the FTP one,
			// with or without folder, config or culture.
			Assert.IsType<DownloaderHTTP>(Downloader.CreateDownloader(new Uri("http://127.0.0.1/a.bin")));
			Assert.IsType<DownloaderHTTP>(Downloader.CreateDownloader("https://127.0.0.1/a.bin"));
			Assert.IsType<DownloaderFTP>(Downloader.CreateDownloader(new Uri("ftp://127.0.0.1/a.bin"), folder));
			Assert.IsType<DownloaderFTP>(Downloader.CreateDownloader("ftp://127.0.0.1/a.bin", folder));
			Assert.IsType<DownloaderHTTP>(Downloader.CreateDownloader("http://127.0.0.1/a.bin", folder, new DownloaderConfig()));
			Assert.IsType<DownloaderFTP>(Downloader.CreateDownloader("ftp://127.0.0.1/a.bin", folder, CultureInfo.InvariantCulture));
		}

		[Fact]
		public void CreateDownloader_RefusesOtherSchemesAndBadStrings()
		{
			// Each factory takes the URL as a string, so the same inputs can be fed through every
			// overload.
			List<Func<string, Downloader>> overloads = new List<Func<string, Downloader>>();
			overloads.Add(url => Downloader.CreateDownloader(url));
			overloads.Add(url => Downloader.CreateDownloader(url, "folder"));
			overloads.Add(url => Downloader.CreateDownloader(url, "folder", new DownloaderConfig()));
			overloads.Add(url => Downloader.CreateDownloader(url, "folder", CultureInfo.InvariantCulture));
			overloads.Add(url => Downloader.CreateDownloader(new Uri(url)));
			overloads.Add(url => Downloader.CreateDownloader(new Uri(url), "folder"));

			foreach (Func<string, Downloader> create in overloads)
			{
				// Each overload must refuse the file scheme with an ArgumentException whose
				// Data["URI"] holds the URL as given.
				ArgumentException scheme = Assert.Throws<ArgumentException>(() => create("file:///tmp/a.bin"));
				Assert.Equal("file:///tmp/a.bin", scheme.Data["URI"]);
			}

			// Only the first four take a string; for the Uri overloads new Uri("not a url") would
			// throw in the test itself, before reaching the factory.
			foreach (Func<string, Downloader> create in overloads.Take(4))
			{
				UriFormatException unparsable = Assert.Throws<UriFormatException>(() => create("not a url"));
				Assert.Equal("not a url", unparsable.Data["URI"]);
			}
		}

		[Fact]
		public void Download_InPlace_SavesTheFileUnderItsDecodedName()
		{
			using (TestHost host = new TestHost(ServeFiles))
			{
				string folder = TestHost.NewFolder();
				// The last segment c%2B%2B.bin is expected to be saved decoded as c++.bin.
				Downloader downloader = Downloader.CreateDownloader(host.BaseUrl + "files/c%2B%2B.bin", folder);
				List<int> progress = new List<int>();
				DownloaderCompletedEventArgs completed = null;
				downloader.DownloaderProgressChanged += (sender, e) => progress.Add(e.DownloadProgress);
				downloader.DownloaderCompleted += (sender, e) => completed = e;

				downloader.Download("state");

				Assert.True(completed.Successful);
				Assert.Equal(Path.Combine(folder, "c++.bin"), completed.FilePath);
				Assert.Equal("c++.bin", completed.FileName);
				Assert.Equal("state", completed.State);
				Assert.Equal(TestHost.FileBytes, File.ReadAllBytes(completed.FilePath));
				Assert.Equal(100, progress.Last());
			}
		}

		[Fact]
		public void Download_OfUnknownLength_IsNamedFromTheHeaderOrTheUrlAndCompletesOnce()
		{
			// SendChunked sends no Content-Length, so the size is unknown in advance.
			Action<HttpListenerContext> chunked = context =>
			{
				context.Response.SendChunked = true;
				context.Response.ContentType = Binary;

				if (context.Request.Url.AbsolutePath == "/named")
				{
					context.Response.AddHeader("Content-Disposition", "attachment; filename=\"report.pdf\"");
				}

				context.Response.OutputStream.Write(TestHost.FileBytes, 0, TestHost.FileBytes.Length);
			};

			using (TestHost host = new TestHost(chunked))
			{
				foreach (string name in new[] { "named", "plain.bin" })
				{
					string folder = TestHost.NewFolder();
					Downloader downloader = Downloader.CreateDownloader(host.BaseUrl + name, folder);
					List<DownloaderCompletedEventArgs> completions = new List<DownloaderCompletedEventArgs>();
					downloader.DownloaderCompleted += (sender, e) => completions.Add(e);

					downloader.Download();

					// Assert.Single also proves DownloaderCompleted fired exactly once even
					// without a known length.
					DownloaderCompletedEventArgs completed = Assert.Single(completions);
					Assert.True(completed.Successful);
					// With a Content-Disposition header the name comes from it (report.pdf),
					// otherwise from the URL's last segment.
					Assert.Equal(name == "named" ? "report.pdf" : "plain.bin", completed.FileName);
					Assert.Equal(TestHost.FileBytes, File.ReadAllBytes(Path.Combine(folder, completed.FileName)));
				}
			}
		}

		[Fact]
		public void DownloadAsynch_SignalsTheEventHoweverTheDownloadEnds()
		{
			using (TestHost host = new TestHost(ServeFiles))
			{
				string folder = TestHost.NewFolder();
				// An AutoResetEvent clears itself on each successful WaitOne, so the second wait
				// below needs a fresh signal from the failed download.
				AutoResetEvent done = new AutoResetEvent(false);
				DownloaderCompletedEventArgs completed = null;
				int completedThread = 0;

				Downloader downloader = Downloader.CreateDownloader(host.BaseUrl + "file.bin", folder);
				downloader.DownloaderCompleted += (sender, e) =>
				{
					completed = e;
					completedThread = Environment.CurrentManagedThreadId;
				};
				downloader.DownloadAsynch(done, "state");

				Assert.True(done.WaitOne(10000));
				Assert.True(completed.Successful);
				Assert.Equal("state", completed.State);
				// The handler must run on another thread than the test's.
				Assert.NotEqual(Environment.CurrentManagedThreadId, completedThread);
				Assert.Equal(TestHost.FileBytes, File.ReadAllBytes(Path.Combine(folder, "file.bin")));

				// a failed download signals the event too
				Downloader missing = Downloader.CreateDownloader(host.BaseUrl + "missing.bin", folder);
				missing.DownloaderCompleted += (sender, e) => completed = e;
				missing.DownloadAsynch(done, "state");

				Assert.True(done.WaitOne(10000));
				Assert.False(completed.Successful);
				// The server's 404 for missing.bin is expected back as a WebException with
				// ProtocolError status.
				Assert.Equal(WebExceptionStatus.ProtocolError, Assert.IsType<WebException>(completed.Exception).Status);
			}
		}

		[Fact]
		public void Download_ResumesOn206AndFetchesWholeOn200()
		{
			bool ranges = true;
			List<string> asked = new List<string>();

			using (TestHost host = new TestHost(context =>
				{
					// Records the Range header of each request, null when there is none.
					asked.Add(context.Request.Headers["Range"]);
					if (context.Request.Url.AbsolutePath == "/large.bin")
					{
						ServeLarge(context);
					}
					else
					{
						TestHost.Serve(context, TestHost.FileBytes, Binary, ranges);
					}
				}))
			{
				foreach (bool serveRanges in new[] { true, false })
				{
					ranges = serveRanges;
					asked.Clear();

					// the part on disk differs from the served bytes, to tell an append from a whole fetch
					string folder = TestHost.NewFolder();
					string target = Path.Combine(folder, "file.bin");
					// 4000 zero bytes, so the expected Range is bytes=4000-.
					File.WriteAllBytes(target, new byte[4000]);

					Downloader downloader = Downloader.CreateDownloader(host.BaseUrl + "file.bin", folder);
					DownloaderCompletedEventArgs completed = null;
					downloader.DownloaderCompleted += (sender, e) => completed = e;

					downloader.Download();

					// With ranges the 4000 zeros stay and bytes 4000 onward come from the server;
					// without, the 200 answer's whole file replaces them.
					byte[] expected = serveRanges
						? new byte[4000].Concat(TestHost.FileBytes.Skip(4000)).ToArray()
						: TestHost.FileBytes;
					Assert.True(completed.Successful);
					Assert.Equal(expected, File.ReadAllBytes(target));
					Assert.Contains("bytes=4000-", asked);
				}

				// a part of over 2 GB, kept sparse on disk, is resumed from its own length
				string large = Path.Combine(TestHost.NewFolder(), "large.bin");
				using (FileStream part = File.Create(large))
				{
					part.SetLength(LargePart);
				}
				asked.Clear();

				Downloader resumed = Downloader.CreateDownloader(host.BaseUrl + "large.bin", Path.GetDirectoryName(large));
				resumed.Download();

				// The resume must start at 2147483648, the sparse part's own length.
				Assert.Contains("bytes=2147483648-", asked);
				using (FileStream whole = File.OpenRead(large))
				{
					byte[] tail = new byte[1000];
					// ServeLarge sends the first 1000 bytes of FileBytes, so they must follow
					// right after the sparse part.
					whole.Seek(LargePart, SeekOrigin.Begin);
					Assert.Equal(1000, whole.Read(tail, 0, tail.Length));
					Assert.Equal(TestHost.FileBytes.Take(1000), tail);
				}
				// Removes the sparse file so its reserved length does not linger in the temp
				// folder.
				File.Delete(large);
			}
		}

		/// <summary>
		/// Gives the length of a file of LargePart and 1000 bytes, and its last 1000 bytes on any range
		/// </summary>
		private static void ServeLarge(HttpListenerContext context)
		{
			context.Response.ContentType = Binary;

			// Without a Range only the length LargePart + 1000 is given and no body is sent.
			if (context.Request.Headers["Range"] == null)
			{
				context.Response.ContentLength64 = LargePart + 1000;
				return;
			}

			context.Response.StatusCode = 206;
			// Reads "bytes 2147483648-2147484647/2147484648": the last 1000 bytes of a
			// 2147484648-byte file.
			context.Response.AddHeader("Content-Range", String.Format("bytes {0}-{1}/{2}", LargePart, LargePart + 999, LargePart + 1000));
			context.Response.ContentLength64 = 1000;
			context.Response.OutputStream.Write(TestHost.FileBytes, 0, 1000);
		}

		[Fact]
		public void Download_RefusesAWebPage()
		{
			using (TestHost host = new TestHost(ServeFiles))
			{
				string folder = TestHost.NewFolder();
				Downloader downloader = Downloader.CreateDownloader(host.BaseUrl + "page.html", folder);
				DownloaderCompletedEventArgs completed = null;
				downloader.DownloaderCompleted += (sender, e) => completed = e;

				downloader.Download();

				Assert.False(completed.Successful);
				// A text/html answer must fail with this message and leave no file in the folder.
				Assert.Contains("Received markup instead of file content", completed.Exception.Message);
				Assert.Empty(Directory.GetFiles(folder));
			}
		}

		[Fact]
		public void Download_IsCanceledBeforeOrDuringTheTransfer()
		{
			using (TestHost host = new TestHost(ServeFiles))
			{
				string folder = TestHost.NewFolder();
				DownloaderCompletedEventArgs completed = null;
				AutoResetEvent done = new AutoResetEvent(false);

				// from DownloaderStarting, on the thread pool: nothing is fetched and the event is signalled
				Downloader starting = Downloader.CreateDownloader(host.BaseUrl + "file.bin", folder);
				// Setting Cancel here must stop the download before anything is fetched, yet done
				// is still expected to be signalled.
				starting.DownloaderStarting += (sender, e) => e.Cancel = true;
				starting.DownloaderCompleted += (sender, e) => completed = e;
				starting.DownloadAsynch(done, null);

				Assert.True(done.WaitOne(10000));
				Assert.True(completed.Canceled);
				Assert.Empty(Directory.GetFiles(folder));

				// by StopDownload from a progress handler: the part fetched is kept for a resume
				Downloader stopped = Downloader.CreateDownloader(host.BaseUrl + "file.bin", folder);
				// Stopping on the first progress report leaves a strict prefix of the file: at
				// least 1 byte, fewer than all, and equal to the served bytes.
				stopped.DownloaderProgressChanged += (sender, e) => ((Downloader)sender).StopDownload();
				stopped.DownloaderCompleted += (sender, e) => completed = e;
				stopped.Download();

				byte[] kept = File.ReadAllBytes(Path.Combine(folder, "file.bin"));
				Assert.True(completed.Canceled);
				Assert.InRange(kept.Length, 1, TestHost.FileBytes.Length - 1);
				Assert.Equal(TestHost.FileBytes.Take(kept.Length), kept);
			}
		}

		[Fact]
		public void Ping_ReachesTheFileAndReportsFailures()
		{
			using (TestHost host = new TestHost(ServeFiles))
			{
				DownloaderCompletedEventArgs pinged = null;

				Assert.True(Downloader.CreateDownloader(host.BaseUrl + "file.bin").Ping());

				Downloader missing = Downloader.CreateDownloader(host.BaseUrl + "missing.bin");
				missing.PingCompleted += (sender, e) => pinged = e;
				Assert.False(missing.Ping());
				Assert.Equal(WebExceptionStatus.ProtocolError, Assert.IsType<WebException>(pinged.Exception).Status);

				// Ping(state) excludes text/html
				Downloader page = Downloader.CreateDownloader(host.BaseUrl + "page.html");
				page.PingCompleted += (sender, e) => pinged = e;
				// The string goes in as an object state; the test expects it back on PingCompleted
				// along with the content-type ArgumentException.
				Assert.False(page.Ping((object)"state"));
				Assert.StartsWith("Ping file failed, unexpected content type (text/html)", Assert.IsType<ArgumentException>(pinged.Exception).Message);
				Assert.Equal("state", pinged.State);
			}
		}

		[Fact]
		public void Download_IsRetriedUpToMaxRetryCount()
		{
			int requests = 0;
			int failures = 2;

			using (TestHost host = new TestHost(context =>
				{
					// The first failures requests get a 500; later ones are served the file.
					if (Interlocked.Increment(ref requests) <= failures)
					{
						context.Response.StatusCode = 500;
					}
					else
					{
						TestHost.Serve(context, TestHost.FileBytes, Binary, false);
					}
				}))
			{
				string folder = TestHost.NewFolder();
				ManualResetEvent done = new ManualResetEvent(false);
				List<DownloaderCompletedEventArgs> completions = new List<DownloaderCompletedEventArgs>();

				Downloader downloader = Downloader.CreateDownloader(host.BaseUrl + "file.bin", folder);
				downloader.MaxRetryCount = 2;
				downloader.DownloaderCompleted += (sender, e) =>
				{
					completions.Add(e);
					done.Set();
				};
				downloader.Download();

				Assert.True(done.WaitOne(10000));
				Assert.True(Assert.Single(completions).Successful);
				// With MaxRetryCount 2, requests 1 and 2 fail and request 3 succeeds, so three
				// requests and exactly one successful completion.
				Assert.Equal(3, requests);

				// without retries the first failure is reported
				requests = 0;
				completions.Clear();
				Downloader once = Downloader.CreateDownloader(host.BaseUrl + "file.bin", folder);
				once.DownloaderCompleted += (sender, e) => completions.Add(e);
				once.Download();

				Assert.IsType<WebException>(Assert.Single(completions).Exception);
				// failures is still 2 and requests is back at 0, so the first request fails and
				// nothing retries it.
				Assert.Equal(1, requests);

				// a ping that fails with HEAD, POST and GET, then reaches the file on its retry
				requests = 0;
				failures = 3;
				Downloader ping = Downloader.CreateDownloader(host.BaseUrl + "file.bin");
				ping.MaxRetryCount = 1;

				Assert.True(ping.Ping());
				// failures 3 makes the first three requests fail; the fourth, from the single
				// retry, reaches the file.
				Assert.Equal(4, requests);
			}
		}

		[Fact]
		public void Download_RunsInTheCallersCulture()
		{
			using (TestHost host = new TestHost(ServeFiles))
			{
				string folder = TestHost.NewFolder();
				AutoResetEvent done = new AutoResetEvent(false);
				string culture = null;

				DownloaderConfig config = new DownloaderConfig();
				config.Culture = "fr-FR";
				Downloader downloader = Downloader.CreateDownloader(host.BaseUrl + "file.bin", folder, config);
				// Runs on the asynchronous download's thread, so it reads the culture that thread
				// was given.
				downloader.DownloaderCompleted += (sender, e) => culture = CultureInfo.CurrentUICulture.Name;
				downloader.DownloadAsynch(done, null);

				Assert.True(done.WaitOne(10000));
				Assert.Equal("fr-FR", culture);

				// an invalid name falls back to the culture captured at construction
				CultureInfo caller = CultureInfo.CurrentUICulture;
				config.Culture = "not a culture!";
				// de-DE is current only while the downloader is built and is restored right after,
				// so de-DE on the download thread can come only from the value taken at
				// construction.
				CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
				Downloader fallback = Downloader.CreateDownloader(host.BaseUrl + "file.bin", folder, config);
				CultureInfo.CurrentUICulture = caller;
				fallback.DownloaderCompleted += (sender, e) => culture = CultureInfo.CurrentUICulture.Name;
				fallback.DownloadAsynch(done, null);

				Assert.True(done.WaitOne(10000));
				Assert.Equal("de-DE", culture);
			}
		}

		[Fact]
		public void Download_WithoutTargetFolder_ReportsTheMissingTarget()
		{
			// No server is running; the test expects the missing-folder ArgumentException through
			// DownloaderCompleted rather than a thrown exception or a network error.
			Downloader downloader = Downloader.CreateDownloader("http://127.0.0.1/file.bin");
			DownloaderCompletedEventArgs completed = null;
			downloader.DownloaderCompleted += (sender, e) => completed = e;

			downloader.Download();

			Assert.IsType<ArgumentException>(completed.Exception);
			Assert.StartsWith("Download target is markup or missing", completed.Exception.Message);
		}

		[Fact]
		public void Download_KeepsToTheProgressThresholdAndTheDelay()
		{
			using (TestHost host = new TestHost(ServeFiles))
			{
				Downloader downloader = Downloader.CreateDownloader(host.BaseUrl + "file.bin", TestHost.NewFolder());
				List<int> progress = new List<int>();
				downloader.DownloaderProgressChanged += (sender, e) => progress.Add(e.DownloadProgress);
				// Reports are expected at least 25 percent apart, with a 100 ms pause after each
				// read.
				downloader.ProgressChangedThreshold = 25;
				downloader.DownloadDelay = 100;

				Stopwatch watch = Stopwatch.StartNew();
				downloader.Download();

				// at least 5 reads of 2047 bytes, each followed by the delay
				Assert.True(watch.ElapsedMilliseconds >= 500);
				for (int i = 1; i < progress.Count; i++)
				{
					// Only values strictly between 0 and 100 are checked, since the first report
					// and the final 100 may lie closer than the threshold.
					if (progress[i] > 0 && progress[i] < 100)
					{
						Assert.True(progress[i] - progress[i - 1] >= 25, String.Join(",", progress));
					}
				}
				Assert.Equal(100, progress.Last());

				// a second download on the same instance throttles from 0 percent again
				progress.Clear();
				// Deletes the saved file so the second download is a fresh fetch rather than a
				// resume of a finished file.
				File.Delete(Path.Combine(downloader.DownloadLocation, "file.bin"));
				downloader.Download();

				Assert.Contains(progress, p => p > 0 && p < 100);
			}
		}

		[Fact]
		public void CreateFolder_MakesTheFolderOrTheFilesFolder()
		{
			string root = TestHost.NewFolder();

			Downloader.CreateFolder(Path.Combine(root, "a", "b"));
			// With pathIsFile only the folder c is made; no folder named file.bin may appear.
			Downloader.CreateFolder(Path.Combine(root, "c", "file.bin"), true);

			Assert.True(Directory.Exists(Path.Combine(root, "a", "b")));
			Assert.True(Directory.Exists(Path.Combine(root, "c")));
			Assert.False(Directory.Exists(Path.Combine(root, "c", "file.bin")));
		}
	}
}
