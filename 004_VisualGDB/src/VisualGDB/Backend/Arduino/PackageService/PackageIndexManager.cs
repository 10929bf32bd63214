using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace VisualGDB.Backend.Arduino.PackageService
{
	/// <summary>
	/// Turns the package index locations of the Arduino settings into local files: a file path is
	/// used as it is, a URL is downloaded to a temporary file that is deleted on Dispose. A location
	/// that cannot be read gives null.
	/// </summary>
	public class PackageIndexManager : IDisposable
	{
		readonly List<string> m_TemporaryFiles = new List<string>();

		public IEnumerable<string> EnumerateIndexPaths(string[] paths)
		{
			foreach (var path in paths ?? new string[0])
				yield return GetLocalPath(path);
		}

		string GetLocalPath(string path)
		{
			if (string.IsNullOrEmpty(path))
				return null;

			if (!Uri.TryCreate(path, UriKind.Absolute, out var uri) || uri.IsFile)
				return File.Exists(path) ? path : null;

			string tempFile = Path.GetTempFileName();
			m_TemporaryFiles.Add(tempFile);
			try
			{
				using (var client = new WebClient())
					client.DownloadFile(uri, tempFile);
				return tempFile;
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to download Arduino package index " + path);
				return null;
			}
		}

		public void Dispose()
		{
			foreach (var file in m_TemporaryFiles)
			{
				try
				{
					File.Delete(file);
				}
				catch
				{
				}
			}
			m_TemporaryFiles.Clear();
		}
	}
}
