/*
 * Exposes one section of a binary image as a read-only, seekable stream. Bytes come from f.i2 at
 * the stream position offset by u.b1. Each block read is passed, when f.q1 is set, to f.q1.d
 * together with its offset within the section. There are two modes. GetBytes loads the whole
 * section into a1, and reads then index that array. Otherwise Read fetches chunks of up to 64 KiB
 * into d1, where e is the section offset just past the chunk and j is the next unread byte in it.
 * Fixed-size integers, base-128 varints and zero-terminated strings are read on top of these.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public partial class BinaryImage : IDisposable
{
    public partial class ImageSectionStream : Stream
    {
        internal ImageSectionStream(BinaryImage image, d2 section)
        {
            f = image;
            u = section;
        }

        public override string ToString()
        {
            return $"{f}:{u.v}";
        }

        public override bool CanRead => true;

        public override bool CanSeek => true;

        public override bool CanWrite => false;

        public override void Flush()
        {
        }

        public override long Length => (long)u.a1;

        /// <summary>
        /// Returns the cached array when present. Otherwise it reads the whole section in one i2
        /// call and treats a negative count as nothing read.
        /// </summary>
        public byte[] GetBytes()
        {
            if (a1 != null)
                return a1;

            Position = 0;
            byte[] data = new byte[Length];
            int bytesRead = f.i2((long)u.b1, data, 0, data.Length);
            if (bytesRead < 0)
                bytesRead = 0;

            // The handler sees the full, untrimmed array with section offset 0.
            f?.q1?.d(data, u?.q, 0L);

            // Trimming to the bytes actually read means a short read yields a shorter array rather
            // than a zero-padded one.
            if (data.Length != bytesRead)
                Array.Resize(ref data, bytesRead);
            // From here on, Read, Position and ReadCString work from this array rather than from
            // d1. ClearCache switches back to chunked reading.
            a1 = data;
            return a1;
        }

        public void ClearCache()
        {
            a1 = null;
        }

        public override long Position
        {
            get
            {
                // In chunked mode e is the offset just past d1, so the position is e minus the
                // unread bytes. For example, e = 65536, a 65536-byte d1 and j = 100 give 100. When
                // d1 is fully consumed, or the array is cached, e itself is the position.
                long position = e;
                if (a1 == null && d1 != null && j < d1.Length)
                    position = position - d1.Length + j;
                return position;
            }
            set
            {
                // A target inside the current chunk moves only j and keeps the buffer. Any other
                // target, and every set in cached mode, goes into e and drops the chunk, so the
                // next Read fetches from there.
                if (d1 != null && a1 == null)
                {
                    long bufferEnd = e;
                    long bufferStart = bufferEnd - d1.Length;
                    if (value >= bufferStart && value < bufferEnd)
                    {
                        j = (int)(value - bufferStart);
                        return;
                    }
                }
                e = value;
                d1 = null;
                j = 0;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Cached mode copies straight from a1, clamped so that a position at or past the end
            // yields 0 bytes. One-byte reads skip Array.Copy.
            if (a1 != null)
            {
                long position = Position;
                int copied = Math.Max(Math.Min(count, a1.Length - (int)position), 0);
                if (copied == 1)
                    buffer[offset] = a1[position];
                else Array.Copy(a1, position, buffer, offset, copied);
                Position = position + copied;
                return copied;
            }

            // Chunked mode drains d1 first, then fetches the next chunk at e and keeps copying
            // until count is met. A zero-length fetch, at the section end or when i2 returns
            // nothing, ends the loop, so the total can be less than count.
            int total = 0;
            int chunkSize;
            do
            {
                int available = d1 == null ? 0 : (d1.Length - j);
                if (available > 0)
                {
                    int toCopy = Math.Min(available, count);
                    Array.Copy(d1, j, buffer, offset, toCopy);
                    total += toCopy;
                    offset += toCopy;
                    count -= toCopy;
                    j += toCopy;
                }
                if (count == 0)
                    break;

                // Chunks are at most 64 KiB and never run past the section. With a 100000-byte
                // section and e = 65536 the chunk is 34464 bytes; at e = Length it is empty.
                byte[] chunk = new byte[Math.Max(0L, Math.Min(65536L, Length - e))];
                long chunkOffset = e;
                chunkSize = f.i2((long)u.b1 + chunkOffset, chunk, 0, chunk.Length);
                if (chunkSize < 0)
                    chunkSize = 0;

                j = 0;
                e += chunkSize;
                if (chunk.Length != chunkSize)
                    Array.Resize(ref chunk, chunkSize);

                // The handler receives each chunk with the section offset at which the chunk
                // began.
                f?.q1?.d(chunk, u?.q, chunkOffset);
                d1 = chunk;
            }
            while (chunkSize != 0);

            return total;
        }

        public uint ReadVarUInt32()
        {
            return (uint)yt1.l(this);
        }

        /// <summary>
        /// Decodes an unsigned base-128 varint. Each byte supplies its low 7 bits, least
        /// significant group first, and a set high bit means another byte follows. For example,
        /// 0xE5 0x8E 0x26 gives 101 + 14·128 + 38·16384 = 624485, and offset ends just past 0x26.
        /// Running out of data before reaching a byte with a clear high bit throws g3.
        /// </summary>
        public static ulong DecodeVarUInt64(byte[] data, ref int offset)
        {
            ulong result = 0;
            int shift = 0;
            while (true)
            {
                if (offset >= data.Length)
                    throw new g3();

                byte value = data[offset++];
                result |= ((ulong)(value & 0x7f)) << shift;
                if ((value & 0x80) == 0)
                    break;

                shift += 7;
            }

            return result;
        }

        public long ReadVarInt64()
        {
            return yt1.f(this);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long newPosition;
            switch (origin)
            {
                case SeekOrigin.Begin:
                    newPosition = offset;
                    break;
                case SeekOrigin.Current:
                    newPosition = Position + offset;
                    break;
                case SeekOrigin.End:
                    newPosition = (long)u.a1 + offset;
                    break;
                default:
                    throw new ArgumentException("origin");
            }

            // A position equal to the length is rejected too, so Seek(0, SeekOrigin.End) throws.
            // Negative values are tested first, so the ulong cast only sees non-negative numbers.
            if ((newPosition < 0) || ((ulong)newPosition >= u.a1))
                throw new ArgumentException($"Invalid offset: {newPosition} out of {u.a1}");
            Position = newPosition;
            return Position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public string ReadCString()
        {
            // In cached mode e serves directly as the position. The scan stops just after the zero
            // byte and decodes the bytes before it as UTF-8. With no terminator, e ends at the
            // array length.
            if (a1 != null)
            {
                int start = (int)e;
                while (e < a1.Length)
                    if (a1[e++] == 0)
                        return Encoding.UTF8.GetString(a1, start, (int)e - start - 1);
                return "";
            }

            // Chunked mode reads one byte at a time through ReadByte, which goes through Read and
            // its chunk buffer.
            List<byte> bytes = new List<byte>();
            while (true)
            {
                // ReadByte returns -1 at the end; as in cached mode, with no terminator, "" is
                // returned.
                int read = ReadByte();
                if (read < 0)
                    return "";
                byte value = (byte)read;
                if (value == 0)
                    break;

                bytes.Add(value);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Reads at most 8 bytes into the shared 8-byte array c. The returned array is overwritten
        /// by the next call, so callers convert it at once, as the typed readers below do. A short
        /// read throws IOException. Otherwise the bytes pass through ns3.a, with the image's p1,
        /// before being returned.
        /// </summary>
        private byte[] ReadRaw(int size)
        {
            if (size > 8)
                throw new Exception("Read request too large: " + size);

            byte[] cached = c;
            if (cached == null)
                cached = c = new byte[8];

            byte[] buffer = cached;
            if (Read(buffer, 0, size) != size)
                throw new IOException($"End of section reached while trying to read {size} bytes");

            ns3.a(f.p1, buffer, 0, size);
            return buffer;
        }

        public ulong ReadUInt64()
        {
            // BitConverter decodes the bytes in the process's byte order, after ns3.a has run on
            // them.
            return BitConverter.ToUInt64(ReadRaw(8), 0);
        }


        public uint ReadUInt32()
        {
            return BitConverter.ToUInt32(ReadRaw(4), 0);
        }

        public ushort ReadUInt16()
        {
            return BitConverter.ToUInt16(ReadRaw(2), 0);
        }

        public long ReadInt64()
        {
            return BitConverter.ToInt64(ReadRaw(8), 0);
        }


        public int ReadInt32()
        {
            return BitConverter.ToInt32(ReadRaw(4), 0);
        }

        public short ReadInt16()
        {
            return BitConverter.ToInt16(ReadRaw(2), 0);
        }

        /// <summary>
        /// Only sizes 2, 4 and 8 are accepted. Narrower values are widened to ulong with zero fill.
        /// </summary>
        public ulong ReadUPointerOfSize(int size)
        {
            switch (size)
            {
                case 2:
                    return ReadUInt16();
                case 4:
                    return ReadUInt32();
                case 8:
                    return ReadUInt64();
                default:
                    throw new NotSupportedException("Invalid pointer size: " + size);
            }
        }

        /// <summary>
        /// Narrower values are sign-extended when widened, so a 2-byte 0xFFFF gives -1.
        /// </summary>
        public long ReadSPointerOfSize(int size)
        {
            switch (size)
            {
                case 2:
                    return ReadInt16();
                case 4:
                    return ReadInt32();
                case 8:
                    return ReadInt64();
                default:
                    throw new NotSupportedException("Invalid pointer size: " + size);
            }
        }

        public ulong ReadUPointer(bool is64Bit)
        {
            return ReadUPointerOfSize(is64Bit ? 8 : 4);
        }


        public long ReadSPointer(bool is64Bit)
        {
            return ReadSPointerOfSize(is64Bit ? 8 : 4);
        }

        /// <summary>
        /// True once the position is at or past the section length.
        /// </summary>
        public bool AtEnd => Position >= Length;
    }

}
