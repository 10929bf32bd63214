using System;

/// <summary>
/// The file system of a command target (this computer or a remote host), seen through paths of
/// that target.
/// </summary>
public interface IFileTransferer : ISshConnection
{
	bool FileExists(string path);
	bool DirectoryExists(string path);
	/// <summary>
	/// Creates the directory with the missing directories above it; throws on failure.
	/// </summary>
	void CreateDirectory(string path);
	/// <summary>
	/// Removes the file; throws on failure.
	/// </summary>
	void DeleteFile(string path);
	/// <summary>
	/// Moves (renames) the file; throws on failure.
	/// </summary>
	void MoveFile(string oldPath, string newPath);
	RemoteFileInfo GetFileInfo(string path);
	/// <summary>
	/// Sets when the file was last written (UTC), as a copy keeps the time of its source; throws
	/// on failure.
	/// </summary>
	void SetModifiedTime(string path, DateTime modifiedTime);
}
