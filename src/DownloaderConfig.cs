using System;

namespace SyteVia.Common.FileDownloader
{
	/// <summary>
	/// Advanced settings for a download.
	/// </summary>
	public class DownloaderConfig
	{
		#region Private Fields

		private string _culture;

		#endregion

		#region Properties

		/// <summary>
		/// Name of the UI culture that the download and ping threads run with, such as "fr-FR"
		/// </summary>
		public string Culture
		{
			get
			{
				return _culture;
			}
			set
			{
				_culture = value;
			}
		}

		#endregion
	}
}
