using System;
using System.Collections.Generic;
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

	/// <summary>
	/// A file that cannot be written is logged and recorded in FailedEntries instead of ending the
	/// extraction (RemoteCopier fetches those again).
	/// </summary>
	public bool CollectFailures;
	public readonly List<string> FailedEntries = new List<string>();

	/// <summary>
	/// Asked before an existing file is overwritten.
	/// </summary>
	public event ArchiveTools.OverwriteHandler Overwriting;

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
	/// Whether an existing file is kept because an Overwriting handler said so.
	/// </summary>
	public bool ShouldKeepExisting(string path)
	{
		bool skip = false;
		Overwriting?.Invoke(path, ref skip);
		return skip;
	}

	/// <summary>
	/// An entry that could not be written: recorded with CollectFailures, thrown otherwise.
	/// </summary>
	public void ReportFailed(string entryName, Exception ex)
	{
		if (!CollectFailures)
			throw ex;
		LogLine?.Invoke("Cannot extract " + entryName + ": " + ex.Message);
		FailedEntries.Add(entryName);
	}

	/// <summary>
	/// Resolves the links of an archive once its files are in place: the target of a hard link, or
	/// of a symbolic link that points to a file extracted here, is copied to the link's path
	/// (resolved gets each such name). remoteDirectory is the directory the archive was made of,
	/// so absolute link targets inside it count too. The links that cannot be resolved so and the
	/// entries that failed are returned, as their names in the archive, to be fetched again.
	/// </summary>
	public void ResolveLinks(List<IImportItem> links, out List<string> unresolved, string remoteDirectory, Action<string> resolved)
	{
		unresolved = new List<string>(FailedEntries);
		string root = remoteDirectory == null ? null : remoteDirectory.TrimEnd('/') + "/";
		foreach (IImportItem link in links)
		{
			string target = link.LinkTarget;
			if (!link.IsHardLink)
			{
				if (target.StartsWith("/"))
					target = root != null && target.StartsWith(root) ? target.Substring(root.Length) : null;
				else
				{
					int slash = link.Name.LastIndexOf('/');
					target = slash == -1 ? target : link.Name.Substring(0, slash + 1) + target;
				}
				target = NormalizeEntryName(target);
			}

			string path = MapEntry(link.Name);
			if (path == null)
				continue;
			string source = target == null ? null : MapEntry(target);
			try
			{
				if (source == null || !File.Exists(source))
					throw new FileNotFoundException("the link target " + link.LinkTarget + " is not a file of the archive");
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.Copy(source, path, true);
				resolved?.Invoke(link.Name);
			}
			catch (Exception ex)
			{
				LogLine?.Invoke("Cannot create " + link.Name + ": " + ex.Message);
				unresolved.Add(link.Name);
			}
		}
	}

	/// <summary>
	/// "a/./b/../c" as "a/c"; null when the path climbs out of the archive.
	/// </summary>
	static string NormalizeEntryName(string name)
	{
		if (name == null)
			return null;
		var parts = new List<string>();
		foreach (string part in name.Split('/'))
		{
			if (part == "" || part == ".")
				continue;
			if (part == "..")
			{
				if (parts.Count == 0)
					return null;
				parts.RemoveAt(parts.Count - 1);
			}
			else
				parts.Add(part);
		}
		return string.Join("/", parts);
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
