using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MeldeTia;

/// <summary>
/// Reads a tar stream (POSIX ustar with GNU long names and pax path records, as GNU tar and
/// busybox write them) and extracts its files and directories through an
/// <see cref="ExtractionContext"/> as they arrive. Links are returned as <see cref="IImportItem"/>s
/// for the context to resolve once every file is in place.
/// </summary>
internal class TarExtractor
{
	const int BlockSize = 512;

	/// <summary>
	/// Progress of one file: bCompleted at its end; dataOffset is the number of file bytes of the
	/// archive before it, bytesWritten those of this file so far.
	/// </summary>
	public delegate void FileProgressHandler(bool bCompleted, string fileName, long fileSize, long dataOffset, int fileCount, long bytesWritten);

	readonly Stream _Input;
	readonly ExtractionContext _Context;
	readonly byte[] _Block = new byte[BlockSize];
	int _FileCount;
	long _TotalBytes;

	/// <summary>
	/// An existing file is only overwritten after the context's overwrite handlers agree.
	/// </summary>
	public bool AskBeforeOverwrite;

	/// <summary>
	/// Reports the progress of each file.
	/// </summary>
	public FileProgressHandler FileProgress;

	public TarExtractor(Stream input, ExtractionContext context)
	{
		_Input = input;
		_Context = context;
	}

	class LinkItem : IImportItem
	{
		public string Name { get; set; }
		public string LinkTarget { get; set; }
		public bool IsHardLink { get; set; }
	}

	/// <summary>
	/// Reads the archive to its end. With listOnly nothing is written: the files are only counted.
	/// Returns the links of the archive.
	/// </summary>
	public List<IImportItem> Extract(bool listOnly)
	{
		var links = new List<IImportItem>();
		string longName = null, longLink = null;
		while (StreamWrappers.ReadBlock(_Input, _Block) && !StreamWrappers.IsZeroBlock(_Block))
		{
			if (!ChecksumMatches(_Block))
				throw new InvalidDataException("Invalid tar header checksum");

			char type = (char)_Block[156];
			long size = StreamWrappers.ReadNumber(_Block, 124, 12);
			string name = StreamWrappers.ReadString(_Block, 0, 100);
			string prefix = StreamWrappers.ReadString(_Block, 257, 6).StartsWith("ustar") ? StreamWrappers.ReadString(_Block, 345, 155) : "";
			if (prefix != "")
				name = prefix + "/" + name;
			string linkTarget = StreamWrappers.ReadString(_Block, 157, 100);
			DateTime modified = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(StreamWrappers.ReadNumber(_Block, 136, 12));

			if (type == 'L' || type == 'K' || type == 'x' || type == 'g')
			{
				byte[] data = StreamWrappers.ReadData(_Input, size);
				if (type == 'L')
					longName = Encoding.UTF8.GetString(data).TrimEnd('\0');
				else if (type == 'K')
					longLink = Encoding.UTF8.GetString(data).TrimEnd('\0');
				else if (type == 'x')
					StreamWrappers.ReadPaxRecords(data, ref longName, ref longLink);
				continue;
			}
			if (longName != null)
				name = longName;
			if (longLink != null)
				linkTarget = longLink;
			longName = longLink = null;

			name = NormalizeName(name);
			switch (type)
			{
				case '0':
				case '\0':
				case '7':
					ExtractFile(name, size, modified, listOnly);
					break;
				case '5':
					if (!listOnly && name != "")
						_Context.CreateDirectory(name);
					SkipData(size);
					break;
				case '1':
				case '2':
					links.Add(new LinkItem { Name = name, LinkTarget = type == '1' ? NormalizeName(linkTarget) : linkTarget, IsHardLink = type == '1' });
					SkipData(size);
					break;
				default:
					// Devices, FIFOs and other special files have no place on this computer.
					_Context.ReportSkipped(name, "unsupported entry type '" + type + "'");
					SkipData(size);
					break;
			}
		}
		return links;
	}

	/// <summary>
	/// The number of files and their bytes, into the statistics when given.
	/// </summary>
	public void AddTotals(DirectoryStatistics statistics)
	{
		if (statistics == null)
			return;
		statistics.TotalFiles += _FileCount;
		statistics.TotalBytes += _TotalBytes;
	}

	void ExtractFile(string name, long size, DateTime modified, bool listOnly)
	{
		long dataOffset = _TotalBytes;
		string targetPath = listOnly ? null : _Context.MapEntry(name);
		if (targetPath != null && AskBeforeOverwrite && File.Exists(targetPath) && _Context.ShouldKeepExisting(targetPath))
			targetPath = null;

		Stream output = null;
		if (targetPath != null)
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
				output = File.Create(targetPath);
			}
			catch (Exception ex)
			{
				_Context.ReportFailed(name, ex);
			}
		}

		long done = 0;
		byte[] buffer = new byte[65536];
		try
		{
			while (done < size)
			{
				int count = (int)Math.Min(buffer.Length, size - done);
				if (!ReadExactly(buffer, count))
					throw new EndOfStreamException("The tar stream ended inside " + name);
				try
				{
					output?.Write(buffer, 0, count);
				}
				catch (IOException ex)
				{
					output.Dispose();
					output = null;
					TryDelete(targetPath);
					_Context.ReportFailed(name, ex);
				}
				done += count;
				FileProgress?.Invoke(false, name, size, dataOffset, _FileCount, done);
			}
			SkipPadding(size);
		}
		finally
		{
			output?.Dispose();
		}
		if (output != null)
			File.SetLastWriteTimeUtc(targetPath, modified);

		_FileCount++;
		_TotalBytes += size;
		FileProgress?.Invoke(true, name, size, dataOffset, _FileCount, size);
	}

	static void TryDelete(string path)
	{
		try
		{
			File.Delete(path);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Archive names as "dir/file": without "./" in front or a slash at the end.
	/// </summary>
	static string NormalizeName(string name)
	{
		while (name.StartsWith("./"))
			name = name.Substring(2);
		if (name == ".")
			return "";
		return name.TrimEnd('/');
	}

	bool ReadExactly(byte[] buffer, int count)
	{
		int done = 0;
		while (done < count)
		{
			int read = _Input.Read(buffer, done, count - done);
			if (read <= 0)
				return false;
			done += read;
		}
		return true;
	}

	void SkipData(long size) => ExtractionContext.Skip(_Input, size + Padding(size));

	void SkipPadding(long size) => ExtractionContext.Skip(_Input, Padding(size));

	static long Padding(long size) => (BlockSize - size % BlockSize) % BlockSize;

	static bool ChecksumMatches(byte[] block)
	{
		long stored = StreamWrappers.ReadNumber(block, 148, 8);
		long sum = 0;
		for (int i = 0; i < BlockSize; i++)
			sum += i >= 148 && i < 156 ? (byte)' ' : block[i];
		return sum == stored;
	}
}
