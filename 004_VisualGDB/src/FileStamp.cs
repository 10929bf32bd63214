using System;

/// <summary>
/// The size and last write time of a file on a command target, to tell whether a copy of it is
/// still the same (the "Stat" overwrite trigger of a file transfer).
/// </summary>
public class FileStamp
{
	public readonly DateTime ModifiedTime;
	public readonly long Size;

	FileStamp(DateTime modifiedTime, long size)
	{
		ModifiedTime = modifiedTime;
		Size = size;
	}

	/// <summary>
	/// Null when the file does not exist.
	/// </summary>
	public static FileStamp Read(IFileTransferer fileSystem, string path)
	{
		var info = fileSystem.GetFileInfo(path);
		if (info.ModifiedTime == DateTime.MinValue)
			return null;
		return new FileStamp(info.ModifiedTime, info.Size);
	}

	/// <summary>
	/// Same size and the same write time to the second (remote targets report whole seconds).
	/// </summary>
	public bool Matches(FileStamp other)
	{
		return other != null && other.Size == Size && Math.Abs((other.ModifiedTime - ModifiedTime).TotalSeconds) < 1;
	}
}
