/*
 * Uploads files to a remote host by streaming a tar archive into an SSH shell channel that runs a
 * tar extraction command, and handles symlinks and deletions through a separate shell script.
 * SendFiles creates the target directory, opens the channel and has QuickSyncWriteFilesToTarStream
 * walk the action list. In that walk, directory and file actions become tar entries written
 * straight into the channel, while navigation, symlink and deletion actions add lines to a script
 * kept in memory. Stream-1 output lines from the channel become warnings. When no such output
 * appears, each file whose metadata was recorded is reported to the action handler as synced. The
 * script runs afterwards only if it holds a symlink or deletion command, and its "cmdfail:" lines
 * become warnings for the matching action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManagedLibSSH2.ManagedLibSSH2;
using System.IO;
using VisualGDBUtils;
using ManagedLibSSH2.QuickSync;
using System.Collections;

internal class TarSyncEngine: SyncEngineBase
{
    public TarSyncEngine(SshConnectionInfo srv, QuickSyncRequest settings, 
        ActionHandler actionHandler, TransferSession evaluator, SyncContext syncId, IGenericLogger logger)
        :base(srv, settings, actionHandler, evaluator, syncId, logger)
    {            
    }

    public override string ToString()
    {
        return "TAR synchronization engine";
    }

    /// <summary>
    /// This engine only uploads, so any request for incoming files fails immediately.
    /// </summary>
    public override FileToUpdate ReceiveFiles(IEnumerable<SyncItem> actions)
    {
        throw new NotSupportedException("Incoming sync transfers via tar are not yet supported");
    }

    /// <summary>
    /// Holds the post-upload script and the random marker it echoes first. A default instance has
    /// null Data, which means there is no script to run.
    /// </summary>
    struct TarPayload
    {
        public readonly string Marker;
        public readonly byte[] Data;

        public TarPayload(string script, byte[] file)
        {
            Marker = script;
            Data = file;
        }
    }

    public override void SendFiles(List<SyncItem> actions, List<PathUtilities> files, ref SyncTotals updateStats, ISyncCancellationHandler cancel)
    {
        // The extraction command is prefixed with the connection's environment-variable
        // assignments and is also used as the channel title when no log sink exists.
        string tarCommand = FileSystemProvider.AttachEnvironmentVariables(this.remoteConnection.VariableSyntax) + RemoteCopier.TarCommands.TarExtractCommand(this.settings.Path, this.settings.Context.UseSudo);

        IRecordSink fileTransferred = 
            (this.settings.Policy & SyncPolicy.LogTransferredFiles) != 0
            ? TransferLog?.CreateSink(tarCommand) : null;
        // One slot per local file, indexed like files. Only slots for files whose metadata was
        // read get filled, and those are later reported as synced.
        var sentFileHashes = new FileMetadata[files.Count];
        // The target directory must exist before tar extracts into it; a null command result is
        // treated as failure.
        if(this.remoteConnection.RunCommand("mkdir -p \"" + EscapeForShell(this.settings.Path) + "\"", true, null) == null)
            throw new Exception("Failed to create " + this.settings.Path);
        TarPayload c;
        using (ShellChannel cs = this.remoteConnection.OpenChannel(
            fileTransferred?.Title ?? tarCommand, 
            null, ChannelOptions.Normal))
        {
            if (fileTransferred != null)
                fileTransferred.Apply(cs,"Outgoing file transfers");
            OutputWatcher cs2 = new OutputWatcher(this, cs);
            cs.IsOpen = true;
            cs2.LineReceived += this.OnStdErrLine;
            // Tar entries are written directly into the channel's stream as they are produced, so
            // the remote tar starts extracting before the archive is complete.
            c = QuickSyncWriteFilesToTarStream(new QuickSyncOutStream(), cs.k1, actions, files, ref updateStats, sentFileHashes, cancel);
            // Two 512-byte zero blocks form the tar end-of-archive marker; without them tar may
            // report a truncated archive.
            cs.k1.Write(new byte[1024], 0, 1024);
            cs.SendEof();
            ((DeviceChannel)cs).SetBlocking(-1);
            // Files are confirmed only when no stream-1 lines were seen and no unread data is
            // pending, so any reported problem leaves the whole batch unconfirmed.
            if(!cs2.SawOutput && cs.Available == 0 && this.actionHandler != null)
            {
                for (int i = 0; i < files.Count; i++)
                    if (sentFileHashes[i].HaveHashes)
                        this.actionHandler.QueuedFileSynced(i, sentFileHashes[i]);
            }
        }
        
        // Data is null when no symlink or deletion was queued, which skips the extra remote
        // command entirely.
        if (c.Data != null)
        {
            List<string> lines = RunScript(c.Marker, c.Data);
            bool markerSeen = false;
            // Lines before the GUID marker (for example shell start-up output) are ignored so they
            // can't be mistaken for failure reports.
            foreach (string s in lines)
            {
                if (!markerSeen)
                {
                    if (s == c.Marker)
                        markerSeen = true;
                }
                else
                {
                    int index;
                    // "cmdfail:" is 8 characters long, so for "cmdfail:3" the substring is "3".
                    // The warning then uses actions[3]'s type and path. Indexes outside the action
                    // list are dropped.
                    if (s.StartsWith("cmdfail:") && Int32.TryParse(s.Substring(8), out index) && index >= 0 && index < actions.Count)
                        this.logger?.OnWarning(new SyncWarningEventArgs { Warning = new SyncWarning(SyncSession.MapWarning(actions[index].type), actions[index].fullPath, -1) });
                }
            }
        }
    }

    /// <summary>
    /// Makes a string usable inside double quotes in a POSIX shell by escaping backslash, quote,
    /// dollar and backtick. Backslashes go first so the escapes added later are not doubled. For
    /// example, a"b$c becomes a\"b\$c. Null passes through as null.
    /// </summary>
    static string EscapeForShell(string s)
    {
        if (s == null)
            return s;
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
    }

    /// <summary>
    /// Writes tar entries for directories and files into tarOutput and builds a shell script for
    /// the other actions. Script lines that can fail echo "cmdfail:" plus the action index, for
    /// SendFiles to map back. remoteDir and pathTracker follow the current directory as Enter and
    /// GoToParent actions are replayed in order, so the action sequence must be balanced.
    /// </summary>
    TarPayload QuickSyncWriteFilesToTarStream(QuickSyncOutStream qs, Stream tarOutput, List<SyncItem> actions,
        List<PathUtilities> files, ref SyncTotals updateStats, FileMetadata[] fileHashes, ISyncCancellationHandler cancellation)
    {
        Guid df = Guid.NewGuid();
        string e = df.ToString();
        var buffer = new byte[this.transferOptions.ReadChunkSize];
        MemoryStream ms = new MemoryStream();
        string remoteDir = this.settings.Path;
        QuickSyncPathTracker pathTracker = new QuickSyncPathTracker();
        byte[] emptyData = new byte[1024];
        FileModesManager fileModesManager = this.logger?.FileModeManager;

        // Octal 755 (decimal 493) is the mode used when no file-mode manager is available.
        int defaultUmask = System.Convert.ToInt32("755", 8);
        // Counts symlink and deletion commands; only these make running the script worthwhile.
        int symlinkCount = 0;

        using (StreamWriter writer = new StreamWriter(ms) { NewLine = "\n" })
        {
            // The random marker is echoed first so SendFiles can find where the script's own
            // output begins.
            writer.WriteLine("echo " + e);
            writer.WriteLine("cd \"" + EscapeForShell(this.settings.Path) + "\" || exit 1");
            for (int i = 0; i < actions.Count; i++)
            {
                SyncItem queuedAction = actions[i];
                switch(queuedAction.type)
                {
                    case SyncQueue.ActionType.CreateAndEnterDirectory:
                    case SyncQueue.ActionType.EnterDirectory:
                        if (queuedAction.type == SyncQueue.ActionType.CreateAndEnterDirectory)
                        {
                            DateTime origTime;
                            DateTime setTime;

                            // An argument of 0 means no recorded time, so the directory gets the
                            // current time minus 5 seconds. Otherwise the argument is seconds
                            // since the Unix epoch. In both cases the configured timestamp offset
                            // is added.
                            if (queuedAction.argument == 0)
                            {
                                origTime = DateTime.UtcNow;
                                setTime = origTime.AddSeconds(-5);
                            }
                            else
                            {
                                origTime = FileSystemProvider.UnixEpoch;
                                setTime = origTime.AddSeconds(queuedAction.argument);
                            }
                            
                            byte[] chunk1 = qs.CreateHeader(pathTracker.Append(queuedAction.fullPath).RelativePath, true, 0, setTime.AddSeconds(this.settings.Context.TimestampOffset), out int chunkSize1, null);
                            // A directory entry has no body, so only its 512-byte header block is
                            // written.
                            tarOutput.Write(chunk1, 0, 512);
                        }

                        remoteDir = PathUtil2.Combine(remoteDir, queuedAction.fullPath);
                        pathTracker = pathTracker.Append(queuedAction.fullPath);
                        // The cd failure is reported instead of exiting, so later commands still
                        // run and the failing action can be identified.
                        writer.WriteLine($"cd \"{EscapeForShell(remoteDir)}\" || echo \"cmdfail:{i}\"");
                        break;
                    case SyncQueue.ActionType.GoToParentDirectory:
                        remoteDir = PathUtil2.ParentDirectory(remoteDir);
                        pathTracker = new QuickSyncPathTracker(PathUtil2.ParentDirectory(pathTracker.RelativePath));
                        writer.WriteLine($"cd \"{EscapeForShell(remoteDir)}\"");
                        break;
                    case SyncQueue.ActionType.CreateRemoteSymlink:
                        // fullPath packs the link name and its target, separated by a newline.
                        KeyValuePair<string, string> symlinkTarget = KeyValueSplitter.SplitAtNearestSeparator(queuedAction.fullPath, '\n', null, null);
                        string symlinkName = PathUtil2.ToFullPath(symlinkTarget.Key);
                        if(symlinkTarget.Key == null || symlinkTarget.Value == null)
                            throw new Exception("Invalid queued symlink: " + queuedAction.fullPath);
                        
                        // Any existing entry is removed first because ln -s would otherwise fail
                        // on an existing name.
                        writer.WriteLine($"rm -f \"{EscapeForShell(symlinkName)}\"");
                        writer.WriteLine(string.Format("ln -s \"{0}\" \"{1}\" || echo \"cmdfail:{2}\"", EscapeForShell(symlinkTarget.Value), EscapeForShell(symlinkName), i));
                        symlinkCount++;
                        break;
                    case SyncQueue.ActionType.TransferFile:
                        // t records how far processing got, so a failure before the header is
                        // reported either as a read failure or as a target-creation failure.
                        QuickSyncWarningType t = QuickSyncWarningType.CannotReadLocalFile;
                        bool copiedStart = false;

                        try
                        {
                            using (LocalFileReader localStream = cancellation.OpenFile(files[queuedAction.argument]))
                            {
                                long unixTimestamp = localStream.GetTimestamp();
                                // The timestamp is in ticks, as FromFileTimeUtc below expects, so
                                // the offset in seconds is scaled by TicksPerSecond.
                                unixTimestamp += this.settings.Context.TimestampOffset * TimeSpan.TicksPerSecond;
                                long localSize = localStream.GetLength();
                                t = QuickSyncWarningType.CannotCreateTargetFile;
                                int thisIndex = queuedAction.argument;

                                int mode = fileModesManager != null
                                    ? fileModesManager.GetFileMode(files[thisIndex])
                                    : defaultUmask;

                                fileHashes[thisIndex] = new FileMetadata(localSize, unixTimestamp);

                                byte[] fileHeader = qs.CreateHeader(pathTracker.Append(queuedAction.fullPath).RelativePath,
                                    false, localSize, DateTime.FromFileTimeUtc(unixTimestamp), out int chunkSize, mode);
                                tarOutput.Write(fileHeader, 0, fileHeader.Length);

                                // From here on the header has promised localSize bytes, so a
                                // failure can no longer just skip the file without corrupting the
                                // archive.
                                copiedStart = true;

                                bool readError = false;
                                for (long bytesTransferred = 0; bytesTransferred < localSize;)
                                {
                                    int thisRead = (int)Math.Min(localSize - bytesTransferred, buffer.Length);
                                    int bytesRead;
                                    try
                                    {
                                        bytesRead = localStream.Read(buffer, thisRead);
                                    }
                                    catch
                                    {
                                        bytesRead = 0;
                                    }

                                    // On a short or failed read the rest of the chunk is
                                    // zero-filled and bytesRead is raised to thisRead. This keeps
                                    // the entry at exactly the declared size; the file is still
                                    // flagged with a warning.
                                    if (bytesRead < thisRead)
                                    {
                                        readError = true;
                                        while (bytesRead < thisRead)
                                            buffer[bytesRead++] = 0;
                                    }

                                    tarOutput.Write(buffer, 0, bytesRead);
                                    bytesTransferred += bytesRead;
                                    updateStats.UpdatedTotalBytes += bytesRead;
                                    this.logger?.OnProgressUpdated(new ProgressEventArgs
                                    {
                                        operation = FileOperationType.Writing, fileName = files[queuedAction.argument].sourcePath, bytesCopied = updateStats.UpdatedTotalBytes, bytesTotal = updateStats.TotalSize
                                    });

                                }

                                ++updateStats.UpdatedFiles;

                                // chunkSize comes from CreateHeader and is the zero padding after
                                // the body. The padding buffer only grows, so it is reused across
                                // files.
                                if (chunkSize > emptyData.Length)
                                    emptyData = new byte[chunkSize];
                                tarOutput.Write(emptyData, 0, chunkSize);

                                if (readError)
                                    this.logger?.OnWarning(new SyncWarningEventArgs { Warning = new SyncWarning(QuickSyncWarningType.CannotReadLocalFile, files[queuedAction.argument].sourcePath, 0) });
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception e2)
                        {
                            // After the header is written the tar stream is mid-entry, so the
                            // error must abort the whole transfer instead of becoming a warning.
                            if (copiedStart)
                                throw;

                            this.logger?.OnWarning(new SyncWarningEventArgs { Exception = e2, Warning = new SyncWarning(t, files[queuedAction.argument].sourcePath, 0) });
                        }

                        break;
                    case SyncQueue.ActionType.DeleteTargetFile:
                        writer.WriteLine($"rm -f \"{EscapeForShell(queuedAction.fullPath)}\" || echo \"cmdfail:{i}\"");
                        symlinkCount++;
                        break;
                }
            }

            // StreamWriter buffers its output, so it must be flushed before the MemoryStream
            // contents are copied.
            writer.Flush();
            if (symlinkCount == 0)
                return new TarPayload();
            return new TarPayload(e, ms.ToArray());
        }
    }

    void OnStdErrLine(string s2)
    {
        // Each line from stream 1 of the channel becomes a StderrLine warning holding the line
        // text.
        this.logger?.OnWarning(new SyncWarningEventArgs { Warning = new SyncWarning(QuickSyncWarningType.StderrLine, s2, 0) });        
    }

    /// <summary>
    /// Splits the channel's stream-1 data into lines, raises LineReceived for each one and
    /// remembers whether any appeared.
    /// </summary>
    class OutputWatcher
    {
        public bool SawOutput { get; private set; }
        ExpectedOutputTracker t = new ExpectedOutputTracker();

        public OutputWatcher(TarSyncEngine engine, ShellChannel channel)
        {
            channel.DataReceived += OnDataReceived;
            channel.Closed += OnClosed;
            channel.IsOpen = true;
        }

        public event Action<string> LineReceived;

        void OnClosed(object channel)
        {
        }

        /// <summary>
        /// Only stream 1 is examined; other streams are ignored. Any exception from line splitting
        /// or from handlers is swallowed, so it can't escape the channel's data callback.
        /// </summary>
        internal void OnDataReceived(object sender, byte[] data, int offset, int count, int stream)
        {
            try
            {
                if (stream == 1)
                    foreach (string s2 in this.t.AddSocketChunk(data, offset, count))
                    {
                        SawOutput = true;
                        this.LineReceived?.Invoke(s2);
                    }
            }
            catch { }
        }
    }
}
