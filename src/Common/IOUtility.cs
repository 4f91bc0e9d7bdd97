using System;
using System.IO;

namespace SyteVia.Common
{
	/// <summary>
	/// Folder, file and file name helpers.
	/// </summary>
	public static class IOUtility
	{
		#region Static Fields

		/// <summary>
		/// The platform's invalid file name characters and those that Windows forbids, so that a
		/// URL's query never passes for a file name on any system.
		/// </summary>
		private static readonly char[] _invalidFileNameChars =
			(new string(Path.GetInvalidFileNameChars()) + "<>:\"/\\|?*").ToCharArray();

		#endregion

		#region Static Methods

		public static void CreateFolder(string path)
		{
			CreateFolder(path, false);
		}

		/// <summary>
		/// Creates the folder, or when pathIsFile the folder that holds the file
		/// </summary>
		public static void CreateFolder(string path, bool pathIsFile)
		{
			string folder = pathIsFile ? Path.GetDirectoryName(path) : path;

			//a bare file name lies in the current folder
			if (!string.IsNullOrEmpty(folder))
			{
				Directory.CreateDirectory(folder);
			}
		}

		/// <summary>
		/// Deletes the file, quietly when there is no such file
		/// </summary>
		public static void FileDelete(string path)
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}

		public static bool IsValidFileName(string fileName)
		{
			return !string.IsNullOrEmpty(fileName) && fileName.IndexOfAny(_invalidFileNameChars) < 0;
		}

		/// <summary>
		/// Returns the name with the characters that a file name can't hold removed
		/// </summary>
		public static string CleanInvalidFileName(string fileName)
		{
			return String.Concat(fileName.Split(_invalidFileNameChars));
		}

		#endregion
	}
}
