/*
 * Map byte-string keys to integer indices. The read-only table answers lookups only and refuses to
 * save. The writable table appends new keys as entries in a single byte buffer b, chaining entries
 * that share a bucket. Bucket heads live in d and index-to-offset slots in r, and Rehash rebuilds
 * both as the table fills. Its indices start at p, which is the base table's EndIndex or 1.
 * Lookups in mode tl3.a fall through to frz when it is set.
 */
using System;
using System.IO;

public static partial class HashTables
{
    private partial class ReadOnlyHashTable : g, jd2<hb1>, IPayloadWriter
    {
        public bool CanWrite => false;

        public int FirstIndex => i;

        public int EndIndex => i + a;

        public bool IsDirty => true;

        public override int TotalLength => c.k + m.k + k.Length;

        public override Guid Identifier => h;

        int jd2<hb1>.f_4(hb1 key, tl3 mode, bool insert, out bool inserted)
        {
            // Inserting is refused by throwing HashTables.e. Lookups hash the key with
            // HashTables.a and go to d.
            return insert ? throw new HashTables.e() : this.d(key, mode, HashTables.a(key), out inserted);
        }

        public void SaveTo(Stream target)
        {
            throw new NotSupportedException("Cannot re-save loaded read-only volumes");
        }
    }

    private partial class WritableHashTable : g, jd2<hb1>, IPayloadWriter
    {
        public bool CanWrite => true;

        public int FirstIndex => p;

        public int EndIndex => p + r.Length;

        /// <summary>
        /// Counts the bytes of the entry buffer, plus 8 per bucket and 4 per index slot.
        /// </summary>
        public override int StorageSize => b.Length + d.Length * 8 + r.Length * 4;

        public bool IsDirty
        {
            get => k;
            private set => k = value;
        }

        /// <summary>
        /// Copies every entry into a fresh buffer by walking each old bucket's chain. Each entry is
        /// relinked into bucket hash &amp; newMask of a table with 1 &lt;&lt; bucketBits buckets.
        /// Entries keep their index, but their offsets in r are updated. Links in the new buffer
        /// still point only forward, which the corruption check in FindOrInsert relies on.
        /// </summary>
        private void Rehash(int bucketBits)
        {
            CompactArray<byte> newData = new CompactArray<byte>(b.Length, 4, 3);
            cct[] newBuckets = new cct[1 << bucketBits];
            // A leading zero byte keeps every entry off offset 0, which marks the end of a chain.
            newData.Add(0);

            gm4 reader = new gm4(b.GetUnderlyingBuffer(), 0);
            int newMask = (1 << bucketBits) - 1;
            // Holds, for each new bucket, the offset of the last copied entry's link slot. 0 means
            // the bucket is still empty, which works because no slot can sit at offset 0.
            int[] lastLinkOffsets = new int[1 << bucketBits];

            for (int bucket = 0; bucket < (1 << l); bucket++)
            {
                int entryOffset = d[bucket].b;
                int bucketSize = 0;
                while (entryOffset != 0)
                {
                    reader.o = entryOffset;
                    int entryStart = reader.o;
                    int newOffset = newData.Length;
                    uint hash = reader.d();
                    int index = (int)reader.q();
                    int length = (int)reader.q();

                    // Skipping the key bytes leaves the reader on the old entry's 4-byte link,
                    // which is read after the copy.
                    reader.o += length;
                    int newBucket = (int)hash & newMask;

                    r[index - p] = newOffset;
                    newData.AddRange(b.GetUnderlyingBuffer(), entryStart, reader.o - entryStart);
                    if (lastLinkOffsets[newBucket] != 0)
                        BitConverter.GetBytes(newOffset).CopyTo(newData.GetUnderlyingBuffer(), lastLinkOffsets[newBucket]);
                    lastLinkOffsets[newBucket] = newData.Length;
                    // Each copied entry gets a zero link, which is patched if a later entry lands
                    // in the same bucket.
                    newData.AddRange(c);

                    entryOffset = reader.e();

                    if (newBuckets[newBucket].b == 0)
                        newBuckets[newBucket].b = newOffset;
                    // The bucket's byte count includes the 4-byte link, because the reader has
                    // already moved past it.
                    newBuckets[newBucket].a += reader.o - entryStart;
                    bucketSize += reader.o - entryStart;
                }
            }

            b = newData;
            d = newBuckets;
            l = bucketBits;
            n = newMask;
        }

        public override Guid Identifier => m;

        public WritableHashTable(ReadOnlyHashTable baseTable) : base(baseTable)
        {
            // Starts with 1024 buckets (l = 10, mask n = 1023) and a buffer holding only the zero
            // byte.
            b = new CompactArray<byte>(1024, 4, 3);
            r = new CompactArray<int>(1024, 4, 3);
            c = new byte[4];
            m = Guid.NewGuid();
            b.Add(0);
            l = 10;
            n = (1u << l) - 1;
            d = new cct[1 << l];

            // Indices continue after the base table's range. With no base the first index is 1,
            // leaving 0 for the empty key.
            p = baseTable?.EndIndex ?? 1;
        }

        /// <summary>
        /// Walks the chain for bucket hash &amp; n, comparing hash and length first, then the
        /// bytes. A match returns its index. At the end of the chain, mode tl3.a with frz set tries
        /// frz next. Otherwise a miss returns -1 unless insert is set, in which case the key is
        /// appended. Any exception sets o, and every later call then throws.
        /// </summary>
        public int FindOrInsert(hb1 key, uint hash, tl3 mode, bool insert, out bool inserted)
        {
            if (o)
                throw new Exception("The constructed hash table is corrupted");

            inserted = false;

            // Empty keys always map to index 0 and are never stored.
            if (key.j == 0)
                return 0;

            int lastLinkOffset = -1;
            try
            {
                uint bucket = (uint)((long)hash & this.n);

                gm4 reader = new gm4(this.b.GetUnderlyingBuffer(), this.d[bucket].b);
                while (true)
                {
                    if (reader.o == 0)
                    {
                        if (mode == tl3.a && this.frz != null)
                        {
                            int baseIndex = this.frz.d(key, mode, hash, out inserted);
                            if (baseIndex >= 0)
                                return baseIndex;
                        }
                        if (!insert)
                            return -1;

                        // New entry layout: a 4-byte hash, the index, the key length, the key
                        // bytes, then a zero 4-byte link.
                        int entryOffset = this.b.Length;
                        int newIndex = this.r.Length + p;
                        dq4.a(this.b, hash);
                        l23.b(this.b, newIndex);
                        l23.b(this.b, key.j);
                        this.b.AddRange(key.c, key.f, key.j);
                        this.b.AddRange(this.c);
                        this.r.Add(entryOffset);

                        this.d[bucket].a += this.b.Length - entryOffset;
                        // lastLinkOffset is still -1 when the chain was empty, so the new entry
                        // becomes the bucket head. Otherwise the previous tail's link slot is
                        // patched to point at it.
                        if (lastLinkOffset > 0)
                            BitConverter.GetBytes(entryOffset).CopyTo(this.b.GetUnderlyingBuffer(), lastLinkOffset);
                        else this.d[bucket].b = entryOffset;

                        // Grows once entries exceed a quarter of the bucket count. With 1024
                        // buckets, inserting the entry with newIndex - p = 257 gives 1028 > 1024,
                        // and the table rehashes to 2048 buckets.
                        if ((newIndex - p) * 4 > (1 << this.l))
                            this.Rehash(this.l + 1);

                        IsDirty = true;
                        inserted = true;
                        return newIndex;
                    }

                    uint entryHash = reader.d();
                    int entryIndex = (int)reader.q();
                    int entryLength = (int)reader.q();
                    int dataStart = reader.o;

                    if (entryHash == hash && (int)entryLength == key.j)
                    {
                        bool matches = true;
                        for (int pos = 0; pos < key.j; pos++)
                            if (reader.g() != key.c[key.f + pos])
                            {
                                matches = false;
                                break;
                            }

                        if (matches)
                            return entryIndex;
                    }

                    lastLinkOffset = dataStart + entryLength;
                    reader.o = dataStart + entryLength;
                    int nextOffset = reader.e();
                    // Links must point forward and stay inside the buffer, because entries are
                    // only ever appended. A bad link would otherwise send the walk out of bounds
                    // or around in a cycle.
                    if (nextOffset != 0 && (nextOffset < reader.o || nextOffset >= this.b.Length))
                        throw new Exception("Hash table corrupt at offset " + reader.o);
                    reader.o = nextOffset;
                }
            }
            catch
            {
                o = true;
                throw;
            }
        }

        int jd2<hb1>.f_4(hb1 key, tl3 mode, bool insert, out bool inserted)
        {
            return FindOrInsert(key, HashTables.a(key), mode, insert, out inserted);
        }

        public hb1 GetEntry(int index, tl3 mode)
        {
            // Indices below p are served by frz in mode tl3.a and give the default entry
            // otherwise. The unsigned compare below also rejects indices past the last slot.
            if (index < p)
            {
                if (mode == tl3.a && frz != null)
                    return frz.a_2(index, mode);
                return default(hb1);
            }

            if (((uint)index - p) >= r.Length)
                return default(hb1);

            int entryOffset = r[index - p];
            if (entryOffset <= 0 || entryOffset > b.Length)
                return default(hb1);

            // Skips the 4-byte hash and the index to reach the length. It then builds the entry
            // over the underlying buffer at the key bytes.
            gm4 reader = new gm4(b.GetUnderlyingBuffer(), entryOffset + 4);
            reader.q();
            int length = (int)reader.q();
            return new hb1(b.GetUnderlyingBuffer(), reader.o, length);
        }
    }
}
