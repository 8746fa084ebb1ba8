/*
 * Keeps a shared temp subfolder for OCR scratch files, and deletes the matching files created at
 * or after a given start time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Evvitra.Common
{
	public static class Utils
	{
		private static readonly string _ocrTempPath;

		static Utils()
		{
			_ocrTempPath = Path.Combine(Path.GetTempPath(), "gallaLor");
			if (!Directory.Exists(_ocrTempPath))
			{

				// A failure here is swallowed, so the folder may be missing when later used.
				try
				{
					Directory.CreateDirectory(_ocrTempPath);
				}
				catch (Exception)
				{

				}
			}
		}

		public static string OcrTempPath => _ocrTempPath;

		public static void DeleteOcrTempFiles(DateTime dtStartOcr)
		{
			IEnumerable<string> files = Directory.EnumerateFiles(_ocrTempPath, "tmp*.tmp", SearchOption.TopDirectoryOnly);
			var toDelete = new List<string>(Enumerable.Count(files));
			foreach (string file in files)
			{
				// Matches are gathered first and deleted afterwards, so the folder listing is
				// never changed mid-walk.
				if (File.GetCreationTime(file) >= dtStartOcr) toDelete.Add(file);
			}

			foreach (var file in toDelete)
			{
				try
				{
					File.Delete(file);
				}
				catch (IOException)
				{

				}
			}
		}
	}
}
