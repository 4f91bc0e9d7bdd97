using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Text.RegularExpressions;
using SyteVia.Common;
using SyteVia.Common.FileDownloader.Properties;

namespace SyteVia.Common.FileDownloader
{
	/// <summary>
	/// Fetches a file over HTTP. The name comes from the headers or the URL, and a partly fetched
	/// file is resumed when the server answers 206.
	/// </summary>
	public class DownloaderHTTP : Downloader
	{
		private int _retries;

		#region Constructors

		public DownloaderHTTP(Uri url)
			: base(url)
		{ }

		public DownloaderHTTP(Uri url, string downloadLocation)
			: base(url, downloadLocation)
		{ }

		public DownloaderHTTP(Uri url, string downloadLocation, DownloaderConfig config)
			: base(url, downloadLocation, config)
		{ }

		public DownloaderHTTP(Uri url, string downloadLocation, System.Globalization.CultureInfo culture)
			: base(url, downloadLocation, culture) 
		{ }

		#endregion

		/// <summary>
		/// Returns an empty string when there is no content-disposition header. Throws when the
		/// header is present but no name with an extension is found in it.
		/// </summary>
		private string CorrectFileName(HttpWebResponse httpWebResponse)
		{
			string correctFileName = string.Empty;

			string headerAttribute = httpWebResponse.Headers["content-disposition"];

			if (headerAttribute == null)
				return correctFileName;

			// Unescaped first so that percent-encoded names still match the pattern.
			string headerVal = Uri.UnescapeDataString(headerAttribute);

			// Looking for the pattern: filename=.*? where ? is a single character
			Match match = Regex.Match(headerVal, "(?:filename=)[" + '"' + "\\'\\;]?((.*)(\\.[^.\"\\'\\;\\s]*))", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

			// A leading quote is skipped as well. For example, filename="setup.exe" yields
			// setup.exe.
			if (!match.Success)
				throw new ArgumentException(String.Format("Could not download \"{0}\"", this.URL));

			// Ignore data after a semi-colon, ex:
			// Content-Disposition: attachment; filename=silverlight.exe;
			correctFileName = match.Groups[1].Value;
			return correctFileName;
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

			HttpWebRequest request;
			HttpWebResponse response = null;
			long contentLength;
			string filename = null;
			string targetFileName;
			long beginPosition = 0;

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

				if (string.IsNullOrEmpty(this.DownloadLocation))
				{
					throw new System.ArgumentException(String.Format(Resources.DownloadTargetMissing, ""));
				}

				request = (HttpWebRequest)HttpWebRequest.Create(URL);
				request.KeepAlive = false;

				response = request.GetResponse() as HttpWebResponse;

				// A web page served in place of the file is rejected. The catch below reports it
				// as a failed completion.
				if (response.ContentType.Contains("text/html"))
				{
					throw new WebException(String.Format(Resources.FileDownloadFailedContent, URL), WebExceptionStatus.ReceiveFailure);
				}

				// Try to figure out the file name, in a few ways....
				contentLength = response.ContentLength;
				filename = String.Empty;

				// First, if the content length is not available, using the http headers section
				if (contentLength == -1)
				{
					filename = CorrectFileName(response);

					// No file name in the headers either, request the file once more
					if (filename == String.Empty && _retries == 0)
					{
						response.Close();
						_retries++;
						return InitDownload(data);
					}
				}

				// If we were not able to derive the filename so far, try to determine it from the Uri
				if (filename == String.Empty)
				{
					filename = Path.GetFileName(request.Address.ToString());
					filename = UrlHelper.Decode(filename);

					// If not a valid filename so far, see if it's available in the http headers section 
					if (!IOUtility.IsValidFileName(filename))
					{
						filename = CorrectFileName(response);
					}
				}

				// Last attempt, using the path of the requested Uri
				if (filename == String.Empty)
				{
					filename = Path.GetFileName(Uri.UnescapeDataString(request.RequestUri.AbsolutePath));
				}

				// Quotes are blanked and invalid characters removed from every name source before
				// it is combined with DownloadLocation.
				filename = filename.Replace('"', ' ').Trim();
				filename = IOUtility.CleanInvalidFileName(filename);

				targetFileName = Path.Combine(this.DownloadLocation, filename);

				// Resuming needs a known length. For example, with 400 of 1000 bytes on disk, a
				// range request starts at 400. Any answer other than 206 deletes the file and
				// restarts at 0. An equal length is passed on unchanged.
				if (contentLength != -1 && File.Exists(targetFileName))
				{
					beginPosition = new FileInfo(targetFileName).Length;

					if (beginPosition > contentLength)
					{
						// File is larger than the content, download the entire file again
						IOUtility.FileDelete(targetFileName);
						beginPosition = 0;
					}
					else if (beginPosition < contentLength)
					{
						// Partial download has occured so file exists with a size less than
						// complete file size, continue download from the previous position
						response.Close();

						request = (HttpWebRequest)HttpWebRequest.Create(URL);
						request.AddRange(beginPosition);

						response = request.GetResponse() as HttpWebResponse;

						if (response.StatusCode != HttpStatusCode.PartialContent)
						{
							// Resuming is not supported, download the entire file again
							IOUtility.FileDelete(targetFileName);
							beginPosition = 0;
						}
					}
				}

				DownloadFile(targetFileName,
					contentLength, beginPosition, response, state, true);
			}
			catch (Exception error)
			{
				//a response that was not handed on is closed here
				if (response != null)
				{
					response.Close();
				}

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

		/// <summary>
		/// An optional string array in arguments[2] lists content types that make the ping fail.
		/// </summary>
		protected override bool InitPing(object data)
		{
			base.InitPing(data);

			// Arguments
			object[] arguments = (object[])data;
			AutoResetEvent autoResetEvent = (AutoResetEvent)arguments[0];
			object state = arguments[1];
			string[] excludeContentTypes = null;

			if (arguments.Length > 2)
			{
				if (arguments[2] is string[])
				{
					excludeContentTypes = (string[])arguments[2];
				}
			}

			bool success = false;
			bool contentTypeRejected = false;
			Exception exceptionRaised = null;

			string[] requestVerbs = new[] { "HEAD", "POST", "GET" };

			// Verbs are tried in order until one succeeds.
			foreach (string requestVerb in requestVerbs)
			{
				try
				{
					if (base.Canceled)
					{
						return RaisePingCompleted(true, null, false, state);
					}

					HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(URL);
					request.KeepAlive = false;
					request.Method = requestVerb;

					using (HttpWebResponse response =
						request.GetResponse() as HttpWebResponse)
					{
						if (excludeContentTypes != null && excludeContentTypes.Length > 0)
						{
							foreach (string value in excludeContentTypes)
							{
								if (response.ContentType.Contains(value.Trim()))
								{
									contentTypeRejected = true;

									string errorMessage = string.Format(Resources.FilePingFailedContent, value, URL);
									throw new ArgumentException(errorMessage);
								}
							}
						}
					}

					success = true;
					// A later verb's success clears an earlier verb's failure.
					exceptionRaised = null;
					break;
				}
				catch (Exception e)
				{
					// Only the first failure is kept, so the error reported comes from the
					// earliest verb that failed.
					if (exceptionRaised == null)
						exceptionRaised = e;
					// A rejected content type is final, and the remaining verbs are not tried.
					if (contentTypeRejected)
						break;
				}
			}

			if (exceptionRaised != null)
			{
				success = RaisePingCompleted(false, exceptionRaised, false, state);
			}

			if (autoResetEvent != null)
			{
				autoResetEvent.Set();
			}

			return success;
		}
	}
}
