using System;
using System.IO;

/// <summary>
/// File-system operations that go on past items they cannot process and report each of them.
/// </summary>
public static class FileOperation
{
	/// <summary>
	/// Deletes a file, or a directory with all it holds. Each file or directory that cannot be
	/// deleted goes to onError; the rest are deleted. A path that does not exist is reported as
	/// FileNotFound.
	/// </summary>
	public static void DeleteItems(string path, Action<FileOperationError> onError)
	{
		if (File.Exists(path))
			Try(path, () => File.Delete(path), onError);
		else if (Directory.Exists(path))
			DeleteDirectory(path, onError);
		else
			onError(new FileOperationError(path, FileOpErrorCode.FileNotFound, "File not found"));
	}

	static void DeleteDirectory(string dir, Action<FileOperationError> onError)
	{
		foreach (var file in Directory.GetFiles(dir))
			Try(file, () =>
			{
				File.SetAttributes(file, FileAttributes.Normal);
				File.Delete(file);
			}, onError);
		foreach (var subdir in Directory.GetDirectories(dir))
			DeleteDirectory(subdir, onError);
		if (Directory.GetFileSystemEntries(dir).Length == 0)
			Try(dir, () => Directory.Delete(dir), onError);
	}

	static void Try(string path, Action action, Action<FileOperationError> onError)
	{
		try
		{
			action();
		}
		catch (FileNotFoundException ex)
		{
			onError(new FileOperationError(path, FileOpErrorCode.FileNotFound, ex.Message));
		}
		catch (DirectoryNotFoundException ex)
		{
			onError(new FileOperationError(path, FileOpErrorCode.FileNotFound, ex.Message));
		}
		catch (UnauthorizedAccessException ex)
		{
			onError(new FileOperationError(path, FileOpErrorCode.AccessDenied, ex.Message));
		}
		catch (IOException ex)
		{
			// A sharing violation is what an open file gives; other I/O errors are reported as such.
			const int ERROR_SHARING_VIOLATION = 32, ERROR_LOCK_VIOLATION = 33;
			int code = ex.HResult & 0xFFFF;
			var kind = (code == ERROR_SHARING_VIOLATION || code == ERROR_LOCK_VIOLATION) ? FileOpErrorCode.FileInUse : FileOpErrorCode.Other;
			onError(new FileOperationError(path, kind, ex.Message));
		}
	}

	/// <summary>
	/// Moves a file; the target's directory must exist. Throws on failure.
	/// </summary>
	public static void MoveFile(string source, string target)
	{
		File.Move(source, target);
	}
}
