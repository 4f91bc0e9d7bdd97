/*
 * Runs the library's FTP download and ping against a real vsftpd process. VsftpdServer writes
 * file.bin and a config into a fresh temp folder, starts the daemon on a free loopback port and
 * blocks until a TCP connect succeeds. Through IClassFixture xUnit builds one server, shares it
 * across the tests of DownloaderFtpTests and disposes it afterwards, which kills the process. The
 * tests need /usr/sbin/vsftpd on a non-Windows host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

namespace SyteVia.Common.FileDownloader.Tests
{
	/// <summary>
	/// Debian's vsftpd, started standalone on a free loopback port with a config of its own, serving
	/// file.bin to anonymous users from a temp folder.
	/// </summary>
	[UnsupportedOSPlatform("windows")]
	public sealed class VsftpdServer : IDisposable
	{
		#region Private Fields

		private readonly string _folder = TestHost.NewFolder();
		private readonly int _port = TestHost.FreePort();
		private readonly Process _process;

		#endregion

		#region Constructors

		public VsftpdServer()
		{
			// Parses the octal text "755" into the rwxr-xr-x permission bits; the file below gets
			// "644", rw-r--r--.
			UnixFileMode folderMode = (UnixFileMode)Convert.ToInt32("755", 8);
			string root = Path.Combine(_folder, "root");
			string empty = Path.Combine(_folder, "empty");
			string file = Path.Combine(root, "file.bin");
			string config = Path.Combine(_folder, "vsftpd.conf");

			Directory.CreateDirectory(root, folderMode);
			Directory.CreateDirectory(empty, folderMode);
			// The temp folder itself is opened to 755 as well, since the root and empty folders
			// sit beneath it.
			File.SetUnixFileMode(_folder, folderMode);
			File.WriteAllBytes(file, TestHost.FileBytes);
			File.SetUnixFileMode(file, (UnixFileMode)Convert.ToInt32("644", 8));
			// background=NO keeps vsftpd in the foreground, so the started Process stays the
			// daemon that Dispose kills; secure_chroot_dir points at the empty folder made above.
			File.WriteAllText(config, String.Format(
				"listen=YES\nlisten_address=127.0.0.1\nlisten_port={0}\nanonymous_enable=YES\nno_anon_password=YES\n" +
				"anon_root={1}\nlocal_enable=NO\nwrite_enable=NO\nseccomp_sandbox=NO\nbackground=NO\nsecure_chroot_dir={2}\n",
				_port, root, empty));

			_process = Process.Start("/usr/sbin/vsftpd", config);

			// wait until it listens
			for (int tries = 0; ; tries++)
			{
				// Up to 101 connects with 100 ms pauses, about ten seconds; the SocketException is
				// rethrown at the limit or as soon as the daemon has exited.
				try
				{
					using (TcpClient client = new TcpClient("127.0.0.1", _port))
					{
						return;
					}
				}
				catch (SocketException)
				{
					if (tries == 100 || _process.HasExited)
					{
						throw;
					}
					Thread.Sleep(100);
				}
			}
		}

		#endregion

		#region Properties

		public string BaseUrl
		{
			get
			{
				return String.Format("ftp://127.0.0.1:{0}/", _port);
			}
		}

		#endregion

		public void Dispose()
		{
			// Kill(true) ends the whole process tree, and waiting for the exit keeps the port busy
			// no longer than the fixture.
			_process.Kill(true);
			_process.WaitForExit();
		}
	}

	/// <summary>
	/// The FTP jobs of the library, against vsftpd.
	/// </summary>
	[UnsupportedOSPlatform("windows")]
	public class DownloaderFtpTests : IClassFixture<VsftpdServer>
	{
		private readonly VsftpdServer _server;

		/// <summary>
		/// xUnit passes the one shared fixture here, so both tests talk to the same server and
		/// port.
		/// </summary>
		public DownloaderFtpTests(VsftpdServer server)
		{
			_server = server;
		}

		[Fact]
		public void Download_OverFtp_SavesTheFileUnderTheUrlsLastSegment()
		{
			string folder = TestHost.NewFolder();
			Downloader downloader = Downloader.CreateDownloader(_server.BaseUrl + "file.bin", folder);
			DownloaderCompletedEventArgs completed = null;
			int lastProgress = 0;
			downloader.DownloaderProgressChanged += (sender, e) => lastProgress = e.DownloadProgress;
			downloader.DownloaderCompleted += (sender, e) => completed = e;

			// Checks that an ftp URL yields the FTP downloader before any transfer happens.
			Assert.IsType<DownloaderFTP>(downloader);
			downloader.Download();

			Assert.True(completed.Successful, Convert.ToString(completed.Exception));
			Assert.Equal(Path.Combine(folder, "file.bin"), completed.FilePath);
			Assert.Equal(TestHost.FileBytes, File.ReadAllBytes(completed.FilePath));
			Assert.Equal(100, lastProgress);
		}

		[Fact]
		public void Ping_OverFtp_IsTrueForTheFileAndFalseForAMissingOne()
		{
			DownloaderCompletedEventArgs pinged = null;

			Assert.True(Downloader.CreateDownloader(_server.BaseUrl + "file.bin").Ping());

			Downloader missing = Downloader.CreateDownloader(_server.BaseUrl + "missing.bin");
			missing.PingCompleted += (sender, e) => pinged = e;
			Assert.False(missing.Ping());
			// For the missing file the test expects the failure as a WebException on
			// PingCompleted, not thrown from Ping.
			Assert.IsType<WebException>(pinged.Exception);
		}
	}
}
