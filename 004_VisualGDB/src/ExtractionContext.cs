using System;
using System.IO;

/// <summary>
/// Where the entries of an archive go: the target directory, a filter that rewrites or drops
/// their relative paths, and the handler that is asked about paths too long for Windows.
/// StreamWrappers' extractors write through it.
/// </summary>
public class ExtractionContext
{
	const int MaxWindowsPath = 260;

	public readonly string TargetDirectory;
	readonly ArchiveTools.ExtractionFilter _Filter;
	readonly EventHandler<FileExtractEventArgs> _PathTooLong;
	readonly Action<long, long> _Progress;

	/// <summary>
	/// Lines for the log of the operation (skipped entries).
	/// </summary>
	public event Action<string> LogLine;

	public ExtractionContext(string targetDirectory, ArchiveTools.ExtractionFilter filter, EventHandler<FileExtractEventArgs> pathTooLong, Action<long, long> progress)
	{
		TargetDirectory = targetDirectory;
		_Filter = filter;
		_PathTooLong = pathTooLong;
		_Progress = progress;
	}

	/// <summary>
	/// The full path for an archive entry, or null when the filter or the long-path handler skips
	/// it.
	/// </summary>
	public string MapEntry(string entryName)
	{
		string relativePath = entryName.Replace('/', '\\').TrimStart('\\');
		while (relativePath.StartsWith(".\\"))
			relativePath = relativePath.Substring(2);
		relativePath = relativePath.TrimEnd('\\');
		if (relativePath == "" || relativePath == ".")
			return null;

		_Filter?.Invoke(entryName, ref relativePath);
		if (string.IsNullOrEmpty(relativePath))
			return null;

		string path = Path.Combine(TargetDirectory, relativePath.Replace('\\', Path.DirectorySeparatorChar));
		if (Path.DirectorySeparatorChar == '\\' && path.Length >= MaxWindowsPath && _PathTooLong != null)
		{
			var args = new FileExtractEventArgs(path);
			_PathTooLong(this, args);
			if (args.Skip)
			{
				LogLine?.Invoke("Skipped " + path);
				return null;
			}
		}
		return path;
	}

	public void CreateDirectory(string entryName)
	{
		string path = MapEntry(entryName);
		if (path != null)
			Directory.CreateDirectory(path);
	}

	/// <summary>
	/// Writes an entry's data, replacing an existing file; a default time leaves the file's time
	/// as written.
	/// </summary>
	public void WriteFile(string entryName, Stream data, long length, DateTime lastWriteTimeUtc)
	{
		string path = MapEntry(entryName);
		if (path == null)
		{
			Skip(data, length);
			return;
		}

		Directory.CreateDirectory(Path.GetDirectoryName(path));
		if (File.Exists(path))
			File.SetAttributes(path, FileAttributes.Normal);
		using (var file = File.Create(path))
			Copy(data, file, length);
		if (lastWriteTimeUtc != default(DateTime))
			File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
	}

	/// <summary>
	/// A hard link becomes a copy of the file it names (extracted before it).
	/// </summary>
	public void CopyEntry(string entryName, string targetEntryName)
	{
		string path = MapEntry(entryName), source = MapEntry(targetEntryName);
		if (path == null)
			return;
		if (source == null || !File.Exists(source))
		{
			LogLine?.Invoke("Skipped " + entryName + ": missing link target " + targetEntryName);
			return;
		}
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.Copy(source, path, true);
	}

	public void ReportSkipped(string entryName, string reason)
	{
		LogLine?.Invoke("Skipped " + entryName + ": " + reason);
	}

	public void ReportProgress(long done, long total)
	{
		_Progress?.Invoke(done, total);
	}

	/// <summary>
	/// length -1 copies to the end of the stream.
	/// </summary>
	static void Copy(Stream source, Stream target, long length)
	{
		byte[] buffer = new byte[65536];
		while (length != 0)
		{
			int count = source.Read(buffer, 0, length < 0 ? buffer.Length : (int)Math.Min(buffer.Length, length));
			if (count <= 0)
			{
				if (length > 0)
					throw new EndOfStreamException("Unexpected end of archive");
				return;
			}
			target.Write(buffer, 0, count);
			if (length > 0)
				length -= count;
		}
	}

	internal static void Skip(Stream source, long length)
	{
		Copy(source, Stream.Null, length);
	}
}
