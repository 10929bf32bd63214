using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The file system of a project whose files stay on its build machine and are reached there
/// directly over SSH: files are tested, deleted and moved through the machine's command runner
/// (as RemoteFileController does), and its directories are listed for the project's header
/// discovery. The project names such a file locally as LocalMirrorPrefix followed by its path
/// under the machine's root. The project's IDE node opens and saves such files through it
/// (IRemoteFileAccessManager).
/// </summary>
public class DirectSSHFileSystem : RemoteFileController, IDisposable, IRemoteFileAccessManager
{
	readonly CommandRunner2 _Runner;

	/// <summary>
	/// The local path prefix under which the project names the machine's files
	/// (LocalMirrorPrefix + "src/a.c" is "/src/a.c" on the machine).
	/// </summary>
	public readonly string LocalMirrorPrefix;

	/// <summary>
	/// The directory of the machine that directory names of a listing are taken under.
	/// </summary>
	public readonly string RemoteRoot;

	public DirectSSHFileSystem(CommandRunner2 runner, string localMirrorPrefix, string remoteRoot)
		: base(runner)
	{
		_Runner = runner;
		LocalMirrorPrefix = localMirrorPrefix;
		RemoteRoot = remoteRoot;
	}

	/// <summary>
	/// The full paths of the files in the directory of the machine and in all directories below it.
	/// </summary>
	public string[] ListFilesRecursive(string directory)
	{
		var root = _Runner.ListRemoteDirectory(directory, null, SyncPolicy.h).Root;
		return root.AllDirectories.SelectMany(d => d.Files.Select(f => PathUtil2.Combine(d.FullPath, f.Name))).ToArray();
	}

	/// <summary>
	/// The contents of each directory of the machine (its files and subdirectories, with each file's
	/// size and last write time), labelled with the directory's name as given.
	/// </summary>
	public SourceBundle[] ListDirectories(string[] directories)
	{
		var result = new List<SourceBundle>();
		foreach (var directory in directories)
		{
			var root = _Runner.ListRemoteDirectory(directory, null, SyncPolicy.None).Root;
			var entries = root.Subdirectories.Select(d => new IncludeEntry { Name = d.Name, IsDirectory = true })
				.Concat(root.Files.Select(f => new IncludeEntry { Name = f.Name, Size = (ulong)Math.Max(f.Size, 0), LastWriteTime = (ulong)f.ModificationTime.ToFileTimeUtc() }));
			result.Add(new SourceBundle { Label = directory, Entries = entries.ToArray() });
		}
		return result.ToArray();
	}

	/// <summary>
	/// Whether the path is the project's name of a file on the machine.
	/// </summary>
	public bool Handles(string remotePath) => remotePath != null && remotePath.StartsWith(LocalMirrorPrefix);

	/// <summary>
	/// The machine's path of a file that the project names LocalMirrorPrefix + path.
	/// </summary>
	string ToMachinePath(string remotePath)
	{
		if (!Handles(remotePath))
			throw new Exception("Not a valid remote path: " + remotePath);
		return "/" + remotePath.Substring(LocalMirrorPrefix.Length);
	}

	public void DownloadFile(string remotePath, string localPath) => _Runner.DownloadFileChecked(ToMachinePath(remotePath), localPath);

	public void UploadFile(string localPath, string remotePath)
	{
		string machinePath = ToMachinePath(remotePath);
		if (!_Runner.UploadFile(machinePath, localPath))
			throw new Exception("Failed to upload " + localPath + " to " + machinePath);
	}

	/// <summary>
	/// Ends the connection to the machine.
	/// </summary>
	public void Dispose()
	{
		_Runner.Dispose();
	}
}
