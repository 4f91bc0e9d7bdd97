using System;

namespace SyteVia.Common
{
	/// <summary>
	/// URL helpers.
	/// </summary>
	public static class UrlHelper
	{
		/// <summary>
		/// Returns the percent-decoded string
		/// </summary>
		public static string Decode(string value)
		{
			return Uri.UnescapeDataString(value);
		}
	}
}
