using System;
using System.IO;
using System.IO.Compression;

/// <summary>
/// Packs a folder into a new zip archive (a BSP package, .vgdbxbsp), entries named by their path
/// inside the folder with forward slashes, as the package installer (StreamWrappers.ExtractZip)
/// reads them back.
/// </summary>
public class ZipHelper
{
	readonly string[] _SkippedDirectoryNames;

	/// <summary>
	/// Subfolders with one of these names are left out of every archive.
	/// </summary>
	public ZipHelper(string[] skippedDirectoryNames)
	{
		_SkippedDirectoryNames = skippedDirectoryNames ?? new string[0];
	}

	/// <summary>
	/// Writes zipFile (replacing an older one) with the files under directory that filter accepts
	/// (by full path; null accepts all). progress gets the number of files packed and their total.
	/// </summary>
	public void CreateNewZip(string directory, string zipFile, Func<string, bool> filter, Action<int, int> progress)
	{
		directory = Path.GetFullPath(directory).TrimEnd('/', '\\');
		var files = new System.Collections.Generic.List<string>();
		CollectFiles(directory, filter, files);

		string tempFile = zipFile + ".tmp";
		using (var stream = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
		using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
		{
			for (int i = 0; i < files.Count; i++)
			{
				string entryName = files[i].Substring(directory.Length + 1).Replace('\\', '/');
				zip.CreateEntryFromFile(files[i], entryName, CompressionLevel.Optimal);
				progress?.Invoke(i + 1, files.Count);
			}
		}

		// The archive is built under another name first, so a file filter that lets the archive
		// itself through never packs a half-written copy.
		if (File.Exists(zipFile))
			File.Delete(zipFile);
		File.Move(tempFile, zipFile);
	}

	void CollectFiles(string dir, Func<string, bool> filter, System.Collections.Generic.List<string> files)
	{
		foreach (var file in Directory.GetFiles(dir))
			if (filter == null || filter(file))
				files.Add(file);

		foreach (var subdir in Directory.GetDirectories(dir))
			if (Array.IndexOf(_SkippedDirectoryNames, Path.GetFileName(subdir)) < 0)
				CollectFiles(subdir, filter, files);
	}
}
