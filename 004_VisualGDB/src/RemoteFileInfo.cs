using System;

/// <summary>
/// What a file system tells of one file (IFileTransferer.GetFileInfo).
/// </summary>
public struct RemoteFileInfo
{
	/// <summary>
	/// When the file was last written (UTC); DateTime.MinValue when the file does not exist.
	/// </summary>
	public DateTime ModifiedTime;
	/// <summary>
	/// The length in bytes (0 when the file does not exist).
	/// </summary>
	public long Size;
}
