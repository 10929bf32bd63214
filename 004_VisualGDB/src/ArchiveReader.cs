/*
 * Reads an archive whose header points to a table of stream descriptors, and wraps each descriptor
 * in an ArchiveEntryStream that can open raw or decompressed data. The descriptor-list stream
 * holds fixed-size entry records after an 8-byte prefix, and code reaches any record by its index.
 * Names come from a string table that is decoded on first use. Hash index streams (full path, name
 * only, directory links) are loaded on first use and cached. A lookup hashes a normalized path,
 * reads each candidate record, compares its stored name and may follow link records to their
 * targets. File contents are served as a segment of a cached, shared stream of the entry's data
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MeldeTia.Tools;

public partial class ArchiveReader : IDisposable
{
    /// <summary>
    /// Record i starts at byte 8 + i * 32 of the descriptor list, so index 3 begins at byte 104.
    /// </summary>
    const int EntryRecordSize = 32;
    /// <summary>
    /// AllEntries reads this many records per Read call, using a 327,680-byte buffer.
    /// </summary>
    const int EntriesPerBlock = 10240;

    /// <summary>
    /// The header's ObjectDescriptorsOffset is added to this start position, so the archive need
    /// not begin at byte 0 of the stream.
    /// </summary>
    private long streamStart;
    private DecompressorProvider decompressorProvider;
    private OffsetReader offsetReader;
    private StreamOptions.ArchiveHeader header;
    private ArchiveEntryStream[] streams;
    private int descriptorListIndex;
    /// <summary>
    /// Stays null until EnsureStringTable runs; every name lookup depends on it having run first.
    /// </summary>
    private ResourceDecoder stringTable;
    /// <summary>
    /// Each of these three fields is filled on first use by GetIndex and reused afterwards.
    /// </summary>
    private HashTable fullPathIndex;
    private HashTable nameIndex;
    private HashTable directoryIndex;
    /// <summary>
    /// FindEntry checks its Flags before trying the directory link table.
    /// </summary>
    private readonly StreamOptions.DescriptorList descriptorList;

    /// <summary>
    /// Opens the descriptor list anew on each call and reads one record; an index past the last
    /// record throws from ReadHashEntry.
    /// </summary>
    public string GetEntryName(int index)
    {
        EnsureStringTable();
        using (var s = streams[descriptorListIndex].Open())
        {
            var descriptor = ReadHashEntry(s, index, new byte[EntryRecordSize]);
            return stringTable.GetString(descriptor.FileNameOffset);
        }
    }

    public ArchiveReader(Stream stream, DecompressorProvider provider)
    {
        streamStart = stream.Position;
        decompressorProvider = provider;
        var reader = new BinaryStreamReader(stream, false);
        header = StreamOptions.ArchiveHeader.FromStream(reader);
        streams = new ArchiveEntryStream[header.Count];
        // The stream descriptors are read one after another from this position.
        stream.Position = streamStart + header.ObjectDescriptorsOffset;
        for (int i = 0; i < streams.Length; i++)
            streams[i] = new ArchiveEntryStream(this, i, StreamOptions.StreamDescriptor.FromStream(reader));
        descriptorListIndex = FindStreamIndex(StreamOptions.ObjectStreamType.ObjectDescriptorList);
        // The OffsetReader records the current position and disposes the underlying stream when
        // the reader is disposed.
        offsetReader = new OffsetReader(stream);
        using (var s = streams[descriptorListIndex].Open())
            descriptorList = StreamOptions.DescriptorList.Load(new BinaryStreamReader(s, false));
    }

    public IEnumerable<IArchiveEntry> Entries
    {
        // These are the raw streams from the descriptor table, not the file records; for those,
        // use AllEntries.
        get { return streams; }
    }

    /// <summary>
    /// Does a linear scan, returns the first stream of the given type and returns -1 if none
    /// matches.
    /// </summary>
    int FindStreamIndex(StreamOptions.ObjectStreamType streamType)
    {
        for (int i = 0; i < streams.Length; i++)
        {
            if (streams[i].descriptor.Type == (ushort)streamType)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Releases each stream's cached data stream, then the base stream through the OffsetReader.
    /// </summary>
    public void Dispose()
    {
        foreach (var s in streams)
            s.Dispose();
        offsetReader.Dispose();
    }

    public Stream OpenStream(int streamIndex) => streams[streamIndex].Open();

    /// <summary>
    /// The special-file flag is tested before the directory flag, so a record with both flags
    /// becomes a LinkEntry; LinkEntry.IsResolved reports that directory flag.
    /// </summary>
    Entry2 CreateEntry(StreamOptions.EntryRecord item)
    {
        if (item.IsSpecialFile)
            return new LinkEntry(this, item);
        if (item.IsDirectory)
            return new DirectoryEntry(this, item);
        return new FileEntry(this, item);
    }

    public IEnumerable<Entry2> AllEntries
    {
        get
        {
            if (descriptorListIndex == -1)
                throw new Exception("Missing descriptor list");
            EnsureStringTable();
            using (var indexStream = streams[descriptorListIndex].Open())
            {
                var list = StreamOptions.DescriptorList.Load(new BinaryStreamReader(indexStream, false));
                // The stream must be exactly the 8-byte prefix plus one record per entry, so 3
                // entries require 104 bytes.
                int expectedSize = 8 + list.LoadingOffsetCount * EntryRecordSize;
                if (expectedSize != indexStream.Length)
                    throw new Exception($"Unexpected descriptor list size: {indexStream.Length}, expected {expectedSize}");
                var indexBuffer = new byte[EntriesPerBlock * EntryRecordSize];
                int idx = 0;
                while (idx < list.LoadingOffsetCount)
                {
                    // Each pass reads up to one full block; any bytes after the last whole 32-byte
                    // record are ignored.
                    int bytesRead = indexStream.Read(indexBuffer, 0, indexBuffer.Length);
                    int blockCount = bytesRead / EntryRecordSize;
                    for (int i = 0; i < blockCount; i++, idx++)
                        yield return CreateEntry(StreamOptions.EntryRecord.FromData(indexBuffer, i * EntryRecordSize));

                    // A short block is accepted only when it completes the expected count. A count
                    // that is an exact multiple of 10240 ends through the while condition instead.
                    if (blockCount != EntriesPerBlock)
                    {
                        if (idx == list.LoadingOffsetCount)
                            break;
                        throw new Exception("Failed to read the object descriptor stream");
                    }
                }
            }
        }
    }

    void EnsureStringTable()
    {
        if (stringTable == null)
        {
            int streamIndex = FindStreamIndex(StreamOptions.ObjectStreamType.StringTable);
            if (streamIndex == -1)
                throw new Exception("Missing string table");
            using (var s = streams[streamIndex].Open())
                stringTable = new ResourceDecoder(s, 0, (int)s.Length);
        }
    }

    /// <summary>
    /// Hash hits can collide, so each candidate record's stored name is compared with the
    /// normalized query. With followLinks, a special-file record is replaced by the record whose
    /// index it holds in DataOffset, and links with a negative target are skipped. Only one link
    /// level is followed.
    /// </summary>
    public IEnumerable<Entry2> EnumerateByName(string name, bool isFullPath, bool followLinks = true)
    {
        if (name == null)
            throw new ArgumentNullException("name");
        name = StreamOptions.NormalizePath(name);

        using (var indexStream = streams[descriptorListIndex].Open())
        {
            // GetIndex also runs EnsureStringTable, which the GetString calls below require.
            var table = GetIndex(isFullPath ? StreamOptions.ObjectStreamType.FullPathIndex : StreamOptions.ObjectStreamType.NameOnlyIndex);
            var indexBuffer = new byte[EntryRecordSize];
            foreach (var index in table.LookupHashes(name))
            {
                var indexItem = ReadHashEntry(indexStream, index, indexBuffer);
                string entryName = stringTable.GetString(indexItem.FileNameOffset);
                if (isFullPath)
                {
                    // A full-path match must be exact; a name-only match compares the stored name
                    // after PathUtil2.Normalize.
                    if (entryName != name)
                        continue;
                }
                else
                {
                    if (PathUtil2.Normalize(entryName) != name)
                        continue;
                }

                if (indexItem.IsSpecialFile && followLinks)
                {
                    if (indexItem.DataOffset < 0)
                        continue;
                    indexItem = ReadHashEntry(indexStream, (int)indexItem.DataOffset, indexBuffer);
                }

                yield return CreateEntry(indexItem);
            }
        }
    }

    /// <summary>
    /// Seeks to the record and requires a full 32-byte read, so an index past the end of the list
    /// throws.
    /// </summary>
    private static StreamOptions.EntryRecord ReadHashEntry(Stream stream, int index, byte[] buffer)
    {
        stream.Position = 8 + index * EntryRecordSize;
        if (stream.Read(buffer, 0, buffer.Length) != buffer.Length)
            throw new Exception(string.Format("Invalid index {0} from hash table", index));
        return StreamOptions.EntryRecord.FromData(buffer, 0);
    }

    /// <summary>
    /// Tries a direct full-path lookup first unless SkipNameIndex is set. If that fails,
    /// SearchDirectoryLinks is set and the archive has a directory link table, it walks each
    /// '/'-bounded prefix, substitutes a linked directory's target name and retries. For example,
    /// "a/b/c" with a link "a/b" pointing to "x/y" tries "a", then rewrites to "x/y/c" and
    /// continues scanning after "x/y".
    /// </summary>
    public Entry2 FindEntry(string fullPath, OpenFlags options = OpenFlags.Default)
    {
        fullPath = StreamOptions.NormalizePath(fullPath ?? throw new ArgumentNullException(nameof(fullPath)));

        bool alwaysFollowLinkTable = (options & OpenFlags.FollowLinks) != 0;
        Entry2 result = null;
        if ((options & OpenFlags.SkipNameIndex) == 0)
            result = EnumerateByName(fullPath, true, alwaysFollowLinkTable).FirstOrDefault();
        if (result == null && (options & OpenFlags.SearchDirectoryLinks) != 0 && !string.IsNullOrEmpty(fullPath) && (descriptorList.Flags & StreamOptions.ArchiveFlags.HasDirectoryLinksTable) != 0)
        {
            Stream lookupStream = null;
            var dt = GetIndex(StreamOptions.ObjectStreamType.DirectoryLinkTable);
            var hashBuffer = new byte[EntryRecordSize];
            try
            {
                int i = -1;
                do
                {
                    i = fullPath.IndexOf('/', i + 1);
                    if (i == -1)
                        i = fullPath.Length;

                    string dir = fullPath.Substring(0, i);
                    foreach (var idx in dt.LookupHashes(dir))
                    {
                        // The descriptor list is opened only once a prefix has a hash hit, and the
                        // finally block disposes it.
                        if (lookupStream == null)
                            lookupStream = streams[descriptorListIndex].Open();
                        var candidate = ReadHashEntry(lookupStream, idx, hashBuffer);
                        if (stringTable.GetString(candidate.FileNameOffset) != dir)
                            continue;

                        // A matching link with a negative target ends the whole search with null.
                        if (candidate.DataOffset < 0)
                            return null;

                        var destination = ReadHashEntry(lookupStream, (int)candidate.DataOffset, hashBuffer);
                        var resolvedDir = stringTable.GetString(destination.FileNameOffset);
                        // The remainder after the prefix, including its leading '/', is appended
                        // to the resolved directory name. The scan then resumes at the end of that
                        // name so the substituted part is not searched again.
                        fullPath = resolvedDir + (i == fullPath.Length ? "" : fullPath.Substring(i));
                        i = resolvedDir.Length;
                        break;
                    }
                    // The full lookup is retried after every prefix, including prefixes that
                    // matched no link.
                    result = EnumerateByName(fullPath, true, alwaysFollowLinkTable).FirstOrDefault();
                } while (result == null && i < fullPath.Length);
            }
            finally
            {
                lookupStream?.Dispose();
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the cached table for one of three index types and throws ArgumentException for any
    /// other type. On a miss it loads the whole stream into a HashTable and stores it in the
    /// matching field.
    /// </summary>
    HashTable GetIndex(StreamOptions.ObjectStreamType tableType)
    {
        EnsureStringTable();
        HashTable table;
        switch (tableType)
        {
            case StreamOptions.ObjectStreamType.NameOnlyIndex:
                table = nameIndex;
                break;
            case StreamOptions.ObjectStreamType.FullPathIndex:
                table = fullPathIndex;
                break;
            case StreamOptions.ObjectStreamType.DirectoryLinkTable:
                table = directoryIndex;
                break;
            default:
                throw new ArgumentException();
        }

        if (table == null)
        {
            var streamIndex = FindStreamIndex(tableType);
            if (streamIndex == -1)
                throw new Exception("Missing index of type " + tableType.ToString());
            using (var s = streams[streamIndex].Open())
                table = new HashTable(s);
            switch (tableType)
            {
                case StreamOptions.ObjectStreamType.NameOnlyIndex:
                    nameIndex = table;
                    break;
                case StreamOptions.ObjectStreamType.FullPathIndex:
                    fullPathIndex = table;
                    break;
                case StreamOptions.ObjectStreamType.DirectoryLinkTable:
                    directoryIndex = table;
                    break;
            }
        }
        return table;
    }


    private partial class ArchiveEntryStream : IArchiveEntry, IDisposable
    {
        /// <summary>
        /// Each instance stands for one stream descriptor from the archive header, and the reader
        /// it belongs to supplies the decompressors.
        /// </summary>
        private readonly ArchiveReader owner;
        private readonly int index;
        public StreamOptions.StreamDescriptor descriptor;
        /// <summary>
        /// Created by GetCachedStream and shared by every FileEntry read from this stream; cleared
        /// on Dispose.
        /// </summary>
        private Stream cachedStream;

        public int Index => index;
        public StreamOptions.ObjectStreamType StreamType => (StreamOptions.ObjectStreamType)descriptor.Type;
        public long Offset => descriptor.Offset;
        public long UncompressedSize => descriptor.Length;

        public ArchiveEntryStream(ArchiveReader owner, int index, StreamOptions.StreamDescriptor descriptor)
        {
            this.owner = owner;
            this.index = index;
            this.descriptor = descriptor;
        }

        public void Dispose() => ActionDisposable.DisposeAndClear(ref cachedStream);

        /// <summary>
        /// Returns a new stream on each call, which the caller must dispose. Codec 0 means stored
        /// data. Any other codec needs a decompressor from the provider, and the output is bounded
        /// by the descriptor's uncompressed length.
        /// </summary>
        public Stream Open()
        {
            var codec = (StreamOptions.CompressionType)descriptor.CompressionCodec;
            var stream = new DirectEntryStream(this);

            if (codec == 0)
                return stream;

            var decompressor = owner.decompressorProvider.Lookup(codec) ?? throw new Exception("Failed to locate a matching decompressor");

            return new DecompressedEntryStream(stream, decompressor, descriptor.Length);
        }

        public Stream GetCachedStream()
        {
            if (cachedStream == null)
                cachedStream = Open();
            return cachedStream;
        }

        /// <summary>
        /// A base for seekable, read-only streams: Flush, SetLength and Write all throw
        /// NotSupportedException.
        /// </summary>
        abstract class ReadOnlyStream : SeekableStream
        {
            public override bool CanSeek => true;

            public override bool CanWrite => false;

            public override void Flush() => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Remembers the position after its last read so back-to-back reads at consecutive offsets skip
    /// a seek. This holds only while nothing else moves the base stream.
    /// </summary>
    class OffsetReader : IDisposable
    {
        readonly Stream baseStream;
        long position;

        public int ReadAt(long offset, byte[] buffer, int bufOffset, int length)
        {
            if (position != offset)
                baseStream.Position = position = offset;

            int result = baseStream.Read(buffer, bufOffset, length);
            // Only a positive read count advances the position, so a read at end of stream leaves
            // it unchanged.
            if (result > 0)
                position += result;
            return result;
        }

        public OffsetReader(Stream stream)
        {
            baseStream = stream;
            position = stream.Position;
        }

        public void Dispose() => baseStream.Dispose();
    }

    /// <summary>
    /// Two entries are equal only when they share the same reader instance and equal records.
    /// </summary>
    public class Entry2
    {
        protected readonly ArchiveReader _Owner;
        protected readonly StreamOptions.EntryRecord _Data;
        public Entry2(ArchiveReader owner, StreamOptions.EntryRecord data)
        {
            _Owner = owner;
            _Data = data;
        }

        public override int GetHashCode()
        {
            return _Data.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var other = obj as Entry2;
            if (other == null)
                return false;
            if (_Owner == other._Owner)
                return _Data.Equals(other._Data);
            return false;
        }

        public long DataOffset { get { return _Data.DataOffset; } }
        public int StreamIndex { get { return _Data.StreamIndex; } }
        /// <summary>
        /// An empty stored name is returned as null.
        /// </summary>
        public string Name { get { return _Owner.stringTable.GetString(_Data.FileNameOffset).NullIfEmpty(); } }
        public string NormalizedName { get { return PathUtil2.Normalize(Name); } }
        /// <summary>
        /// ModificationTime is read as a Windows FILETIME value in UTC.
        /// </summary>
        public DateTime LastWriteTime { get { return DateTime.FromFileTimeUtc(_Data.ModificationTime); } }
        public long Size { get { return _Data.Size; } }

        public override string ToString()
        {
            return Name;
        }
    }

    public class FileEntry : Entry2
    {
        public FileEntry(ArchiveReader owner, StreamOptions.EntryRecord data) : base(owner, data)
        {
        }

        /// <summary>
        /// Copies exactly Size bytes through the copier and throws if a different number of bytes
        /// arrives.
        /// </summary>
        public void ExtractTo(Stream destination, StreamCopier options = null)
        {
            if (options == null)
                options = new StreamCopier(null);
            long copied = ReadContent(s => options.Copy(s, destination, _Data.Size));
            if (copied != _Data.Size)
                throw new Exception("Failed to read file at offset " + copied.ToString());
        }

        public byte[] ReadAllBytes()
        {
            using (var ms = new MemoryStream())
            {
                ExtractTo(ms, null);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The record's stream index must point to an ObjectData stream. Contents are read as a
        /// Size-byte window at DataOffset inside that stream's shared cached stream, and the window
        /// is disposed after the reader callback returns.
        /// </summary>
        public T ReadContent<T>(Func<Stream, T> reader)
        {
            var stream = _Owner.streams.TryGet(_Data.StreamIndex);

            if (stream == null)
                throw new Exception("Invalid stream index: " + _Data.StreamIndex);

            if (stream.StreamType != StreamOptions.ObjectStreamType.ObjectData)
                throw new Exception($"Stream #{_Data.StreamIndex} is not a data stream");

            using (var s = new SegmentStream(stream.GetCachedStream() ?? throw new Exception("Failed to open stream"), _Data.DataOffset, _Data.Size, "file contents", false))
                return reader(s);
        }
    }

    public class LinkEntry : Entry2
    {
        /// <summary>
        /// For a link, DataOffset holds the index of the target record in the descriptor list.
        /// </summary>
        public int TargetIndex { get { return (int)_Data.DataOffset; } }
        public bool IsResolved { get { return _Data.IsDirectory; } }
        public LinkEntry(ArchiveReader owner, StreamOptions.EntryRecord data) : base(owner, data)
        {
        }
    }

    public class DirectoryEntry : Entry2
    {
        Entry2[] children;

        public DirectoryEntry(ArchiveReader owner, StreamOptions.EntryRecord data) : base(owner, data)
        {
        }

        public IEnumerable<Entry2> Children
        {
            // Children are loaded on first access and kept for later calls.
            get { return children ?? (children = LoadChildren()); }
        }

        /// <summary>
        /// A directory's children are Size contiguous records starting at record index DataOffset.
        /// With room for 100 records, DataOffset 95 and count 5 pass, but count 6 throws. The
        /// int.MaxValue / 32 bound keeps the buffer size from overflowing.
        /// </summary>
        Entry2[] LoadChildren()
        {
            using (var s = _Owner.streams[_Owner.descriptorListIndex].Open())
            {
                long count = _Data.Size;
                long available = (s.Length - 8) / EntryRecordSize;
                if (count < 0 || count > int.MaxValue / EntryRecordSize || _Data.DataOffset < 0 || count > available || _Data.DataOffset > available - count)
                    throw new Exception("Invalid directory entry: " + count.ToString() + " children at index " + _Data.DataOffset.ToString());
                var buffer = new byte[(int)count * EntryRecordSize];
                s.Position = 8L + _Data.DataOffset * EntryRecordSize;
                if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
                    throw new Exception("Failed to read object descriptors at offset " + s.Position.ToString());

                var items = new Entry2[(int)_Data.Size];
                for (int i = 0; i < items.Length; i++)
                    items[i] = _Owner.CreateEntry(StreamOptions.EntryRecord.FromData(buffer, i * EntryRecordSize));
                return items;
            }
        }

        public new int Size { get { return (int)_Data.Size; } }
    }

    /// <summary>
    /// The layout is an int bit count and an int element count, then 2^bits int bucket end
    /// positions, then 8-byte hash/payload pairs. Bucket b covers elements from the end of bucket
    /// b-1 up to its own end.
    /// </summary>
    class HashTable
    {
        readonly byte[] data;
        readonly int bits, mask, elementCount, elementsOffset;

        public HashTable(Stream stream)
        {
            data = new byte[stream.Length];
            if (stream.Read(data, 0, (int)stream.Length) != data.Length)
                throw new Exception("Failed to read hash table");
            if (data.Length < 4)
                throw new Exception("Hash table too small");
            // Only the table size is checked against bits; the constructor does not check the
            // range of bits itself.
            bits = BitConverter.ToInt32(data, 0);
            mask = (1 << bits) - 1;
            elementCount = BitConverter.ToInt32(data, 4);
            elementsOffset = 8 + (1 << bits) * 4;
            if (data.Length < elementsOffset)
                throw new Exception($"Hash table too small ({data.Length}) for {bits} bits");
            if (data.Length != elementsOffset + elementCount * 8)
                throw new Exception($"Mismatching hash table size: {data.Length} for {elementsOffset} header and {elementCount} elements");
        }

        /// <summary>
        /// Returns notFoundValue for a slot outside 0..mask, which LookupHashes relies on for
        /// bucket 0.
        /// </summary>
        int GetBucket(int value, int notFoundValue)
        {
            if (value < 0 || value > mask)
                return notFoundValue;
            return BitConverter.ToInt32(data, 8 + value * 4);
        }

        public IEnumerable<int> LookupHashes(string fileName)
        {
            var hashCode = StreamOptions.ComputeHash(fileName);
            // With bits=2 and a masked hash of 2, elements run from slot 1's end to slot 2's end.
            // A masked hash of 0 gives slot -1, so that bucket starts at element 0.
            var bucketStart = GetBucket((int)((hashCode & mask) - 1), 0);
            var bucketEnd = GetBucket((int)(hashCode & mask), elementCount);

            for (int i = bucketStart; i < bucketEnd; i++)
            {
                var item = StreamOptions.HashEntry.FromData(data, elementsOffset + i * 8);
                // The full hash is compared, but callers must still check names because different
                // names can share a hash.
                if (item.HashCode == hashCode)
                    yield return item.PayloadOffset;
            }
        }
    }

    /// <summary>
    /// Default equals FollowLinks | SearchDirectoryLinks.
    /// </summary>
    [Flags]
    public enum OpenFlags : int
    {
        None = 0,
        FollowLinks = 1,
        SearchDirectoryLinks = 2,
        SkipNameIndex = 4,
        Default = 3,
    }

    /// <summary>
    /// The view of a raw archive stream that Entries exposes, giving its position in the descriptor
    /// table, its location, its size and its type.
    /// </summary>
    public interface IArchiveEntry
    {
        int Index { get; }
        long Offset { get; }
        long UncompressedSize { get; }
        StreamOptions.ObjectStreamType StreamType { get; }
    }
}
