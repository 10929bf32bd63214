/*
 * Drives a file synchronization with a remote helper over an SSH shell channel: it opens the
 * channel, waits for the helper's ready banner, sends a binary configuration record, and then
 * either uploads a planned list of actions or asks for files back. Outgoing data is framed as
 * one-byte action codes, 4-byte integers in BitConverter's machine byte order and length-prefixed
 * UTF-8 strings, buffered by SyncWriter. OutputReader parses the helper's binary stdout records
 * and stderr lines as channel events deliver them, while TransferReader reads downloaded files as
 * headers followed by length-prefixed chunks. Call order matters: the constructor blocks until the
 * banner arrives, StartSession must run before SendFileList, and each downloaded file must be read
 * to its end before the next one is opened.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Threading;
using ManagedLibSSH2;

/// <summary>
/// Owns one channel for its whole lifetime, and Dispose releases it. headersSent and remoteReady
/// record which handshake steps are already done, so later calls know what still has to be sent.
/// </summary>
internal class SyncSession : IDisposable, ISyncSession
{
    private SshConnectionInfo host;
    private QuickSyncRequest settings;
    private IQuickSyncIOProvider io;
    private readonly TransferSession notify;
    private readonly string command;
    private readonly ShellChannel remote;
    public CommandLineOptions Session;

    /// <summary>
    /// WaitForDravidorSyncRemote matches exactly these 24 UTF-8 bytes, trailing newline included,
    /// as a sliding window over the channel output.
    /// </summary>
    private const string remoteDravidorSyncReady = "DravidorSync v1.2 Ready\n";
    /// <summary>
    /// Set by StartSession only for non-mirror sources; SendFileList refuses to run until it is
    /// true.
    /// </summary>
    private bool headersSent;
    /// <summary>
    /// Set either by StartSession for mirror sources or by SendFiles after its path prelude, so
    /// that prelude goes out at most once.
    /// </summary>
    private bool remoteReady;

    public override string ToString() { return "DravidorSync synchronization engine"; }

    public SyncSession(SshConnectionInfo host, QuickSyncRequest settings, IQuickSyncIOProvider io, TransferSession notify, CommandLineOptions session, string command, IGetDravidorSyncExtraData extraDataProvider)
    {
        this.host = host; this.Session = session; this.settings = settings;
        this.io = io; this.notify = notify; this.command = command;
        IRecordSink extraData = null;
        // Extra data is consulted only when the policy flag is set; a null provider or null result
        // leaves the channel titled with the bare command.
        if ((settings.Policy & SyncPolicy.UseExtraConfigurationData) != 0)
            extraData = (extraDataProvider != null) ? extraDataProvider.GetExtraData(this.command) : null;
        this.remote = this.host.OpenChannel((extraData != null ? extraData.Title : null) ?? this.command, null, ChannelOptions.Normal);
        if (extraData != null)
            extraData.Apply(this.remote, this.command);
        // Stderr is read as well; OutputReader treats stream 1 as text lines and other streams as
        // binary records.
        this.remote.ReadStdErr = true;
        // The constructor blocks here until the banner is seen, and throws if the channel ends
        // first.
        WaitForDravidorSyncRemote(this.remote);
    }

    public QuickSyncEnumerationSession StartSession()
    {
        // The configuration must be written before the enumeration reader starts consuming the
        // helper's reply, which is read through a 64 KB buffered reader.
        SendConfigurationData(this.remote);
        QuickSyncEnumerationSession.Builder builder = new QuickSyncEnumerationSession.Builder(new SyncStreamReader(this.remote, 65536), this.settings.Context.ProtocolFlags);
        builder.Warning += OnRemoteWarning;
        QuickSyncEnumerationSession enumeration = builder.Build();
        // For a mirror source, remoteReady lets SendFiles skip its prelude, while headersSent
        // stays false so SendFileList will throw.
        if (this.settings.Source == ProfileSource.Mirror)
        {
            remoteReady = true;
            return enumeration;
        }
        headersSent = true;
        return enumeration;
    }

    public void SendFiles(List<QuickSyncPlan.AnyPathAction> actions, List<PathUtilities> files, ref TransferProgress progress, IFileReader reader)
    {
        // Prelude of a byte 2 followed by the counted path; for the path "/tmp" on a little-endian
        // machine the bytes are 02, 04 00 00 00, then the four characters.
        if (!remoteReady)
        {
            List<byte> initialData = new List<byte>();
            initialData.AddRange(new byte[] { 2 });
            PutCountedString(initialData, settings.Path);
            remote.k1.Write(initialData.ToArray(), 0, initialData.Count);
            remoteReady = true;
        }

        FileCacheEntry[] results = null;
        bool[] failedFiles = null;
        Dictionary<int, KeyValuePair<string, string>> pendingSymlinks = null;
        // Hashes and symlinks are tracked only when notify exists and the trigger is LocalCache;
        // otherwise results stays null and nothing is recorded after the upload.
        if (notify != null && settings.Trigger == QuickSync.QuickSyncOverwriteTrigger.LocalCache)
        {
            results = new FileCacheEntry[files.Count];
            failedFiles = new bool[files.Count];
            pendingSymlinks = new Dictionary<int, KeyValuePair<string, string>>();
        }

        // The parser is attached before any action is written, so reports the remote sends during
        // the upload are not missed.
        OutputReader outputParser = new OutputReader(this, remote);
        outputParser.LineReceived += delegate(string s) { io?.OnWarning(new QuickSyncWarningEvent { Warning = new QuickSyncWarning(QuickSync.QuickSyncWarningType.StderrLine, s, 0) }); };
        outputParser.OutputCorrupted += delegate() { io?.OnWarning(new QuickSyncWarningEvent { Warning = new QuickSyncWarning(QuickSync.QuickSyncWarningType.RemoteOutputCorrupt, (string)null, 0) }); };
        // The remote reports by action index; for a file, the matching cache entry is marked failed
        // so a failed transfer is not recorded as current, even if the report comes while it is
        // still being sent.
        outputParser.ItemProgress += delegate(int actionIndex, int err)
        {
            // Reports with an index outside the action list are ignored without a warning.
            if (actionIndex >= 0 && actionIndex < actions.Count)
            {
                if (results != null)
                {
                    // Any in-range report counts as a failure whatever err holds: a file is
                    // flagged by its fileIndex and a symlink is dropped from the pending set, and
                    // err is only passed on in the warning.
                    if (actions[actionIndex].type == QuickSyncPlan.ActionType.TransferFile)
                        failedFiles[actions[actionIndex].fileIndex] = true;
                    else if (actions[actionIndex].type == QuickSyncPlan.ActionType.CreateRemoteSymlink)
                    {
                        lock (pendingSymlinks)
                            pendingSymlinks.Remove(actionIndex);
                    }
                }
                io?.OnWarning(new QuickSyncWarningEvent { Warning = new QuickSyncWarning(MapWarning(actions[actionIndex].type), actions[actionIndex].path, err) });
            }
        };

        // Disposing the writer flushes its buffer even when the loop throws.
        using (SyncWriter inputFiles = new SyncWriter(remote, Session.BufferSize, io, settings.Context.ProtocolFlags))
        {
            // Starting at -1 makes the first increment give 0, so index equals the action's
            // position, the same number the remote reports in progress records.
            int index = -1;
            foreach (var file in actions)
            {
                index++;

                switch (file.type)
                {
                    case QuickSyncPlan.ActionType.CreateAndEnterDirectory: inputFiles.WriteAction(ActionCode.CreateAndEnterDirectory, file.path); break;
                    case QuickSyncPlan.ActionType.EnterDirectory: inputFiles.WriteAction(ActionCode.EnterDirectory, file.path); break;
                    case QuickSyncPlan.ActionType.GoToParentDirectory: inputFiles.WriteOp(ActionCode.GoToParentDirectory); break;
                    case QuickSyncPlan.ActionType.TransferFile:
                        // A local read failure becomes a warning and the loop goes on; SendFile
                        // has already closed the file's chunk sequence with a zero length, so the
                        // stream stays framed.
                        try
                        {
                            var fileHash = inputFiles.SendFile(file.path, files[file.fileIndex], ref progress, reader);
                            if (results != null)
                                results[file.fileIndex] = fileHash;
                        }
                        catch (Exception ex)
                        {
                            io?.OnWarning(new QuickSyncWarningEvent { Exception = ex, Warning = new QuickSyncWarning(QuickSync.QuickSyncWarningType.CannotReadLocalFile, files[file.fileIndex].localPath, 0) });
                        }
                        break;
                    case QuickSyncPlan.ActionType.DeleteTargetFile: inputFiles.WriteAction(ActionCode.DeleteTargetFile, file.path); break;
                    case QuickSyncPlan.ActionType.DeleteEmptyTargetDirectory: inputFiles.WriteAction(ActionCode.DeleteEmptyTargetDirectory, file.path); break;
                    case QuickSyncPlan.ActionType.DeleteTargetDirectoryRecursively: inputFiles.WriteAction(ActionCode.DeleteTargetDirectoryRecursively, file.path); break;
                    case QuickSyncPlan.ActionType.CreateRemoteSymlink:
                        {
                            // The queued path carries the link name and the target separated by a
                            // newline; if either part is missing, the whole SendFiles call aborts
                            // with an exception.
                            var symlink = KeyValueSplitter.SplitAtNearestSeparator(file.path, '\n', null, null);
                            if (symlink.Key == null || symlink.Value == null)
                                throw new Exception("Invalid queued symlink: " + file.path);
                            var linkName = PathUtil2.Normalize(symlink.Key);
                            // The symlink is recorded before its action is written, so a failure
                            // report arriving on the channel thread can still remove it.
                            if (pendingSymlinks != null)
                                lock (pendingSymlinks)
                                    pendingSymlinks[index] = symlink;
                            inputFiles.WriteAction(ActionCode.CreateRemoteSymlink, linkName);
                            inputFiles.WriteString(symlink.Value);
                        }
                        break;
                    case QuickSyncPlan.ActionType.PrintStderrMessage: inputFiles.WriteAction(ActionCode.PrintStderrMessage, file.path); break;
                }
            }
            // EndOfList tells the remote that the list is complete, and Flush pushes out the
            // buffered tail. If the channel does not close within ExitTimeout, WaitForExit throws
            // and no cache data is recorded.
            inputFiles.WriteOp(ActionCode.EndOfList);
            inputFiles.Flush();
            outputParser.WaitForExit(Session.ExitTimeout);
        }

        // Only entries that were sent and not marked failed by an error report are stored; symlinks
        // still in the dictionary are those not reported as failed.
        if (results != null)
        {
            // Only entries that SendFile filled in, that report isValid and that were not flagged
            // failed are stored, keyed by file index.
            for (int i = 0; i < results.Length; i++)
                if (results[i].isValid && !failedFiles[i])
                    notify.SetFileHash(i, results[i]);
            // Symlink names pass through a filter built from settings.Name before being stored;
            // targets are stored unchanged.
            var filter = PathUtilities.Create(settings.Name);
            foreach (var p in pendingSymlinks)
                notify.AddSymlink(filter.MapName(p.Value.Key), p.Value.Value);
        }
    }

    /// <summary>
    /// Maps an action to the warning category reported when the remote says it failed. Entering a
    /// directory and going to the parent share one category, both delete-directory actions share
    /// another, and any other type maps to UnknownRemoteAction.
    /// </summary>
    public static QuickSync.QuickSyncWarningType MapWarning(QuickSyncPlan.ActionType actionType)
    {
        switch (actionType)
        {
            case QuickSyncPlan.ActionType.CreateAndEnterDirectory: return QuickSync.QuickSyncWarningType.CannotCreateTargetDirectory;
            case QuickSyncPlan.ActionType.EnterDirectory: 
            case QuickSyncPlan.ActionType.GoToParentDirectory: return QuickSync.QuickSyncWarningType.UnreadableRemoteDirectory;
            case QuickSyncPlan.ActionType.TransferFile: return QuickSync.QuickSyncWarningType.CannotCreateTargetFile;
            case QuickSyncPlan.ActionType.DeleteTargetFile: return QuickSync.QuickSyncWarningType.CannotDeleteTargetFile;
            case QuickSyncPlan.ActionType.DeleteEmptyTargetDirectory:
            case QuickSyncPlan.ActionType.DeleteTargetDirectoryRecursively: return QuickSync.QuickSyncWarningType.CannotRemoveTargetDirectory;
            case QuickSyncPlan.ActionType.CreateRemoteSymlink: return QuickSync.QuickSyncWarningType.CreateSymlinkFailed;
            default: return QuickSync.QuickSyncWarningType.UnknownRemoteAction;
        }
    }

    /// <summary>
    /// Asks the remote to send back the files of the TransferFile actions, in list order. The
    /// request is the buffer size, the byte length of the index list and then the indices; for
    /// files at indices 0, 4 and 7 that is a length of 12 followed by 12 bytes. OpenFile must then
    /// be called with the same IDs in the same order, because it checks each header against the
    /// expected ID.
    /// </summary>
    public ITransferStream SendFileList(IEnumerable<QuickSyncPlan.AnyPathAction> actions)
    {
        if (!headersSent)
            throw new Exception("Remote DravidorSync instance is not ready to receive the file list");
        List<byte> remoteSyncData = new List<byte>();
        foreach (var file in actions)
            if (file.type == QuickSyncPlan.ActionType.TransferFile)
                remoteSyncData.AddRange(BitConverter.GetBytes(file.fileIndex));

        int bufferSize = this.Session.BufferSize;
        // The same buffer size becomes the returned reader's maxChunkLength, so any chunk larger
        // than this is rejected.
        remote.k1.Write(BitConverter.GetBytes(bufferSize), 0, 4);
        remote.k1.Write(BitConverter.GetBytes(remoteSyncData.Count), 0, 4);
        remote.k1.Write(remoteSyncData.ToArray(), 0, remoteSyncData.Count);
        return new TransferReader(remote, bufferSize);
    }

    /// <summary>
    /// Reads one byte at a time so that no byte after the banner is consumed. The list keeps only
    /// the last 24 bytes, so any earlier shell output slides off the front until the window equals
    /// the banner.
    /// </summary>
    private static void WaitForDravidorSyncRemote(ShellChannel remote)
    {
        byte[] remoteReadyMessage = Encoding.UTF8.GetBytes(remoteDravidorSyncReady);
        List<byte> prologBuffer = new List<byte>();
        byte[] readByteBuffer = new byte[1];

        do
        {
            if (remote.Io.Read(readByteBuffer, 0, 1) != 1)
                throw new Exception("Remote DravidorSync instance exited unexpectedly");
            prologBuffer.Add(readByteBuffer[0]);
            while (prologBuffer.Count > remoteReadyMessage.Length)
                prologBuffer.RemoveAt(0);
        }
        while (!prologBuffer.SequenceEqual(remoteReadyMessage));
    }

    /// <summary>
    /// Layout: mode byte, flags int, input filter count, output filter count, counted path, then
    /// each input filter and each output filter. Null filter lists fall back to the defaults in
    /// both the counts and the loops, so the counts always match the entries written.
    /// </summary>
    private void SendConfigurationData(ShellChannel remote)
    {
        List<byte> commandBuffer = new List<byte>();
        SyncMode mode = settings.Source == ProfileSource.Mirror ? SyncMode.Mirror : SyncMode.Normal;
        commandBuffer.Add((byte)mode);
        SyncFlags remoteFlags = SyncFlags.None;
        if ((settings.Policy & SyncPolicy.Recursive) == SyncPolicy.Recursive)
            remoteFlags |= SyncFlags.Recursive;
        if (settings.Source == ProfileSource.Mirror)
            remoteFlags |= SyncFlags.MirrorFlag;
        commandBuffer.AddRange(BitConverter.GetBytes((int)remoteFlags));
        commandBuffer.AddRange(BitConverter.GetBytes(settings.Inputs?.Length ?? FileEntry3.defaultFilters.Length));
        commandBuffer.AddRange(BitConverter.GetBytes(settings.Outputs?.Length ?? FileEntry3.defaultFilters.Length));
        PutCountedString(commandBuffer, this.settings.Path);
        foreach (var f in settings.Inputs ?? FileEntry3.defaultFilters)
            FileFilterToCommand(commandBuffer, f);
        foreach (var f in settings.Outputs ?? FileEntry3.defaultFilters)
            FileFilterToCommand(commandBuffer, f);
        remote.k1.Write(commandBuffer.ToArray(), 0, commandBuffer.Count);
    }

    /// <summary>
    /// Each filter is an int (1 for Include, 0 for anything else) followed by a counted pattern; a
    /// null pattern is sent as ".*".
    /// </summary>
    private static void FileFilterToCommand(List<byte> buf, FileEntry3 filter)
    {
        buf.AddRange(BitConverter.GetBytes(filter.action == QuickSync.QuickSyncAction.Include ? 1 : 0));
        PutCountedString(buf, filter.filter?.ToString() ?? ".*");
    }

    /// <summary>
    /// The prefix counts UTF-8 bytes, not characters: "é" is written as length 2 followed by two
    /// bytes.
    /// </summary>
    private static void PutCountedString(List<byte> buf, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        buf.AddRange(BitConverter.GetBytes(bytes.Length));
        buf.AddRange(bytes);
    }

    public void Dispose()
    {
        remote.Dispose();
    }

    /// <summary>
    /// Forwards warnings from the enumeration session; with a null io they are dropped.
    /// </summary>
    private void OnRemoteWarning(QuickSyncWarning warning)
    {
        io?.OnWarning(new QuickSyncWarningEvent { Warning = warning });
    }

    public class SyncException : Exception
    {
        public SyncException(string reason) : base(reason)
        {
        }
    }

    /// <summary>
    /// Reads files the remote sends back. Each file is a 12-byte header, followed by
    /// length-prefixed chunks ending in a zero length when its status is 0, and the whole transfer
    /// ends with a marker int. The busy flag allows only one file to be open at a time.
    /// </summary>
    private class TransferReader : ITransferStream, IDisposable
    {
        private SyncStreamReader parser;
        private bool busy;
        /// <summary>
        /// The value that Dispose expects as the final int of the stream.
        /// </summary>
        private const int endOfStreamID = 1162760004;
        private byte[] readBuf = new byte[12];
        private readonly int maxChunkLength = int.MaxValue;

        /// <summary>
        /// This overload keeps maxChunkLength at int.MaxValue and reads through a 1 MB buffer.
        /// </summary>
        public TransferReader(ShellChannel remote)
        {
            this.parser = new SyncStreamReader(remote, 1048576);
        }

        public TransferReader(ShellChannel remote, int maxChunkLength)
            : this(remote)
        {
            this.maxChunkLength = maxChunkLength;
        }

        public void Dispose()
        {
            // Dispose consumes the end marker and throws if anything else comes next, for example
            // a file header when files remain unread.
            int endOfStream = this.parser.ReadInt32();
            if (endOfStream != endOfStreamID)
                throw new Exception("Expected end of remote DravidorSync stream, got " + endOfStream.ToString());
        }

        public IReadOnlyFile OpenFile(int fileID)
        {
            if (busy)
                throw new Exception("The previous file transfer is still in progress");
            // Header ints: file ID at offset 0, status at 4, size at 8, so sizes here are limited
            // to the int range.
            parser.ReadFully(readBuf, 12);
            int fileIDFromStream = BitConverter.ToInt32(readBuf, 0);
            if (fileIDFromStream != fileID)
                throw new Exception(string.Format("Remote DravidorSync sent unexpected fileID: {0}, expected {1}", fileIDFromStream, fileID));
            int status = BitConverter.ToInt32(readBuf, 4);
            FileCacheEntry info = new FileCacheEntry(0L, BitConverter.ToInt32(readBuf, 8));
            // Chunks follow only when status is 0, so only then is the reader busy; a nonzero
            // status yields a stream that is already at its end.
            busy = (status == 0);
            return new RemoteFileStream(this, info, status);
        }

        private class RemoteFileStream : IReadOnlyFile, IDisposable
        {
            private TransferReader owner;
            private bool eof;
            private readonly int status;
            private readonly long initialSize;

            public int Status { get { return status; } }
            public long Length { get { return initialSize; } }

            public RemoteFileStream(TransferReader owner, FileCacheEntry info, int status)
            {
                this.owner = owner;
                this.initialSize = info.size;
                this.status = status;
                if (status != 0) this.eof = true;
            }

            /// <summary>
            /// Throws when disposed before the end marker chunk, because unread chunks would be
            /// taken for the next header.
            /// </summary>
            public void Dispose() { if (!eof) throw new Exception("Remote file stream deleted before reaching EOF. The remaining stream will be unreadable."); }

            /// <summary>
            /// Returns one whole chunk per call. When destination is null or too small it is
            /// replaced with a larger array, so callers must use the ref value after the call.
            /// Returns 0 at the end and on every later call.
            /// </summary>
            public int Read(ref byte[] destination)
            {
                if (eof) return 0;
                int lenThisChunk = owner.parser.ReadInt32();
                // With a maxChunkLength of 65536, a length of 70000 or -1 throws here before
                // anything is allocated.
                if (lenThisChunk < 0 || lenThisChunk > owner.maxChunkLength)
                    throw new Exception("Remote DravidorSync sent invalid chunk length: " + lenThisChunk.ToString());
                if (destination == null || destination.Length < lenThisChunk)
                    destination = new byte[lenThisChunk];
                // A zero-length chunk ends the file and clears busy so the next OpenFile is
                // allowed; the ReadFully that follows reads nothing.
                if (lenThisChunk == 0)
                {
                    eof = true;
                    owner.busy = false;
                }
                owner.parser.ReadFully(destination, lenThisChunk);
                return lenThisChunk;
            }
        }
    }

    /// <summary>
    /// Upload writer: protocol bytes collect in a 128 KB outputBuffer before going to the channel,
    /// and chunkBuffer, sized from BufferSize, holds each read from a local file.
    /// </summary>
    private class SyncWriter : IDisposable
    {
        private IQuickSyncIOProvider io;
        private int protocolFlags;
        private ShellChannel remote;
        private int bufferedCount;
        private readonly byte[] chunkBuffer;
        private long totalBytes;
        private byte[] outputBuffer = new byte[131072];

        public SyncWriter(ShellChannel remote, int bufferSize, IQuickSyncIOProvider io, int protocolFlags)
        {
            this.io = io;
            this.protocolFlags = protocolFlags;
            this.remote = remote;
            this.chunkBuffer = new byte[bufferSize];
        }

        /// <summary>
        /// Example with 100000 bytes buffered and a 50000-byte write: 31072 bytes fill the buffer,
        /// which is sent, and the remaining 18928 are buffered.
        /// </summary>
        private void WriteBytes(byte[] data, int offset = 0, int count = -1)
        {
            if (count == -1)
                count = data.Length;
            while (count > 0)
            {
                // Large writes bypass the buffer only when it is empty, which keeps the bytes in
                // order.
                if (count >= outputBuffer.Length && bufferedCount == 0)
                {
                    remote.Io.Write(data, offset, count);
                    return;
                }
                while (bufferedCount < outputBuffer.Length && count > 0)
                {
                    outputBuffer[bufferedCount++] = data[offset++];
                    count--;
                }
                if (bufferedCount == outputBuffer.Length)
                {
                    remote.Io.Write(outputBuffer, 0, bufferedCount);
                    bufferedCount = 0;
                }
            }
        }

        public void Flush()
        {
            if (bufferedCount > 0)
            {
                remote.Io.Write(outputBuffer, 0, bufferedCount);
                bufferedCount = 0;
            }
        }

        public void Dispose()
        {
            Flush();
        }

        public void WriteAction(ActionCode code, string name)
        {
            WriteBytes(new byte[] { (byte)code });
            WriteString(name);
        }

        public void WriteOp(ActionCode code)
        {
            WriteBytes(new byte[] { (byte)code });
        }

        /// <summary>
        /// A null string is written as an empty one with length 0.
        /// </summary>
        public void WriteString(string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s ?? "");
            WriteInt(bytes.Length);
            WriteBytes(bytes, 0, bytes.Length);
        }

        public void WriteInt(int value)
        {
            WriteBytes(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Writes the TransferFile op, a size-and-flags int, the file mode and the remote path,
        /// then the file as chunks of a length int plus bytes, ended by a zero length. If Open
        /// throws, nothing has been written yet.
        /// </summary>
        public FileCacheEntry SendFile(string remotePath, PathUtilities file, ref TransferProgress progress, IFileReader reader)
        {
            using (var localFile = reader.Open(file))
            {
                long length = localFile.GetLength();
                FileCacheEntry entry = new FileCacheEntry(0L, length);
                long sent = 0L;
                WriteOp(ActionCode.TransferFile);
                // encodedSize and protocolFlags are combined by adding them into one int.
                WriteInt(entry.encodedSize + protocolFlags);
                // 493 is octal 0755, used when no mode provider supplies a mode.
                int fileMode = io?.FileModeManager?.GetFileMode(file) ?? 493;
                WriteInt(fileMode);
                WriteString(remotePath);
                while (true)
                {
                    try
                    {
                        int done = localFile.Read(chunkBuffer, chunkBuffer.Length);
                        sent += done;
                        WriteInt(done);
                        // A zero-length read ends the file; the zero terminator is already
                        // written, and the entry returned holds the bytes sent and the length seen
                        // at open.
                        if (done == 0)
                        {
                            progress.filesDone++;
                            return new FileCacheEntry(sent, entry.size);
                        }
                        WriteBytes(chunkBuffer, 0, done);
                        totalBytes += done;
                        // totalBytes accumulates across every file sent through this writer and is
                        // reported against the plan's total.
                        io?.OnProgressUpdated(new ProgressUpdate { FileName = remotePath, BytesDone = totalBytes, BytesTotal = progress.totalBytes, Kind = ProgressKind.Upload });
                    }
                    catch
                    {
                        // On any failure a zero length is written so the remote sees the file end,
                        // then the exception propagates to SendFiles.
                        WriteInt(0);
                        throw;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Consumes channel output during an upload, raising events for stderr lines, progress records
    /// and corrupt output, and lets the caller wait for the channel to close.
    /// </summary>
    private class OutputReader
    {
        private SyncSession owner;
        private bool stopped;
        private ManualResetEvent exited = new ManualResetEvent(false);
        private ReceivedLines receivedLines = new ReceivedLines();
        private List<byte> unhandledBytes = new List<byte>();
        private DateTime waitStart = DateTime.Now;

        public event Action<string> LineReceived;
        public event Action OutputCorrupted;
        public event Action<int, int> ItemProgress;

        public OutputReader(SyncSession owner, ShellChannel remote)
        {
            this.owner = owner;
            remote.DataReceived += new BufferReceivedCallback(OnData);
            remote.Closed += new ChannelClosedHandler(OnClosed);
            // IsOpen is set only after both handlers are attached.
            remote.IsOpen = true;
        }

        private void OnClosed(object sender)
        {
            exited.Set();
        }

        internal void OnData(object sender, byte[] buffer, int offset, int length, int stream)
        {
            try
            {
                // Stream 1 is split into text lines; every other stream is treated as binary
                // records.
                if (stream == 1)
                {
                    foreach (string line in receivedLines.Split(buffer, offset, length))
                        LineReceived?.Invoke(line);
                }
                else if (!stopped)
                {
                    // New bytes are appended to any partial record left over from earlier calls
                    // before parsing starts.
                    for (int i = 0; i < length; i++)
                        unhandledBytes.Add(buffer[offset + i]);
                    int pos = 0;
                    while (pos < unhandledBytes.Count && !stopped)
                    {
                        byte[] receivedBytes = unhandledBytes.ToArray();
                        RecordKind kind = (RecordKind)unhandledBytes[pos];
                        // A progress record is 12 bytes: the kind in the first byte, the action
                        // index at offset 4 and the error at offset 8. On little-endian, 01 00 00
                        // 00 05 00 00 00 02 00 00 00 reports action 5 with error 2.
                        if (kind == RecordKind.Progress)
                        {
                            // A record that is still incomplete waits for more data.
                            if (pos + 12 > unhandledBytes.Count)
                                break;
                            pos += 12;
                            int actionIndex = BitConverter.ToInt32(receivedBytes, pos - 8);
                            int error = BitConverter.ToInt32(receivedBytes, pos - 4);
                            ItemProgress?.Invoke(actionIndex, error);
                        }
                        else if (kind == RecordKind.Skip)
                        {
                            // Skip records are 4 bytes and carry nothing.
                            if (pos + 4 > unhandledBytes.Count)
                                break;
                            pos += 4;
                        }
                        else
                        {
                            // Any other kind byte, Text included, stops parsing for good; later
                            // stdout data is ignored.
                            stopped = true;
                            OutputCorrupted?.Invoke();
                            pos++;
                        }
                    }
                    // Only consumed bytes are removed, so a partial record stays for the next
                    // call.
                    if (pos > 0)
                        unhandledBytes.RemoveRange(0, pos);
                }
            }
            catch (Exception e)
            {
                // A parsing exception is reported as a text line and also stops parsing.
                LineReceived?.Invoke("Failed to process DravidorSync output: " + e.Message);
                stopped = true;
            }
        }

        /// <summary>
        /// Waits in slices of half the timeout until the channel closes. With 10000 ms, after two
        /// 5000 ms waits the elapsed time is checked against 10000, and once it has passed, this
        /// throws.
        /// </summary>
        public void WaitForExit(int timeout)
        {
            waitStart = DateTime.Now;
            TimeSpan delay;
            do
            {
                if (exited.WaitOne(timeout / 2))
                    return;
                delay = DateTime.Now - waitStart;
            }
            while (!(delay.TotalMilliseconds > timeout));
            throw new Exception("Remote DravidorSync session did not exit within the timeout");
        }
    }

    /// <summary>
    /// Kind codes found in the first byte of each stdout record; OnData only accepts Progress and
    /// Skip.
    /// </summary>
    private enum RecordKind
    {
        Text = 0,
        Progress = 1,
        Skip = 2,
    }

    /// <summary>
    /// Each value is written as a single byte at the start of an action, so the numbers must match
    /// what the remote helper expects.
    /// </summary>
    private enum ActionCode
    {
        Init = 0,
        CreateAndEnterDirectory = 1,
        EnterDirectory = 2,
        GoToParentDirectory = 3,
        TransferFile = 4,
        DeleteTargetFile = 5,
        DeleteEmptyTargetDirectory = 6,
        DeleteTargetDirectoryRecursively = 7,
        CreateRemoteSymlink = 8,
        PrintStderrMessage = 9,
        EndOfList = 10,
    }

    /// <summary>
    /// Sent as the first byte of the configuration; SendConfigurationData picks only Mirror or
    /// Normal.
    /// </summary>
    private enum SyncMode
    {
        Normal = 0,
        Mirror = 1,
        Incremental = 2,
    }

    /// <summary>
    /// Combined bit flags, sent as a 4-byte int in the configuration.
    /// </summary>
    [Flags]
    private enum SyncFlags
    {
        None = 0,
        Recursive = 1,
        MirrorFlag = 2,
    }
}
