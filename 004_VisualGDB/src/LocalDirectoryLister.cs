using System.Collections.Generic;
using System.IO;

/// <summary>
/// Lists local directories as <see cref="FileEntry"/> records (name, attributes, size and
/// modification time), the form the file transfers walk.
/// </summary>
internal class LocalDirectoryLister
{
	public static readonly LocalDirectoryLister Instance = new LocalDirectoryLister();

	/// <summary>
	/// The files and subdirectories directly in the directory; with includeDotEntries the "." and
	/// ".." entries come first, as the native directory listing gives them.
	/// </summary>
	public IEnumerable<FileEntry> GetEntries(PathUtilities directory, bool includeDotEntries)
	{
		var info = new DirectoryInfo(directory.FullPath);
		if (includeDotEntries)
		{
			yield return ToEntry(info, ".");
			if (info.Parent != null)
				yield return ToEntry(info.Parent, "..");
		}
		foreach (FileSystemInfo item in info.EnumerateFileSystemInfos())
			yield return ToEntry(item, item.Name);
	}

	static FileEntry ToEntry(FileSystemInfo item, string name)
	{
		return new FileEntry
		{
			Attributes = item.Attributes,
			Name = name,
			Size = item is FileInfo file ? file.Length : 0,
			LastWriteTicks = item.LastWriteTimeUtc.ToFileTimeUtc(),
		};
	}
}
