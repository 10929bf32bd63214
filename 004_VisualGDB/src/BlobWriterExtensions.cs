/*
 * Packs keyed binary records into a versioned volume and reads them back. OpenReader's reader
 * checks the version, builds an index whose layout a one-byte HeaderFormat tag selects, and notes
 * where the data region starts. Create then turns a key into an offset and size and reads those
 * bytes from a caller-supplied IDataSource. On the writing side, StreamVolumeWriter passes each
 * dispatched message to a SlotTable that appends it to one shared byte array and chains records
 * with the same key. MemoryVolumeBuilder hands out one stream per slot and records where each
 * slot's data begins.
 */
using System;
using System.Collections.Generic;
using System.IO;

public static partial class BlobWriterExtensions
{
    /// <summary>
    /// Written first by StreamVolumeWriter.Save and checked first by the VolumeReader constructor,
    /// which throws on any other value.
    /// </summary>
    private const int FormatVersion = 1;

    public static IStreamProvider2 CreateBuilder()
    {
        return new MemoryVolumeBuilder();
    }

    public static IRemoteCommandSink CreateWriter(IVisitor visitor)
    {
        return new StreamVolumeWriter(visitor);
    }

    public static IResultFactory OpenReader(Stream s)
    {
        return new VolumeReader(s);
    }

    private partial class VolumeReader : IResultFactory, IBlobSource
    {
        private IEntryIndex index;
        private readonly long dataOffset;

        /// <summary>
        /// Reads the header from the current stream position and leaves the stream just past the
        /// data region.
        /// </summary>
        public VolumeReader(Stream s)
        {
            BinaryReader r = new BinaryReader(s);
            int version = r.ReadInt32();
            if (version != FormatVersion)
                throw new Exception("Mismatching format version");

            byte type = r.ReadByte();
            if (type == (byte)HeaderFormat.EmptyTable)
                index = new RangeEntryIndex(new Int64Buffer(0), 0);
            else if (type == (byte)HeaderFormat.ChannelTable)
            {
                ChannelHeader range = ChannelHeader.Read(r);
                if (range.LastIndex < range.FirstIndex)
                    throw new Exception("Invalid channel descriptors");
                // The range is inclusive, so FirstIndex 4 and LastIndex 9 give 6 entries, read as
                // 48 bytes; UsedCount may not exceed 6.
                int bytesCount = range.LastIndex - range.FirstIndex + 1;
                if ((range.UsedCount > bytesCount))
                    throw new Exception("Invalid channel descriptors");
                byte[] rawData = r.ReadBytes(bytesCount * 8);
                index = new RangeEntryIndex(new Int64Buffer(rawData), range.FirstIndex);
            }
            else if (type == (byte)HeaderFormat.SparseTable)
            {
                // Sparse layout: a byte count, then that many bytes of varints, each the gap from
                // the previous key, starting from 0.
                int count = r.ReadInt32();
                ByteStream bitReader = new ByteStream(r.ReadBytes(count), 0, -1);
                Dictionary<int, int> table = new Dictionary<int, int>();
                int maxKey = 0;
                int itemCount = 0, rawDataIndex = 0;
                while (!bitReader.AtEnd)
                {
                    long diff = (long)bitReader.ReadVarint(false);
                    // Rejects negative gaps and any gap that would push the running key past
                    // int.MaxValue - 1, so maxKey + 1 below cannot overflow.
                    if (diff < 0 || diff > (long)int.MaxValue - 1 - rawDataIndex)
                        throw new Exception("Invalid channel descriptors");
                    rawDataIndex += (int)diff;
                    // Keys get consecutive entry numbers in file order. Gaps 3, 2 and 5 give keys
                    // 3, 5 and 10, mapped to entries 0, 1 and 2, with maxKey 10. A zero gap after
                    // the first repeats a key, which then points at the later entry.
                    table[rawDataIndex] = itemCount++;
                    maxKey = Math.Max(maxKey, rawDataIndex);
                }
                byte[] rawData = r.ReadBytes(itemCount * 8);
                index = new SparseEntryIndex(table, new Int64Buffer(rawData), maxKey + 1);
            }
            else
                throw new Exception("Unsupported header format");

            // Entry offsets are relative to this position, and Create adds it back.
            dataOffset = r.BaseStream.Position;
            r.BaseStream.Position += index.DataLength;
        }

        public CommandMessage Create(int key, IDataSource source)
        {
            EntrySpan entry = index.GetEntry(key);
            // A key missing from the index gives a zero-size span and yields a default message
            // without reading the source.
            if (entry.Size == 0)
                return default(CommandMessage);
            // The bytes come from the source argument, not the constructor's stream, at absolute
            // positions measured in that stream.
            return new CommandMessage(source.Read(dataOffset + entry.Offset, (int)entry.Size));
        }

        public bool CanRead { get { return true; } }

        public bool CanWrite { get { return false; } }

        public void Save(Stream s)
        {
            throw new NotSupportedException("Read-only volumes cannot be re-saved");
        }

        /// <summary>
        /// Byte range of one record, relative to dataOffset; a zero Size marks a missing key.
        /// </summary>
        struct EntrySpan
        {
            public long Offset;
            public long Size;
            public EntrySpan(long offset, long size)
            {
                Offset = offset;
                Size = size;
            }
            public long End { get { return Offset + Size; } }
        }

        partial class RangeEntryIndex : IEntryIndex
        {
            /// <summary>
            /// Key of the first table entry; the table covers keys firstIndex through firstIndex +
            /// count - 1.
            /// </summary>
            private readonly int firstIndex;
            private Int64Buffer table;
            int count;

            public RangeEntryIndex(Int64Buffer table, int firstIndex)
            {
                this.firstIndex = firstIndex;
                this.table = table;
                count = table.Count;
            }

            public long DataLength
            {
                get
                {
                    // The data region ends where the last key's entry ends, so that End is the
                    // number of bytes the reader skips.
                    return GetEntry(firstIndex + count - 1).End;
                }
            }
        }

        class SparseEntryIndex : IEntryIndex
        {
            private readonly Dictionary<int, int> sparseMap;
            private readonly int[] denseMap;
            private RangeEntryIndex rangeIndex;

            public SparseEntryIndex(Dictionary<int, int> table, Int64Buffer header, int nSize)
            {
                // Uses a flat array when more than half of the keys 0..nSize-1 are present, and
                // keeps the dictionary otherwise. Keys 3, 5 and 10 give nSize 11, and 3 > 5 fails,
                // so the dictionary stays. Keys 0, 1 and 2 give nSize 3, and 3 > 1 picks the
                // array.
                if (table.Count > nSize / 2)
                {
                    denseMap = new int[nSize];
                    for (int i = 0; i < nSize; i++)
                    {
                        // -1 marks a key with no entry, because entry numbers start at 0.
                        denseMap[i] = -1;
                    }
                    foreach (var kv in table)
                    {
                        denseMap[kv.Key] = kv.Value;
                    }
                }
                else
                    sparseMap = table;
                // Entry numbers run densely from 0, so the raw table is treated as a range
                // starting at key 0.
                rangeIndex = new RangeEntryIndex(header, 0);
            }

            public long DataLength { get { return rangeIndex.DataLength; } }

            public EntrySpan GetEntry(int index)
            {
                int rawIndex;
                if (denseMap != null)
                {
                    // A key that is out of range or unmapped gives an empty span, which Create
                    // reports as a missing record.
                    if (index < 0 || index >= denseMap.Length)
                        return new EntrySpan();
                    rawIndex = denseMap[index];
                    if (rawIndex < 0)
                        return new EntrySpan();
                }
                else
                {
                    if (!sparseMap.TryGetValue(index, out rawIndex))
                        return new EntrySpan();
                }
                return rangeIndex.GetEntry(rawIndex);
            }
        }

        interface IEntryIndex
        {
            EntrySpan GetEntry(int index);

            long DataLength { get; }
        }
    }

    /// <summary>
    /// Key range for the ChannelTable layout, stored as three int32 values in the order Write emits
    /// and Read expects.
    /// </summary>
    struct ChannelHeader
    {
        public int FirstIndex;
        public int LastIndex;
        public int UsedCount;

        public void Write(BinaryWriter w)
        {
            w.Write(FirstIndex);
            w.Write(LastIndex);
            w.Write(UsedCount);
        }

        public static ChannelHeader Read(BinaryReader r)
        {
            return new ChannelHeader { FirstIndex = r.ReadInt32(), LastIndex = r.ReadInt32(), UsedCount = r.ReadInt32() };
        }

        /// <summary>
        /// Finds the lowest and highest slot with a nonzero Size and counts those slots; if no slot
        /// has data, both indexes stay -1 and UsedCount is 0.
        /// </summary>
        public static ChannelHeader FromSlots(CompactArray<SlotExtent> slots)
        {
            int first = -1;
            int last = -1;
            int used = 0;
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i].Size > 0)
                {
                    if (first < 0)
                        first = i;
                    last = i;
                    used++;
                }
            }
            return new ChannelHeader { FirstIndex = first, LastIndex = last, UsedCount = used };
        }
    }

    struct SlotExtent
    {
        public long Offset;
        public long Size;

        public override string ToString()
        {
            return string.Format("off={0}, size={1}", Offset, Size);
        }
    }

    partial class MemoryVolumeBuilder : IStreamProvider2, IBlobWriter, IBlobSource
    {
        private bool hasContent;

        public bool HasContent { get { return hasContent; } private set { hasContent = value; } }

        public bool CanWrite { get { return true; } }

        /// <summary>
        /// Sets the slot's start to the current end of the shared memory buffer; expectedLength is
        /// not used here.
        /// </summary>
        public Stream OpenStream(int index, long expectedLength = -1)
        {
            slots.ProvideSlot(index).Offset = data.Position;
            HasContent = true;
            return new LengthPatchingStream(this, index);
        }

        CompactArray<SlotExtent> slots = new CompactArray<SlotExtent>(1024, 4, 3);
        MemoryStream data = new MemoryStream();
    }

    partial class StreamVolumeWriter : IRemoteCommandSink, IBlobWriter, IBlobSource
    {
        private SlotTable table;
        private bool hasContent;

        public bool HasContent { get { return hasContent; } private set { hasContent = value; } }

        CompactArray<int> lengths = new CompactArray<int>(1024, 4, 3);

        public StreamVolumeWriter(IVisitor visitor)
        {
            table = new SlotTable(visitor);
        }

        public bool CanWrite { get { return true; } }

        /// <summary>
        /// A key may be dispatched many times; each call appends another record for it instead of
        /// replacing the last one.
        /// </summary>
        public void Dispatch(int index, CommandMessage message)
        {
            HasContent = true;
            table.Record(index, message);
            lengths.ProvideSlot(index) += message.Length;
        }

        public void Save(Stream s)
        {
            BinaryWriter bw = new BinaryWriter(s);
            bw.Write(FormatVersion);
            table.WriteTo(bw);
        }

        partial class SlotTable
        {
            IVisitor source;
            CompactArray<byte> data = new CompactArray<byte>(1024, 4, 3);
            /// <summary>
            /// One extent per distinct key, in order of first appearance. Offset is where that
            /// key's latest record starts; Size totals the bytes of all its length prefixes and
            /// payloads.
            /// </summary>
            CompactArray<SlotExtent> extents = new CompactArray<SlotExtent>(1024, 4, 3);
            Dictionary<int, int> indexMap = new Dictionary<int, int>();

            public SlotTable(IVisitor visitor)
            {
                // A placeholder byte, so no record starts at offset 0 and an Offset of 0 can mean
                // that the key has no earlier record.
                data.Add(0);
                source = visitor;
            }

            internal void Record(int key, CommandMessage message)
            {
                int slot;
                if (!indexMap.TryGetValue(key, out slot))
                {
                    extents.Add(default(SlotExtent));
                    indexMap[key] = slot = extents.Length - 1;
                }

                int previous = (int)extents[slot].Offset;
                int start = data.Length;
                // Each record opens with a back-link: 0 for a key's first record, otherwise the
                // distance back to its previous record. The records of one key thus form a chain
                // that is walked from the newest.
                if (previous == 0)
                    VarintExtensions.WriteVarint(data, 0L, false);
                else
                    VarintExtensions.WriteVarint(data, start - previous, false);

                // Worked case with one-byte varints: from length 1, a 3-byte message for a new key
                // writes link 0, length 3 and the payload, giving Offset 1 and Size 4. A 2-byte
                // message for the same key then starts at 6 and writes link 5, giving Offset 6 and
                // Size 7.
                int payloadStart = data.Length;
                VarintExtensions.WriteVarint(data, message.Length, false);
                data.AddRange(message.Buffer, message.Offset, message.Length);
                int end = data.Length;

                extents[slot].Offset = start;
                // Size counts the length prefix and the payload, but not the back-link.
                extents[slot].Size += end - payloadStart;
            }
        }
    }

    /// <summary>
    /// One-byte tag written after the version that selects the index layout.
    /// </summary>
    enum HeaderFormat : int
    {
        ChannelTable = 16,
        SparseTable = 17,
        EmptyTable = 18,
    }
}
