using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SyteVia.Common.FileDownloader.Tests
{
	/// <summary>
	/// A small HTTP server on 127.0.0.1 for the tests. Each request goes to the handler that the
	/// test hands in, one at a time.
	/// </summary>
	internal sealed class TestHost : IDisposable
	{
		#region Static Fields

		/// <summary>
		/// The file that the tests serve: 10000 bytes, several of the downloader's buffers
		/// </summary>
		public static readonly byte[] FileBytes = MakeBytes(10000);

		#endregion

		#region Private Fields

		private readonly HttpListener _listener = new HttpListener();
		private readonly Action<HttpListenerContext> _handler;
		private readonly string _baseUrl;

		#endregion

		#region Constructors

		public TestHost(Action<HttpListenerContext> handler)
		{
			_handler = handler;
			_baseUrl = String.Format("http://127.0.0.1:{0}/", FreePort());
			_listener.Prefixes.Add(_baseUrl);
			_listener.Start();

			Thread thread = new Thread(Listen);
			thread.IsBackground = true;
			thread.Start();
		}

		#endregion

		#region Properties

		public string BaseUrl
		{
			get
			{
				return _baseUrl;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Answers with the bytes, from the start of a "bytes=N-" range with 206 when ranges is true
		/// </summary>
		public static void Serve(HttpListenerContext context, byte[] data, string contentType, bool ranges)
		{
			HttpListenerResponse response = context.Response;
			string range = context.Request.Headers["Range"];
			int start = 0;

			response.ContentType = contentType;

			if (ranges && range != null)
			{
				start = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
				response.StatusCode = 206;
				response.AddHeader("Content-Range", String.Format("bytes {0}-{1}/{2}", start, data.Length - 1, data.Length));
			}

			response.ContentLength64 = data.Length - start;

			if (context.Request.HttpMethod != "HEAD")
			{
				response.OutputStream.Write(data, start, data.Length - start);
			}
		}

		public static string NewFolder()
		{
			return Directory.CreateTempSubdirectory("downloader").FullName;
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static byte[] MakeBytes(int length)
		{
			byte[] data = new byte[length];
			new Random(7).NextBytes(data);
			return data;
		}

		public void Dispose()
		{
			_listener.Close();
		}

		private void Listen()
		{
			while (true)
			{
				HttpListenerContext context;

				try
				{
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					//the host was closed
					return;
				}

				try
				{
					_handler(context);
				}
				catch (Exception)
				{
					//the client went away before the answer was written
				}

				try
				{
					context.Response.Close();
				}
				catch (Exception)
				{
				}
			}
		}

		#endregion
	}
}
