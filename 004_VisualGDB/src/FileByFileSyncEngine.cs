/*
 * Brings a remote directory in line with a list of synchronization actions by sending generated
 * bash scripts through ExecuteShellCommandAndReturnResponse and streaming file contents through
 * the file provider. TransferFiles first runs EnumerateFileTargets, whose script creates, enters
 * and deletes directories and files, and which records the absolute remote path of every
 * TransferFile action in a PendingTransfer array indexed by FileReference. Each file with a
 * recorded path is then copied, and CreateEnumeratedFilesInRemoteDirCore sends a second script
 * that sets permissions and modification times and creates symlinks. Each script echoes a fresh
 * GUID first, and only response lines after that marker are parsed, where "cmdfail:N" becomes a
 * warning for command N. FileReaderSource and SourceFileReader serve reads of remote file table
 * entries by list index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ManagedLibSSH2.QuickSync;
using Extensibility;
using Expressions;
using System.IO;
using VisualGDBAwareTool;
using VisualGDBExtensibility;
using KeyStore;
using VisualGDBExtensibility.Embedder;
using VisualGDBExpressions;

class FileByFileSyncEngine : QuickSyncEngine
{
	
	/// <summary>
	/// Maps an integer ID to the entry at that index of the list it was given. Dispose does nothing
	/// because the list is only referenced, not owned.
	/// </summary>
	private class FileReaderSource: IDisposable, QuickSyncRemoteFileTable
	{
		FileByFileSyncEngine _Parent;
		List<QuickSyncEngine.EnumeratedFile> _Files;
		public FileReaderSource(FileByFileSyncEngine parent, List<QuickSyncEngine.EnumeratedFile> files)
		{
			_Parent = parent; _Files = files;
		}
		public QuickSyncRemoteData CreateReader(int uniqueFileID)
		{
			if (uniqueFileID < 0 || uniqueFileID >= _Files.Count)
				throw new ArgumentException("uniqueFileID");
			return new SourceFileReader(_Parent, _Files[uniqueFileID]);
		}
		public void Dispose()
		{
		}
	}
	
	/// <summary>
	/// Opens the file in the constructor. If opening throws, _InitError becomes -1 and _File stays
	/// null, so FileSize reports 0 and Read returns 0, which looks like an empty file unless
	/// OpenResult is checked.
	/// </summary>
	private class SourceFileReader: QuickSyncRemoteData, System.IDisposable
	{
		private FileByFileSyncEngine _Parent;
		private FileStream _File;
		private readonly System.Int32 _InitError;
		private QuickSyncEngine.EnumeratedFile _RemoteFile;
		public SourceFileReader(FileByFileSyncEngine parent, QuickSyncEngine.EnumeratedFile file)
		{
			_Parent = parent; _RemoteFile = file;
			try
			{
				_File = _Parent._FileProvider.OpenFile(_RemoteFile.FullPath);
			}
			catch
			{
				_InitError = -1;
			}
		}
		public System.Int32 OpenResult { get { return _InitError; } }
		public System.Int64 FileSize { get { return _File != null ? _File.Length : 0; } }
		public void Dispose()
		{
			if (_File != null)
				_File.Close();
		}
		/// <summary>
		/// The buffer is grown to at least BufferSize before the open state is checked, so the
		/// caller gets a usable buffer back even on failure. A larger buffer passed in is kept and
		/// filled up to its own length, and 0 is returned at end of file.
		/// </summary>
		public Int32 Read(ref byte[] buffer)
		{
			if (buffer == null || buffer.Length < _Parent.BufferSize)
				buffer = new byte[_Parent.BufferSize];

			if (OpenResult != 0 || _File == null)
				return 0;

			return _File.Read(buffer, 0, buffer.Length);
		}

	}

	/// <summary>
	/// Path is set only for indexes that have a TransferFile action, so null means the file is not
	/// copied. Timestamp is filled during the copy and later passed to touch.
	/// </summary>
	private struct PendingTransfer
	{
		public long Timestamp;
		public string Path;
	}

	public override string ToString()
	{
		return "File-by-file synchronization engine";
	}
	public int BufferSize { get { return _BufferSize; } }
	
	public FileByFileSyncEngine(SshConnectionInfo connectionInfo, QuickSyncRequest request, QuickSyncFileProvider fileProvider, TransferSession session, QuickSyncSettings settings, QuickSyncFileEnumerator fileEnumerator)
		: base(connectionInfo, request, fileProvider, session, settings, fileEnumerator)
	{
	}

	/// <summary>
	/// Backslashes are doubled first so the backslashes added by the later replacements are not
	/// doubled again. Every call site wraps the result in double quotes, where these four
	/// characters are special to bash. For example, a"$b becomes a\"\$b. Null is returned
	/// unchanged.
	/// </summary>
	static string EscapeForShell(string text)
	{
		if (text == null)
			return text;
		return text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
	}

	/// <summary>
	/// The actions are ignored; readers are built from _RemoteFileTable, which must already be set.
	/// </summary>
	public override QuickSyncRemoteFileTable CreateReaderSource(IEnumerable<IndividualFileSynchronizationAction> actions)
	{
		if (_RemoteFileTable == null)
			throw new System.Exception("Remote file table is not defined");

		return new FileReaderSource(this, _RemoteFileTable);
	}

	public override void TransferFiles(List<IndividualFileSynchronizationAction> commands, List<PathUtilities> files, ref ResultChecksum result, FilesystemConsistencyChecker checker)
	{
		// Indexed by FileReference, so every FileReference in commands must be below files.Count.
		// EnumerateFileTargets must run before the copy loop because it creates the target
		// directories and fills in the paths.
		PendingTransfer[] creationProgress = new PendingTransfer[files.Count];
		EnumerateFileTargets(commands, creationProgress);

		byte[] buffer = new byte[BufferSize];
		long bytesProcessed = 0;

		for (int i = 0; i < files.Count; i++)
		{
			if (creationProgress[i].Path != null)
			{
				// Tracks how far the copy got. It stays CannotReadLocalFile until ModifyFile
				// returns, then covers both creating the target and writing to it.
				QuickSyncWarningType warningType = QuickSyncWarningType.CannotReadLocalFile;

				try
				{
					using (FinalizedFile destination = checker.ModifyFile(files[i]))
					{
						// Saved so that the second script can give the remote file the same
						// modification time.
						creationProgress[i].Timestamp = destination.ModificationTime;
						warningType = QuickSyncWarningType.CannotCreateTargetFile;

						using (DestinationStream output = _FileProvider.CreateFile(creationProgress[i].Path, destination.ModificationTime, default(DateTime), null))
						{
							while (true)
							{
								int read = destination.FillBuffer(buffer, buffer.Length);
								if (read == 0)
									break;
								output.Write(buffer, 0, read);
								bytesProcessed += read;
								// TotalProgress is result.Count, which does not change inside this
								// loop; only TotalBytesProcessed grows.
								_ActionManager?.OnProgressUpdated(new ActionHandler.ProgressInfo() { CurrentAction = ActionHandler.ActionKind.Uploading, CurrentFile = creationProgress[i].Path, TotalBytesProcessed = bytesProcessed, TotalProgress = result.Count });
							}
						}
					}
				}
				catch (OperationCanceledException)
				{
					// Cancellation is rethrown so it stops the whole transfer instead of turning
					// into a per-file warning.
					throw;
				}
				catch (System.Exception e)
				{
					// Any other failure becomes a warning, and the loop moves on to the next file.
					_ActionManager?.OnWarning(new QuickSyncWarning() { Exception = e, Warning = new QuickSyncEngineWarning(warningType, creationProgress[i].Path, 0)} );
				}
			}
		}

		// Runs even if some copies failed, applying chmod and touch to every TransferFile target.
		CreateEnumeratedFilesInRemoteDirCore(commands, creationProgress, files);
	}
	private void EnumerateFileTargets(List<IndividualFileSynchronizationAction> commands, PendingTransfer[] creationProgress)
	{	
		Guid uniqueGuidStart = System.Guid.NewGuid();
		string guidStartString = uniqueGuidStart.ToString();
			
		System.IO.MemoryStream bash = new System.IO.MemoryStream();
		// Echoed only after the root directory has been created, tested and entered. Each of those
		// steps exits on failure, so a missing marker means the root could not be used.
		string dummyAnswer = "--- Entered main directory ---";

		// Mirrors the shell's working directory so that cd and the recorded transfer paths can use
		// absolute paths.
		string currentPath = _Settings.RemoteDir;

		using (StreamWriter writer = new StreamWriter(bash){ NewLine = "\n" })
		{
			// Marks where this script's output begins, so anything the session printed before it
			// is skipped.
			writer.WriteLine("echo " + guidStartString);
			writer.WriteLine("mkdir -p \"" + EscapeForShell(_Settings.RemoteDir) + "\"");
			writer.WriteLine("test -d \"" + EscapeForShell(_Settings.RemoteDir) + "\" || exit 1");
			writer.WriteLine("cd \"" + EscapeForShell(_Settings.RemoteDir) + "\" || exit 1");
			writer.WriteLine("echo " + dummyAnswer);

			for (int icmd = 0; icmd < commands.Count; icmd++)
			{
				IndividualFileSynchronizationAction effectiveCmd = commands[icmd];


				switch(effectiveCmd.ActionKind)
				{
				case SynchronizationActionType.CreateAndEnterDirectory:
					// A failed mkdir reports cmdfail but still falls through to the cd.
					writer.WriteLine(string.Format("mkdir \"{0}\" || echo \"cmdfail:{1}\"", EscapeForShell(effectiveCmd.RemoteFileRelativePath), icmd));
					goto case SynchronizationActionType.EnterDirectory;
				case SynchronizationActionType.EnterDirectory:
					currentPath = PathUtil2.Combine(currentPath, effectiveCmd.RemoteFileRelativePath);
					writer.WriteLine(string.Format("cd \"{0}\" || echo \"cmdfail:{1}\"", EscapeForShell(currentPath), icmd));
					break;
				case SynchronizationActionType.GoToParentDirectory:
					currentPath = PathUtil2.ParentDirectory(currentPath);
					// Unlike the other steps, leaving a directory reports no cmdfail.
					writer.WriteLine("cd \"" + EscapeForShell(currentPath) + "\"");
					break;
				case SynchronizationActionType.TransferFile:
					// Emits no shell line and only records the absolute target path for the copy
					// loop.
					creationProgress[effectiveCmd.FileReference].Path = PathUtil2.Combine(currentPath, effectiveCmd.RemoteFileRelativePath);
					break;
				case SynchronizationActionType.DeleteTargetFile:
					// Deletes use paths relative to the shell's current directory, while cd uses
					// the absolute currentPath.
					writer.WriteLine(string.Format("rm -f \"{0}\" || echo \"cmdfail:{1}\"", EscapeForShell(effectiveCmd.RemoteFileRelativePath), icmd));
					break;
				case SynchronizationActionType.DeleteEmptyTargetDirectory:
					writer.WriteLine(string.Format("rmdir \"{0}\" || echo \"cmdfail:{1}\"", EscapeForShell(effectiveCmd.RemoteFileRelativePath), icmd));
					break;
				case SynchronizationActionType.DeleteTargetDirectoryRecursively:
					writer.WriteLine(string.Format("rm -rf \"{0}\" || echo \"cmdfail:{1}\"", EscapeForShell(effectiveCmd.RemoteFileRelativePath), icmd));
					break;

				case SynchronizationActionType.PrintStderrMessage:
					// Always emits cmdfail, so the action is reported as a warning chosen by
					// MapWarning.
					writer.WriteLine(string.Format("echo \"cmdfail:{0}\"", icmd));
					break;
				}
			}
			writer.Flush();
			
			List<string> response = ExecuteShellCommandAndReturnResponse(guidStartString, bash.ToArray());
			bool startLookup = false;
			bool foundDirStart = false;
			foreach (string line in response)
			{
				if (!startLookup)
				{
					if (line == guidStartString)
						startLookup = true;
					continue;
				}
				if (line == dummyAnswer)
					foundDirStart = true;
				
				int cmdFailID;
				// For example, "cmdfail:12" yields Substring(8) = "12" and a warning for
				// commands[12]. Non-numeric or out-of-range IDs are ignored.
				if (line.StartsWith("cmdfail:") && Int32.TryParse(line.Substring(8), out cmdFailID) && cmdFailID >= 0 && cmdFailID < commands.Count)
					_ActionManager?.OnWarning(new QuickSyncWarning() { Warning = new QuickSyncEngineWarning(SyncSession.MapWarning(commands[cmdFailID].ActionKind), commands[cmdFailID].RemoteFileRelativePath, -1)});
			}
			if (!foundDirStart)
				throw new System.Exception("Failed to create " + _Settings.RemoteDir);
		}
	}

	/// <summary>
	/// Replays the same command list, but only tracks directories, sets file metadata and creates
	/// symlinks, because creation and deletion were already done in the first script.
	/// </summary>
	private void CreateEnumeratedFilesInRemoteDirCore(List<IndividualFileSynchronizationAction> commands, PendingTransfer[] creationProgress, List<PathUtilities> files)
	{
		Guid uniqueGuidStart = System.Guid.NewGuid();
		string guidStartString = uniqueGuidStart.ToString();

		System.IO.MemoryStream bash = new System.IO.MemoryStream();

		string currentPath = _Settings.RemoteDir;

		var fileMode = _ActionManager?.FileModeManager;

		// Octal 755 is decimal 493. It is used when no FileModeManager is available or it yields
		// null.
		int defaultRights = Convert.ToInt32("755", 8);

		using (StreamWriter writer = new StreamWriter(bash){ NewLine = "\n" })
		{
			writer.WriteLine("echo " + guidStartString);
			// Unlike the first script, there is no marker after this cd, so a failure here ends
			// the script without raising an exception.
			writer.WriteLine("cd \"" + EscapeForShell(_Settings.RemoteDir) + "\" || exit 1");
			for (int icmd = 0; icmd < commands.Count; icmd++)
			{
				IndividualFileSynchronizationAction effectiveCmd = commands[icmd];

				switch(effectiveCmd.ActionKind)
				{
				case SynchronizationActionType.EnterDirectory:
				case SynchronizationActionType.CreateAndEnterDirectory:
					currentPath = PathUtil2.Combine(currentPath, effectiveCmd.RemoteFileRelativePath);
					writer.WriteLine(string.Format("cd \"{0}\" || echo \"cmdfail:{1}\"", EscapeForShell(currentPath), icmd));
					break;
				case SynchronizationActionType.GoToParentDirectory:
					currentPath = PathUtil2.ParentDirectory(currentPath);
					writer.WriteLine("cd \"" + EscapeForShell(currentPath) + "\"");
					break;

				case SynchronizationActionType.TransferFile:
					creationProgress[effectiveCmd.FileReference].Path = PathUtil2.Combine(currentPath, effectiveCmd.RemoteFileRelativePath);

					int permissions = fileMode?.GetFileMode(files[effectiveCmd.FileReference]) ?? defaultRights;
					// The mode is written back in octal, so 493 becomes "755". The relative name
					// works because the script has already changed into currentPath.
					writer.WriteLine("chmod " + Convert.ToString(permissions, 8) + " \"" + EscapeForShell(effectiveCmd.RemoteFileRelativePath) + "\"");
					// The saved timestamp plus RemoteModTimeShift is turned into a Unix timestamp
					// string for touch -d @N.
					writer.WriteLine(String.Format("touch -d @{0} \"{1}\"", new WindowsTimestamp(0, creationProgress[effectiveCmd.FileReference].Timestamp + _Settings.RemoteModTimeShift).ToUnixTimestampString(), EscapeForShell(effectiveCmd.RemoteFileRelativePath)));

					break;
				case SynchronizationActionType.CreateRemoteSymlink:
					// The action's path holds the link path and the link target separated by a
					// newline; Key is the link file and Value is the target.
					KeyValuePair<string, string> symlinkRecord = KeyValueSplitter.SplitAtNearestSeparator(effectiveCmd.RemoteFileRelativePath, '\n', null, null);
					string encodedSymlinkFile = PathUtil2.ToFullPath(symlinkRecord.Key);

					if (symlinkRecord.Key == null || symlinkRecord.Value == null)
						throw new System.Exception("Invalid queued symlink: " + effectiveCmd.RemoteFileRelativePath);

					// Removing any existing file first keeps ln -s from failing because the name
					// is already taken.
					writer.WriteLine("rm -f \"" + EscapeForShell(encodedSymlinkFile) + "\"");
					writer.WriteLine(string.Format("ln -s \"{0}\" \"{1}\" || echo \"cmdfail:{2}\"", EscapeForShell(symlinkRecord.Value), EscapeForShell(encodedSymlinkFile), icmd));
					break;
				}	
			}
			writer.Flush();
	
			List<string> response = ExecuteShellCommandAndReturnResponse(guidStartString, bash.ToArray());

			bool startLookup = false;
			
			// Only cmdfail lines are reported, and chmod, touch and the symlink rm emit none, so
			// their failures produce no warning.
			foreach (string line in response)
			{
				if (!startLookup)
				{
					if (line == guidStartString)
						startLookup = true;
					continue;
				}
				
				int cmdFailID;
				if (line.StartsWith("cmdfail:") && Int32.TryParse(line.Substring(8), out cmdFailID) && cmdFailID >= 0 && cmdFailID < commands.Count)
					_ActionManager?.OnWarning(new QuickSyncWarning() { Warning = new QuickSyncEngineWarning(SyncSession.MapWarning(commands[cmdFailID].ActionKind), commands[cmdFailID].RemoteFileRelativePath, -1)});
			}
		}
	}
}
