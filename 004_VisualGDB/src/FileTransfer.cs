using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ManagedLibSSH2.QuickSync;
using Renci.SshNet.Sftp;

/// <summary>
/// Synchronizes a local directory with one on an SSH host over SFTP, file by file, and lists
/// directories for it. Which files are copied depends on the request's trigger: all of them
/// (Always), those missing on the target (OnlyIfMissing), those whose size or modification time
/// differ (Stat), or those changed since the last copy that the TransferSession recorded
/// (LocalCache, uploads only; Stat without a session). One instance serves all the hosts of a
/// ConnectionPool.
/// </summary>
public class FileTransfer
{
	public class Settings
	{
		/// <summary>
		/// Each copied file is also reported as an internal event (the diagnostic log).
		/// </summary>
		public bool LogCopiedFiles;
	}

	public readonly Settings Options = new Settings();

	const int BufferSize = 65536;

	/// <summary>
	/// Modification times closer than this count as equal (file systems keep them with different
	/// precision).
	/// </summary>
	static readonly TimeSpan TimeTolerance = TimeSpan.FromSeconds(2);

	struct FileState
	{
		public long Size;
		/// <summary>
		/// In UTC, as this computer's clock tells it.
		/// </summary>
		public DateTime ModificationTime;
	}

	/// <summary>
	/// Runs the request (QuickSyncRequest.Name is the local directory, Path the remote one,
	/// Source the direction) and returns what it did. Files that fail to copy are reported as
	/// warnings (and to the filter's error handler, which may stop the synchronization); the
	/// copied files are written to the log, if one is given.
	/// </summary>
	public SyncTotals Synchronize(SshConnectionInfo connection, QuickSyncRequest request, ISyncReporter reporter, TransferSession session, ITransferFilter filter, StreamWriter log)
	{
		if (connection == null)
			throw new ArgumentNullException("connection");
		string localRoot = Path.GetFullPath(request.Name);
		string remoteRoot = request.Path.Replace('\\', '/').TrimEnd('/');
		if (remoteRoot == "")
			remoteRoot = "/";
		TimeSpan delta = TimeSpan.FromSeconds(request.Context.TimestampOffset);
		bool upload = request.Source == ProfileSource.c;

		var local = new Dictionary<string, FileState>(StringComparer.InvariantCultureIgnoreCase);
		if (Directory.Exists(localRoot))
			ListLocal(PathUtilities.FromDirectory(localRoot), "", upload ? filter : null, local);
		var remote = new Dictionary<string, FileState>(StringComparer.InvariantCulture);
		var remoteDirectories = new HashSet<string>(StringComparer.InvariantCulture);
		if (connection.DirectoryExists(remoteRoot))
		{
			remoteDirectories.Add("");
			ListRemote(connection, remoteRoot, "", true, remote, remoteDirectories, delta);
		}
		else if (!upload)
			throw new DirectoryNotFoundException("Cannot synchronize " + remoteRoot + ": no such directory on " + connection.HostName);

		var source = upload ? local : remote;
		var target = upload ? remote : local;
		var plan = new List<KeyValuePair<string, FileState>>();
		var totals = new SyncTotals();
		foreach (var file in source.OrderBy(f => f.Key, StringComparer.InvariantCulture))
		{
			if (!IsSelected(request, file.Key))
				continue;
			if (!upload && filter != null)
			{
				string localPath = Path.Combine(localRoot, file.Key.Replace('/', Path.DirectorySeparatorChar));
				if (filter.SkipsRemoteFile(PathUtilities.FromDirectory(Path.GetDirectoryName(localPath)), Path.GetFileName(localPath)))
					continue;
			}
			FileState existing;
			bool exists = target.TryGetValue(file.Key, out existing);
			if (NeedsCopy(request.Trigger, upload ? session : null, file.Key, file.Value, exists, existing))
				plan.Add(file);
			else
				totals.FilesUpToDate++;
		}

		long totalBytes = plan.Sum(f => f.Value.Size), doneBytes = 0;
		foreach (var file in plan)
		{
			string localPath = Path.Combine(localRoot, file.Key.Replace('/', Path.DirectorySeparatorChar));
			string remotePath = remoteRoot.TrimEnd('/') + "/" + file.Key;
			string action = (upload ? "Uploading " : "Downloading ") + file.Key;
			reporter?.OnProgressUpdated(new ProgressEventArgs { Action = action, Done = doneBytes, Total = totalBytes, Fraction = totalBytes == 0 ? 0 : (double)doneBytes / totalBytes });
			try
			{
				if (upload)
				{
					string remoteDirectory = remotePath.Substring(0, remotePath.LastIndexOf('/'));
					string relativeDirectory = file.Key.Contains("/") ? file.Key.Substring(0, file.Key.LastIndexOf('/')) : "";
					if (!remoteDirectories.Contains(relativeDirectory))
					{
						connection.CreateDirectory(remoteDirectory == "" ? "/" : remoteDirectory);
						// The directory and those above it that were missing now exist.
						for (string dir = relativeDirectory; remoteDirectories.Add(dir); dir = dir.Contains("/") ? dir.Substring(0, dir.LastIndexOf('/')) : "")
						{
							totals.DirectoriesCreated++;
							if (dir == "")
								break;
						}
					}
					var fileRef = new PathUtilities { FullPath = localPath, Directory = Path.GetDirectoryName(localPath) };
					int? mode = reporter?.FileModeManager?.GetFileMode(fileRef);
					DateTime time = request.Context.DisableTimestamps ? default(DateTime) : file.Value.ModificationTime + delta;
					using (var input = File.OpenRead(localPath))
					using (var output = connection.CreateFileTransferStream(remotePath, file.Value.Size, time, mode))
						doneBytes += Copy(input, output, reporter, action, doneBytes, totalBytes);
					session?.RecordCopy(file.Key, file.Value.Size, file.Value.ModificationTime);
				}
				else
				{
					string directory = Path.GetDirectoryName(localPath);
					if (!Directory.Exists(directory))
					{
						Directory.CreateDirectory(directory);
						totals.DirectoriesCreated++;
					}
					using (var input = connection.OpenSFTPStream(remotePath))
					using (var output = File.Create(localPath))
						doneBytes += Copy(input, output, reporter, action, doneBytes, totalBytes);
					if (!request.Context.DisableTimestamps)
						File.SetLastWriteTimeUtc(localPath, file.Value.ModificationTime);
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				var warning = new SyncWarning(upload ? QuickSyncWarningType.CannotCreateTargetFile : QuickSyncWarningType.CannotUpdateLocalFile, upload ? remotePath : localPath, ex);
				reporter?.OnWarning(new SyncWarningEventArgs { Warning = warning });
				if (filter?.FailureHandler != null && !filter.FailureHandler.HandleFailure(warning))
					throw;
				continue;
			}
			totals.FilesTransferred++;
			totals.BytesTransferred += file.Value.Size;
			log?.WriteLine((upload ? "> " : "< ") + file.Key);
			if (Options.LogCopiedFiles)
				reporter?.LogInternalEvent(new SyncInternalEvent(action + " (" + file.Value.Size + " bytes)"));
		}
		log?.Flush();
		return totals;
	}

	/// <summary>
	/// The contents of a directory: of this computer when the connection is null, of the SSH host
	/// otherwise; with SyncPolicy.h the subdirectories too. The rules select the files listed.
	/// </summary>
	public DirectoryListing l(SshConnectionInfo connection, string path, ISyncReporter reporter, SyncPolicy policy, FileEntry3[] rules)
	{
		bool recursive = (policy & SyncPolicy.h) != 0;
		reporter?.OnProgressUpdated(new ProgressEventArgs { Action = "Listing " + path });
		if (connection == null)
			return new DirectoryListing(ListLocalDirectory(new DirectoryInfo(path), "", recursive, rules));

		string remotePath = path.Replace('\\', '/');
		if (!connection.DirectoryExists(remotePath))
			throw new DirectoryNotFoundException("Cannot list " + remotePath + ": no such directory on " + connection.HostName);
		return new DirectoryListing(ListRemoteDirectory(connection, remotePath, "", recursive, rules, reporter));
	}

	static bool IsSelected(QuickSyncRequest request, string relativePath)
	{
		if (request.Inputs != null && request.Inputs.Length > 0 && !request.Inputs.Any(i => IsUnder(relativePath, i.Mask)))
			return false;
		return FileEntry3.IsSelected(request.Outputs, relativePath);
	}

	/// <summary>
	/// Whether the path is the subdirectory (or file) or lies below it.
	/// </summary>
	static bool IsUnder(string relativePath, string subdirectory)
	{
		string prefix = (subdirectory ?? "").Replace('\\', '/').Trim('/');
		return prefix == "" || relativePath.Equals(prefix, StringComparison.InvariantCultureIgnoreCase) || relativePath.StartsWith(prefix + "/", StringComparison.InvariantCultureIgnoreCase);
	}

	/// <summary>
	/// Records the files of a local directory (inside the session's local directory) as copied
	/// with their present size and time, so that an upload with the LocalCache trigger does not
	/// send back files that were just downloaded there; with includeSubdirectories also the files
	/// of its subdirectories.
	/// </summary>
	public static void WaitSync(TransferSession session, PathUtilities directory, bool includeSubdirectories)
	{
		string root = session.LocalDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
		foreach (var file in new DirectoryInfo(directory.FullPath).GetFiles("*", includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
			if (file.FullName.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				session.RecordCopy(file.FullName.Substring(root.Length).Replace('\\', '/'), file.Length, file.LastWriteTimeUtc);
	}

	static bool NeedsCopy(QuickSyncOverwriteTrigger trigger, TransferSession session, string relativePath, FileState source, bool exists, FileState target)
	{
		switch (trigger)
		{
			case QuickSyncOverwriteTrigger.Always:
				return true;
			case QuickSyncOverwriteTrigger.OnlyIfMissing:
				return !exists;
			case QuickSyncOverwriteTrigger.LocalCache:
				if (session != null)
					return !session.IsUnchanged(relativePath, source.Size, source.ModificationTime);
				goto default;
			default:
				return !exists || source.Size != target.Size || (source.ModificationTime - target.ModificationTime).Duration() > TimeTolerance;
		}
	}

	long Copy(Stream input, Stream output, ISyncReporter reporter, string action, long doneBefore, long total)
	{
		byte[] buffer = new byte[BufferSize];
		long done = 0;
		int read;
		while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
		{
			output.Write(buffer, 0, read);
			done += read;
			reporter?.OnProgressUpdated(new ProgressEventArgs { Action = action, Done = doneBefore + done, Total = total, Fraction = total == 0 ? 0 : (double)(doneBefore + done) / total });
		}
		return done;
	}

	static void ListLocal(PathUtilities directory, string relativePrefix, ITransferFilter filter, Dictionary<string, FileState> result)
	{
		foreach (var file in new DirectoryInfo(directory.FullPath).GetFiles())
		{
			if (filter != null && filter.SkipsLocalFile(directory, file.Name))
				continue;
			result[relativePrefix + file.Name] = new FileState { Size = file.Length, ModificationTime = file.LastWriteTimeUtc };
		}
		foreach (var subdirectory in new DirectoryInfo(directory.FullPath).GetDirectories())
			ListLocal(PathUtilities.FromDirectory(subdirectory.FullName), relativePrefix + subdirectory.Name + "/", filter, result);
	}

	static void ListRemote(SshConnectionInfo connection, string directory, string relativePrefix, bool recursive, Dictionary<string, FileState> files, HashSet<string> directories, TimeSpan delta)
	{
		foreach (ISftpFile entry in connection.ListDirectory(directory))
		{
			if (entry.Name == "." || entry.Name == "..")
				continue;
			if (entry.IsDirectory)
			{
				directories.Add(relativePrefix + entry.Name);
				if (recursive)
					ListRemote(connection, entry.FullName, relativePrefix + entry.Name + "/", true, files, directories, delta);
			}
			else if (entry.IsRegularFile)
				files[relativePrefix + entry.Name] = new FileState { Size = entry.Length, ModificationTime = entry.LastWriteTimeUtc - delta };
		}
	}

	static DirectoryListing.DirectoryInfo ListLocalDirectory(DirectoryInfo directory, string relativePath, bool recursive, FileEntry3[] rules)
	{
		var result = new DirectoryListing.DirectoryInfo { Name = directory.Name, FullPath = directory.FullName };
		foreach (var file in directory.GetFiles())
			if (FileEntry3.IsSelected(rules, relativePath + file.Name))
				result.Files.Add(new DirectoryListing.FileInfo { Name = file.Name, Size = file.Length, ModificationTime = file.LastWriteTimeUtc });
		if (recursive)
			foreach (var subdirectory in directory.GetDirectories())
				result.Subdirectories.Add(ListLocalDirectory(subdirectory, relativePath + subdirectory.Name + "/", true, rules));
		return result;
	}

	static DirectoryListing.DirectoryInfo ListRemoteDirectory(SshConnectionInfo connection, string path, string relativePath, bool recursive, FileEntry3[] rules, ISyncReporter reporter)
	{
		string name = path.TrimEnd('/');
		var result = new DirectoryListing.DirectoryInfo { Name = name.Substring(name.LastIndexOf('/') + 1), FullPath = path };
		IEnumerable<ISftpFile> entries;
		try
		{
			entries = connection.ListDirectory(path).ToArray();
		}
		catch (Exception ex)
		{
			if (relativePath == "")
				throw;
			reporter?.OnWarning(new SyncWarningEventArgs { Warning = new SyncWarning(QuickSyncWarningType.UnreadableRemoteDirectory, path, ex) });
			return result;
		}
		foreach (var entry in entries)
		{
			if (entry.Name == "." || entry.Name == "..")
				continue;
			if (entry.IsDirectory)
			{
				if (recursive)
					result.Subdirectories.Add(ListRemoteDirectory(connection, entry.FullName, relativePath + entry.Name + "/", true, rules, reporter));
			}
			else if (entry.IsRegularFile && FileEntry3.IsSelected(rules, relativePath + entry.Name))
				result.Files.Add(new DirectoryListing.FileInfo { Name = entry.Name, Size = entry.Length, ModificationTime = entry.LastWriteTimeUtc });
		}
		return result;
	}
}
