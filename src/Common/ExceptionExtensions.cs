using System;
using System.Collections;

namespace SyteVia.Common
{
	/// <summary>
	/// Helpers for the Data entries of an exception.
	/// </summary>
	public static class ExceptionExtensions
	{
		/// <summary>
		/// Sets the entry, or replaces it when the key is there already
		/// </summary>
		public static void SetExceptionData(this Exception exception, string key, object value)
		{
			exception.Data[key] = value;
		}

		/// <summary>
		/// Copies this exception's Data entries onto the other exception
		/// </summary>
		public static void CopyExceptionData(this Exception exception, Exception other)
		{
			foreach (DictionaryEntry entry in exception.Data)
			{
				other.Data[entry.Key] = entry.Value;
			}
		}
	}
}
