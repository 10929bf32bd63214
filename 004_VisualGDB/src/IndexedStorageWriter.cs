/*
 * Builds an indexed archive inside one output stream. Callers add files one at a time with
 * CreateFile or WriteFile and add links with AddDirectory, then call Complete. The bytes of each
 * file go into an object stream for its group, and that stream's descriptor is recorded when it
 * closes. Only one object stream writes straight into the output at a time. Any others write to
 * temporary streams from the provider and are appended once the direct stream closes. Complete
 * then writes the entry list, the string table, the optional hash indexes and the link table as
 * further object streams, then the stream descriptors, and last it rewrites the archive header at
 * offset 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IO = System.IO;
using MeldeTia;
using Diagnostics = System.Diagnostics;
using Path = System.IO.Path;

public class IndexedStorageWriter : IDisposable
{
    private IO::Stream stream;
    private IStreamProvider streamProvider;
    private StreamOptions.ArchiveHeader header;
    /// <summary>
    /// Paths are interned here and records refer to them by offset. WriteIndexes serializes this
    /// table only after TreeBuilder may have added directory names to it.
    /// </summary>
    private  readonly StringTable strings = new StringTable();
    private List<DirectoryEntry> directoryEntries;
    /// <summary>
    /// This counts only links added with isDirectory set, and WriteDirectoryLinks uses it to size
    /// its hash table.
    /// </summary>
    private int directoryCount;

    /// <summary>
    /// Slots are filled by stream number as streams close, in any order. Complete requires one
    /// filled slot for every number handed out by streamCount.
    /// </summary>
    private CompactArray<StreamOptions.StreamDescriptor> streamHeaders = new CompactArray<StreamOptions.StreamDescriptor>(0, 0, 3);
    /// <summary>
    /// This is the one stream writing straight into the output. It is null while none is open,
    /// which lets the next stream opened take the output directly.
    /// </summary>
    private EntryStream activeStream;
    private int streamCount;
    private int groupCount;
    private bool completed;
    private CompactArray<StreamOptions.EntryRecord> entries = new CompactArray<StreamOptions.EntryRecord>(1024, 4, 3);
    /// <summary>
    /// These are temporary streams that closed while a direct stream was still writing. They wait
    /// here to be appended to the output.
    /// </summary>
    private List<PendingMerge> pendingMerges = new List<PendingMerge>();

    /// <summary>
    /// The value is -1 while no file is open. CreateFile refuses a second file until the
    /// EntryWriter of the current one is disposed.
    /// </summary>
    private int currentFileIndex = -1;

    /// <summary>
    /// This holds one open stream per group id. Group 0 is used by files created without options.
    /// </summary>
    private LazyCompactArray<EntryStream> groupStreams = new LazyCompactArray<EntryStream>(1, 0, 3);

    public IndexedStorageWriter(IO.Stream stream, IStreamProvider streamProvider)
    {
        // Complete rewinds to position 0 to rewrite the header, and stream offsets are taken from
        // absolute positions, so the archive has to begin at the start of the stream.
        if (stream.Position != 0)
            throw new Exception("Indexed object storage must start at the beginning of a stream");
        this.stream = stream;
        this.streamProvider = streamProvider;
        header = new StreamOptions.ArchiveHeader();
        // header.fyz is called here and again by Complete after rewinding to offset 0, which
        // reserves the start of the output for the header.
        header.fyz(new BinaryTagWriter(stream));
    }

    public void AddDirectory(string name, string target, bool isDirectory)
    {
        name = StreamOptions.NormalizePath(name);
        // The target is resolved relative to the parent directory of the link's own path, and only
        // then normalized.
        var targetPath = StreamOptions.NormalizePath(PathUtil2.ParentDirectory("/" + name) + "/" + target);
        if (directoryEntries == null)
            directoryEntries = new List<DirectoryEntry>();
        directoryEntries.Add(new DirectoryEntry(name, targetPath, isDirectory));
        // The record is marked through q, and its p holds the position in directoryEntries.
        // ResolveDirectoryLinks later reads that position and clears it.
        entries.Add(new StreamOptions.EntryRecord() { a = strings.Intern(name), p = directoryEntries.Count - 1, u = isDirectory, q = true });
        if (isDirectory)
            this.directoryCount++;
    }

    private void ResolveDirectoryLinks(CompactArray<StreamOptions.EntryRecord> records)
    {
        if (directoryEntries == null)
            return;
        Dictionary<int, int> indexByName = new Dictionary<int, int>();
        // When two records share a name, the later one overwrites the earlier, so the lookup finds
        // the last record with that name.
        for (int i = 0; i < records.Length; i++)
            indexByName[records[i].a] = i;
        bool hasChainedLinks = false;
        for (int i = 0; i < records.Length; i++)
        {
            if (records[i].q)
            {
                var entry = directoryEntries[records[i].p];
                // Once the DirectoryEntry has been fetched, p no longer refers to
                // directoryEntries.
                records[i].p = -1;
                // ParentIndex receives the record index of the link target, or -1 when no record
                // has that path. A target that is itself a link needs the second pass below.
                if (indexByName.TryGetValue(strings.FindOffset(entry.Path), out entry.ParentIndex))
                {
                    if (records[entry.ParentIndex].q)
                        hasChainedLinks = true;
                }
                else
                    entry.ParentIndex = -1;
                records[i].t = entry.ParentIndex;
                // ObjectIndex keeps the link's own record index, and WriteDirectoryLinks stores it
                // in the hash table.
                entry.ObjectIndex = i;
            }
        }
        // This follows chains of links to the first record that is not a link. If A links to B, B
        // links to C and C is a file, then A and B both end up pointing at C. A chain that comes
        // back to its start or revisits a record is a cycle and resolves to -1.
        if (hasChainedLinks)
        {
            HashSet<int> visited = new HashSet<int>();
            for (int i = 0; i < records.Length; i++)
            {
                if (records[i].q)
                {
                    visited.Clear();
                    int target;
                    for (target = (int)records[i].t; target >= 0 && records[target].q; target = (int)records[target].t)
                    {
                        if (target == i || visited.Contains(target))
                        {
                            target = -1;
                            break;
                        }
                        visited.Add(target);
                    }
                    records[i].t = target;
                }
            }
        }
    }

    private EntryStream OpenObjectStream(ud5 compression, StreamOptions.ObjectStreamType type, vy3 options = null)
    {
        var target = this.stream;
        // When a direct stream is already open, this stream gets a temporary stream from the
        // provider. Otherwise it writes into the output and becomes the active stream.
        bool useTemporaryStream = activeStream != null;
        if (useTemporaryStream)
        {
            target = streamProvider.OpenStream() ?? throw new Exception("Failed to create a temporary file");
        }
        // Stream numbers follow the order in which streams are opened, not the order in which they
        // close.
        EntryStream result = new EntryStream(this, streamCount++, target, useTemporaryStream, compression, type, options);
        if (!useTemporaryStream)
        {
            activeStream = result;
        }
        return result;
    }

    private void OnStreamClosed(EntryStream closedStream, IO::Stream backingStream)
    {
        if (activeStream == closedStream)
        {
            activeStream = null;
        }
        if (backingStream == null)
        {
            // Reaching this point means a second direct stream closed while another direct stream
            // was still active, so two streams would have written into the output at the same
            // time.
            if (activeStream != null)
                throw new Exception("Unexpected duplicate non-backed stream");
            streamHeaders.ProvideSlot(closedStream.index) = closedStream.Header;
        }
        else
        {
            pendingMerges.Add(new PendingMerge(closedStream.index, closedStream.Header, backingStream));
        }
        // Temporary streams are appended only when no direct stream is writing, so the bytes of
        // each stream stay contiguous in the output.
        if (activeStream == null)
        {
            foreach (var merge in pendingMerges)
            {
                merge.Merge(this);
            }
            pendingMerges.Clear();
        }
    }

    private void EndFile()
    {
        currentFileIndex = -1;
    }

    public vn5 CreateFile(string path, DateTime lastWriteTime, ud5 compression = null, vy3 options = null)
    {
        if (currentFileIndex >= 0)
            throw new Exception("Another file is already being added");

        // Files that share an options object share one stream. The first use stamps options.g with
        // a new group number and later calls reuse it. Without options, every file goes to group
        // 0.
        int groupId = 0;
        if (options != null)
        {
            if (options.g == 0)
                groupId = options.g = ++groupCount;
            else
                groupId = options.g;
        }
        EntryStream entryStream = groupStreams.GetOrCreate(groupId, (int id) => OpenObjectStream(compression, StreamOptions.ObjectStreamType.ObjectData, options));
        // When the options report that the stream is full, it is closed and a fresh stream takes
        // its place for this group. Passthrough streams never split.
        if (entryStream.ShouldSplit)
        {
            entryStream.Dispose();
            groupStreams[groupId] = entryStream = OpenObjectStream(compression, StreamOptions.ObjectStreamType.ObjectData, options);
        }
        path = StreamOptions.NormalizePath(path);
        // t receives the uncompressed offset inside the group stream where this file starts.
        // EntryWriter.Dispose later stores the file length as a difference from it.
        int entryIndex = entries.Add(new StreamOptions.EntryRecord() { a = strings.Intern(path), p = entryStream.index, t = entryStream.BytesWritten, f = lastWriteTime.ToFileTimeUtc() });
        currentFileIndex = entryIndex;
        return new EntryWriter(this, path, entryIndex, entryStream);
    }
    public void WriteFile(string path, byte[] data, DateTime lastWriteTime, ud5 compression = null, vy3 options = null)
    {
        using (var writer = CreateFile(path, lastWriteTime, compression, options))
        {
            writer.Write(data, 0, data.Length);
        }
    }

    public void Complete(StorageFlags flags)
    {
        if (this.completed)
            throw new InvalidOperationException("The storage object has already been completed");
        if (currentFileIndex >= 0)
            throw new InvalidOperationException("Cannot complete the indexed storage without closing the last file");

        this.completed = true;
        // Closing every group stream first records their descriptors and frees the output, so the
        // index streams opened by WriteIndexes can write to it directly.
        foreach (EntryStream groupStream in groupStreams)
            groupStream?.Dispose();

        if (activeStream != null)
            throw new InvalidOperationException("Cannot complete the indexed storage without closing all streams");
        
        WriteIndexes(flags);
        if (streamHeaders.Length != streamCount)
            throw new Exception("Unexpected number of completed stream headers");
        // header.c receives the descriptor count and header.b the output position where the
        // descriptors begin.
        this.header.c = this.streamHeaders.Length;
        header.b = stream.Position;
        {
            var writer = new BinaryTagWriter(stream);
            foreach (var descriptor in streamHeaders)
            {
                // h is the output offset set when a stream closes or is merged. A value of 0 means
                // no offset was ever assigned, and 0 cannot be a real data offset because the
                // header sits at the start.
                if (descriptor.h == 0)
                    throw new Exception("Found an incomplete stream header");
                descriptor.d(writer);
            }
            // The header is written again at offset 0 now that its counts and offsets are filled
            // in.
            stream.Position = 0;
            header.fyz(writer);
        }
    }

    private void WriteIndexes(StorageFlags flags)
    {
        var records = this.entries;

        using (var writer = new BinaryTagWriter(new kk1(this.OpenObjectStream(null, StreamOptions.ObjectStreamType.ObjectDescriptorList), true, false, true), true))
        {
            var descriptorList = new StreamOptions.DescriptorList()
            {
                e = entries.Length
            };
            // Sorting replaces the list with TreeBuilder's ordered records. These include
            // generated directory records, so the count is updated to match.
            if ((flags & StorageFlags.SortedEntries) != 0)
            {
                records = TreeBuilder.Build(entries, strings);
                descriptorList.d |= StreamOptions.ArchiveFlags.a;
                descriptorList.e = records.Length;
            }
            if (directoryEntries != null)
            {
                descriptorList.d |= StreamOptions.ArchiveFlags.b;
                // Links are resolved on the final record order so that the indexes they store
                // match the positions as written.
                ResolveDirectoryLinks(records);
            }
            descriptorList.c(writer);
            foreach (var record in records)
            {
                record.j(writer);
            }
        }

        // The string table goes out after the entry list because TreeBuilder interns directory
        // names while building.
        using (var stringTableStream = this.OpenObjectStream(null, StreamOptions.ObjectStreamType.StringTable))
        {
            var data = this.strings.ToByteArray();
            stringTableStream.Write(data, 0, data.Length);
        }

        // Both hash indexes store positions in records, which is the order that was just written.
        if ((flags & StorageFlags.NameHashes) != 0)
            WriteHashIndex(records, true);
        if ((flags & StorageFlags.CaseHashes) != 0)
            WriteHashIndex(records, false);

        if (directoryEntries != null && directoryCount > 0)
            WriteDirectoryLinks();
    }

    private void WriteHashIndex(CompactArray<StreamOptions.EntryRecord> records, bool exactCase)
    {
        // The bucket count doubles until there are at most about four records per bucket. For 100
        // records the divisions give 50, 25, 12, 6 and then 3, so bucketBits ends at 5 with 32
        // buckets.
        int bucketBits = 1;
        while (records.Length / (1 << bucketBits) > 4)
        {
            bucketBits++;
        }
        var buckets = new CompactArray<byte>[1 << bucketBits];
        for (int j = 0; j < buckets.Length; j++)
        {
            buckets[j] = new CompactArray<byte>(32, 0, 3);
        }
        int mask = buckets.Length - 1;
        for (int j = 0; j < records.Length; j++)
        {
            var name = this.strings.GetString(records[j].a);
            if (name != null)
            {
                // When exactCase is false, the name is passed through PathUtil2.Normalize before
                // hashing. Each entry pairs the record index with the hash and goes into the
                // bucket chosen by the low bucketBits bits of the hash.
                if (!exactCase)
                    name = PathUtil2.Normalize(name);
                var hash = StreamOptions.ComputeHash(name);
                new StreamOptions.HashEntry()
                {
                    b = j,
                    d = hash
                }.a(buckets[hash & mask]);
            }
        }
        WriteHashTable(records.Length, bucketBits, exactCase ? StreamOptions.ObjectStreamType.FullPathHashIndex : StreamOptions.ObjectStreamType.FileNameHashIndex, buckets);
    }

    private void WriteHashTable(int entryCount, int bucketBits, StreamOptions.ObjectStreamType type, CompactArray<byte>[] buckets)
    {
        // The table starts with bucketBits and the entry count, then one running end position per
        // bucket counted in 8-byte units, followed by the bytes of every bucket in order. Buckets
        // of 16 and 8 bytes give the ends 2 and 3.
        var buffer = new IO.MemoryStream();
        var writer = new IO.BinaryWriter(buffer);
        writer.Write(bucketBits);
        writer.Write(entryCount);
        int offset = 0;

        for (int j = 0; j < buckets.Length; j++)
        {
            writer.Write(offset += buckets[j].Length / 8);
        }

        using (var output = this.OpenObjectStream(null, type))
        {
            // GetBuffer can include unused capacity, so only buffer.Length bytes are written.
            output.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
            var empty = new byte[] { };
            foreach (var bucket in buckets)
            {
                // A bucket that received nothing may have no underlying buffer. An empty array
                // stands in for it and is written with length 0.
                output.Write(bucket.GetUnderlyingBuffer() ?? empty, 0, bucket.Length);
            }
        }
    }

    private void WriteDirectoryLinks()
    {
        int bucketBits = 1;
        // This aims for about one link per bucket. With 5 directory links, 5/2 = 2 raises the bits
        // and 5/4 = 1 stops them, giving 4 buckets.
        while (this.directoryCount / (1 << bucketBits) > 1)
        {
            bucketBits++;
        }
        var buckets = new CompactArray<byte>[1 << bucketBits];
        for (int j = 0; j < buckets.Length; j++)
        {
            buckets[j] = new CompactArray<byte>(8, 0, 3);
        }
        int mask = buckets.Length - 1;
        int count = 0;
        foreach (DirectoryEntry entry in directoryEntries)
        {
            // Only directory links whose target was resolved are indexed. Each is keyed by the
            // link's own name and points at the link's record, and count tracks how many were
            // actually added.
            if (entry.IsDirectory && entry.ObjectIndex >= 0 && entry.ParentIndex >= 0)
            {
                string name = entry.Name;
                if (name != null)
                {
                    uint hash = StreamOptions.ComputeHash(name);
                    new StreamOptions.HashEntry()
                    {
                        b = entry.ObjectIndex,
                        d = hash
                    }.a(buckets[hash & mask]);
                    count++;
                }
            }
        }
        WriteHashTable(count, bucketBits, StreamOptions.ObjectStreamType.DirectoryLinkTable, buckets);
    }

    public void Dispose()
    {
        try
        {
            // Closing any group stream still open releases its temporary stream through the merge.
            foreach (EntryStream groupStream in groupStreams)
                groupStream?.Dispose();
        }
        finally
        {
            // The output is closed in finally, so it is released even when closing a group stream
            // throws.
            stream.Dispose();
        }
    }

    /// <summary>
    /// Counts the uncompressed bytes passed through the compressor or passthrough writer. When
    /// disposed, it fills its descriptor and reports to the owner. A temporary target must begin at
    /// offset 0 so that the whole temporary stream is this object's data, which PendingMerge relies
    /// on.
    /// </summary>
    private class EntryStream : cy2, IDisposable
    {
        private readonly IndexedStorageWriter owner;
        public readonly int index;
        private readonly bool isTemporary;
        private readonly IO::Stream target;
        private readonly long startOffset;
        private readonly vy3 options;
        private StreamOptions.StreamDescriptor header;
        private long bytesWritten;
        private ww4 writer;

        public long BytesWritten
        {
            get { return bytesWritten; }
            private set { bytesWritten = value; }
        }

        public bool ShouldSplit
        {
            get
            {
                if (writer is PassthroughStream)
                    return false;
                // The split decision is left to options.e, which receives the uncompressed byte
                // count and the number of bytes written to the target so far.
                return options?.e(BytesWritten, target.Position - startOffset) ?? false;
            }
        }
        public StreamOptions.StreamDescriptor Header
        {
            get { return header; }
        }

        public EntryStream(IndexedStorageWriter owner, int index, IO::Stream target, bool isTemporary, ud5 compression, StreamOptions.ObjectStreamType type, vy3 options)
        {
            this.owner = owner;
            this.index = index;
            this.isTemporary = isTemporary;
            this.startOffset = target.Position;
            this.target = target;
            this.options = options;
            this.header = new StreamOptions.StreamDescriptor()
            {
                fza = (ushort)type,
                b = (ushort)(compression?.a_2 ?? 0)
            };
            if (compression != null)
            {
                this.writer = compression.d_2(target);
                // A compressor may give back no writer only when a_2 is 0. In that case the data
                // is written uncompressed through PassthroughStream.
                if (this.writer == null && compression.a_2 != 0)
                    throw new Exception("Failed to start stream compressor");
            }
            if (this.writer == null)
                this.writer = new PassthroughStream(target);
            if (isTemporary && this.startOffset != 0)
                throw new InvalidOperationException("Invalid start offset");
        }

        public int Write(byte[] buffer, int offset, int count)
        {
            writer.Write(buffer, offset, count);
            this.BytesWritten += count;
            return count;
        }

        /// <summary>
        /// A second call returns at once because writer is cleared on the first call. f receives
        /// the uncompressed size and c the byte count in the target. Only direct streams know their
        /// output offset h here; temporary streams get it in PendingMerge.Merge.
        /// </summary>
        public void Dispose()
        {
            if (writer == null)
                return;
            writer.Dispose();
            writer = null;
            header.f = this.BytesWritten;
            header.c = this.target.Position - this.startOffset;
            if (!isTemporary)
                header.h = this.startOffset;
            owner.OnStreamClosed(this, isTemporary ? this.target : null);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Name is the link's own path and Path is its resolved target. The two indexes stay at -1
    /// until ResolveDirectoryLinks sets them.
    /// </summary>
    private class DirectoryEntry
    {
        public readonly string Name;
        public readonly string Path;
        public readonly bool IsDirectory;
        public int ParentIndex = -1;
        public int ObjectIndex = -1;

        public DirectoryEntry(string name, string path, bool isDirectory)
        {
            this.Name = name;
            this.Path = path;
            this.IsDirectory = isDirectory;
        }

        public override string ToString()
        {
            return Name + " => " + Path + (IsDirectory ? " [dir]" : " [file]");
        }
    }

    private class PendingMerge
    {
        private int index;
        private StreamOptions.StreamDescriptor header;
        private IO::Stream source;

        public PendingMerge(int index, StreamOptions.StreamDescriptor header, IO::Stream source)
        {
            this.index = index;
            this.header = header;
            this.source = source;
        }

        public void Merge(IndexedStorageWriter owner)
        {
            // The temporary stream must be positioned at its end and hold exactly the c bytes
            // counted when it closed.
            if (header.c != source.Length || header.c != source.Position)
                throw new Exception("Unexpected temporary file state");
            // The stream's data lands at the current end of the output, and that position becomes
            // its offset.
            header.h = owner.stream.Position;
            source.Position = 0;
            if (StreamCopier.CopyStream(source, owner.stream, null, -1) != header.c)
                throw new Exception("Failed to merge the stream");
            owner.streamHeaders.ProvideSlot(this.index) = header;
            source.Dispose();
        }
    }

    /// <summary>
    /// Every write goes to the shared group stream, so files written one after another in the same
    /// group occupy adjacent ranges of it.
    /// </summary>
    private class EntryWriter : vn5, ByteSink, IDisposable
    {
        private IndexedStorageWriter owner;

        private int entryIndex;
        private EntryStream stream;
        private readonly string name;

        public EntryWriter(IndexedStorageWriter owner, string name, int entryIndex, EntryStream stream)
        {
            this.owner = owner;
            this.name = name;
            this.entryIndex = entryIndex;
            this.stream = stream;
        }

        public string Name
        {
            get { return name; }
        }

        public void Dispose()
        {
            // The length is the group stream's current uncompressed count minus the start stored
            // in t. A file that started at 100 and wrote 40 bytes gets a length of 40.
            owner.entries[entryIndex].e = stream.BytesWritten - owner.entries[entryIndex].t;
            owner.EndFile();
        }

        public void SetLastWriteTime(DateTime time)
        {
            owner.entries[this.entryIndex].f = time.ToFileTimeUtc();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }
    }

    static class TreeBuilder
    {
        /// <summary>
        /// Sorts entries by parent directory and creates a record for every directory level along
        /// the way, root included. It then merges files and directories into one list in which each
        /// directory record points to the contiguous run of its children.
        /// </summary>
        public static CompactArray<StreamOptions.EntryRecord> Build(CompactArray<StreamOptions.EntryRecord> entries, StringTable strings)
        {
            if (entries.Length == 0)
                return entries;
            var comparer = new PathComparer2(strings);
            entries.Sort(comparer);
            CompactArray<int> directories = new CompactArray<int>(1024, 4, 3);
            // The root is interned as the empty string and is the first directory.
            directories.Add(strings.Intern(""));
            int rootOffset = directories[0];
            var openDirectories = new Stack<string>();
            openDirectories.Push("/");
            foreach (StreamOptions.EntryRecord entry in entries)
            {
                string directory = PathUtil2.ParentDirectory(strings.GetString(entry.a));
                // If the parent matches the deepest open directory, this entry needs no new
                // directories.
                if (directory + "/" == openDirectories.Peek())
                    continue;
                // Directories that are not a prefix of this parent are closed. The trailing slash
                // on stack entries keeps a/bc from counting as inside a/b.
                while (openDirectories.Count > 1 && !directory.StartsWith(openDirectories.Peek()))
                {
                    openDirectories.Pop();
                }

                {
                    // Each missing level is added, starting below the deepest open directory. For
                    // a parent a/b with only the root open, position 0 finds the slash at 1 and
                    // adds a, then finds no more slashes and adds a/b.
                    int position = openDirectories.Count <= 1 ? 0 : openDirectories.Peek().Length;
                    while (position != -1)
                    {
                        int next = directory.IndexOf('/', position + 1);
                        string subdirectory;
                        if (next == -1)
                        {
                            subdirectory = directory;
                        }
                        else
                        {
                            subdirectory = directory.Substring(0, next);
                        }
                        directories.Add(strings.Intern(subdirectory));
                        openDirectories.Push(subdirectory + "/");
                        position = next;
                    }
                }
            }
            directories.Sort(comparer, 1);
            var result = new CompactArray<StreamOptions.EntryRecord>(entries.Length + directories.Length);
            string nextFileDirectory = PathUtil2.ParentDirectory(strings.GetString(entries[0].a));
            string nextDirectoryParent = PathUtil2.ParentDirectory(strings.GetString(directories[0]));
            var fixups = new Dictionary<int, DirectoryFixup>();
            DirectoryFixup current = null;
            int firstIndex = -1;
            for (int fileIndex = 0, directoryIndex = 0; fileIndex < entries.Length || directoryIndex < directories.Length; )
            {
                string parent;
                // This is a two-way merge ordered by parent directory, and on a tie the directory
                // record goes first.
                if (nextFileDirectory != null && (nextDirectoryParent == null || PathComparer2.InvariantComparer.Compare(nextFileDirectory, nextDirectoryParent) < 0))
                {
                    parent = nextFileDirectory;
                    result.Add(entries[fileIndex++]);
                    if (fileIndex < entries.Length)
                        nextFileDirectory = PathUtil2.ParentDirectory(strings.GetString(entries[fileIndex].a));
                    else
                        nextFileDirectory = null;
                }
                else
                {
                    parent = nextDirectoryParent;
                    int nameOffset = directories[directoryIndex++];
                    // The fixup is keyed by the directory's name offset and remembers where the
                    // directory's own record sits in the result.
                    fixups.Add(nameOffset, new DirectoryFixup(nameOffset, result.Length, strings));
                    result.Add(new StreamOptions.EntryRecord()
                    {
                        a = nameOffset,
                        u = true
                    });
                    if (directoryIndex < directories.Length)
                        nextDirectoryParent = PathUtil2.ParentDirectory(strings.GetString(directories[directoryIndex]));
                    else
                        nextDirectoryParent = null;
                }
                // The root has no parent. When the parent changes, the previous parent's run ended
                // at the record before the one just added. This requires each directory's children
                // to be contiguous and its own record to come earlier; otherwise the fixups lookup
                // fails.
                if (result[result.Length - 1].a != rootOffset)
                {
                    int parentOffset = strings.Intern(parent);
                    if (current == null || current.ObjectIndex != parentOffset)
                    {
                        var next = fixups[parentOffset];
                        if (current != null)
                        {
                            current.Finish(result, firstIndex, result.Length - 2);
                            fixups.Remove(current.ObjectIndex);
                        }
                        current = next;
                        firstIndex = result.Length - 1;
                    }
                }
            }
            current.Finish(result, firstIndex, result.Length - 1);
            fixups.Remove(current.ObjectIndex);
            // Every directory should have been closed off with a child run by this point.
            if (fixups.Count != 0)
            {
                throw new Exception(string.Format("Found {0} unfinished directory entries", fixups.Count));
            }
            return result;
        }

        private class PathComparer2 : IComparer<StreamOptions.EntryRecord>, IComparer<int>
        {
            private StringTable strings;

            public PathComparer2(StringTable strings)
            {
                this.strings = strings;
            }

            public static readonly StringComparer InvariantComparer = StringComparer.InvariantCulture;

            public int Compare(StreamOptions.EntryRecord left, StreamOptions.EntryRecord right)
            {
                return Compare(left.a, right.a);
            }

            /// <summary>
            /// Comparing parent directories first puts all entries of one directory together. Ties
            /// are then broken by the rest of the path after the directory and one separator
            /// character.
            /// </summary>
            public int Compare(int left, int right)
            {
                string leftPath = this.strings.GetString(left);
                string rightPath = this.strings.GetString(right);
                string leftDirectory = PathUtil2.ParentDirectory(leftPath);
                string rightDirectory = PathUtil2.ParentDirectory(rightPath);
                int result = InvariantComparer.Compare(leftDirectory, rightDirectory);
                if (result != 0)
                    return result;

                return StringComparer.InvariantCulture.Compare(leftPath.Substring(leftDirectory.Length + 1), rightPath.Substring(rightDirectory.Length + 1));
            }
        }

        private class DirectoryFixup
        {
            public readonly int ObjectIndex;
            public readonly int FirstIndex;

            public DirectoryFixup(int objectIndex, int firstIndex, StringTable strings)
            {
                this.ObjectIndex = objectIndex;
                this.FirstIndex = firstIndex;
            }

            public void Finish(CompactArray<StreamOptions.EntryRecord> records, int first, int last)
            {
                // The directory record gets the index of its first child in t and the number of
                // children in e. A run from 1 to 3 gives t = 1 and e = 3.
                records[this.FirstIndex].t = first;
                records[this.FirstIndex].e = last - first + 1;
            }
        }
    }

    /// <summary>
    /// Writes straight to the target. Dispose does nothing, so the shared output stays open after
    /// an uncompressed object stream ends.
    /// </summary>
    private class PassthroughStream : ww4, ByteSink, IDisposable
    {
        private IO::Stream target;
        private long startPosition;

        public PassthroughStream(IO::Stream target)
        {
            this.target = target;
            startPosition = target.Position;
        }

        public StreamOptions.CompressionType Kind
        {
            get { return StreamOptions.CompressionType.c; }
        }

        public void Dispose()
        {
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            this.target.Write(buffer, offset, count);
        }
    }

    /// <summary>
    /// NameHashes writes the exact-case path hash index, CaseHashes writes the index hashed after
    /// PathUtil2.Normalize, and SortedEntries builds the directory tree. All combines all three.
    /// </summary>
    [Flags]
    public enum StorageFlags
    {
        None = 0,
        NameHashes = 1,
        SortedEntries = 2,
        CaseHashes = 4,
        All = 7
    }
}
