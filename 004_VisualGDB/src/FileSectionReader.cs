/*
 * Provides a read-only, seekable stream over one section of a file, read through the owning
 * FileSectionReader. It has two modes. After LoadContents, reads come from the whole section held
 * in `contents`. Otherwise Read fetches blocks of up to 64 KB into `buffer`, with `sourceOffset`
 * just past the last fetched block and `bufferPosition` indexing into it. Each loaded block, and
 * the whole section, goes through the file handler's HandlePostLoad with its section offset before
 * use. The typed readers build on Read and fix byte order from the reader's ByteOrder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public partial class FileSectionReader : IDisposable
{
	// This class allows clients to access the contents of a file section in a stream-like manner.
	// It optimizes reading data via a caching function that must be explicitly enabled
	// by the clients.
	public class SectionStream : Stream
	{
		readonly FileSectionReader reader;
		readonly SectionInfo section;
		/// <summary>
		/// In buffered mode this is the section offset just past the end of `buffer`, or the
		/// position itself when no buffer is held. In whole-contents mode the Position setter
		/// stores the position here directly.
		/// </summary>
		long sourceOffset;
		byte[] buffer;
		int bufferPosition;
		byte[] contents;
		/// <summary>
		/// This 8-byte array is reused by ReadRaw, so the array behind one typed read is
		/// overwritten by the next.
		/// </summary>
		byte[] scratch;

		internal SectionStream(FileSectionReader reader, SectionInfo section)
		{
			this.reader = reader;
			this.section = section;
		}

		public override string ToString()
		{
			return string.Format("{0}:{1}", reader, section.Name);
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override void Flush()
		{
		}

		public override long Length
		{
			get { return (long)section.SectionLength; }
		}

		// Reads the entire section into a single array and returns it as the result. This method is very efficienct if you need to read the entire section at once.
		public byte[] LoadContents()
		{
			if (contents != null)
				return contents;

			this.Position = 0;

			byte[] ret = new byte[this.Length];
			int count = reader.ReadELFContent((long)section.FileOffset, ret, 0, ret.Length);
			// A negative count is treated as nothing read. The array is then trimmed to the bytes
			// actually read, so a short read gives a shorter cached section.
			if (count < 0)
				count = 0;
			// The post-load hook sees the untrimmed array with section offset 0.
			reader?.FileHandler?.HandlePostLoad(ret, section?.SourceName, 0);
			if (ret.Length != count)
				Array.Resize(ref ret, count);
			contents = ret;
			return contents;
		}

		public void ClearCache()
		{
			// After clearing, Read falls back to buffered fetching from `sourceOffset`.
			contents = null;
		}

		public override long Position
		{
			get
			{
				long position = sourceOffset;
				// Example: a 100-byte block fetched so that it ends at sourceOffset 300, with
				// bufferPosition 40, gives position 240. Once the buffer is fully consumed, the
				// position is sourceOffset.
				if (contents == null && buffer != null && bufferPosition < buffer.Length)
					position = position - buffer.Length + bufferPosition;
				return position;
			}
			set
			{
				if (buffer != null && contents == null)
				{
					long bufferEnd = sourceOffset;
					long bufferStart = bufferEnd - buffer.Length;
					// A target inside the current block only moves `bufferPosition` and keeps the
					// block. Any other target drops the block, so the next Read fetches from the
					// new offset.
					if (value >= bufferStart && value < bufferEnd)
					{
						bufferPosition = (int)(value - bufferStart);
						return;
					}
				}

				sourceOffset = value;
				buffer = null;
				bufferPosition = 0;
			}
		}

		public override int Read(byte[] target, int offset, int count)
		{
			if (contents != null)
			{
				long position = Position;
				// The count is clamped to the bytes left, so a read at or past the end returns 0.
				// A single byte is copied without Array.Copy.
				int done = Math.Max(Math.Min(count, contents.Length - (int)position), 0);
				if (done == 1)
					target[offset] = contents[position];
				else
					Array.Copy(contents, position, target, offset, done);
				Position = position + done;
				return done;
			}

			int total = 0;
			int fetched;
			do
			{
				// Each pass drains what is left in the buffer and then fetches the next block. The
				// loop ends when the request is filled or a fetch returns 0 bytes, at the end of
				// the section or on failure.
				int available = buffer == null ? 0 : buffer.Length - bufferPosition;
				if (available > 0)
				{
					int chunk = Math.Min(available, count);
					Array.Copy(buffer, bufferPosition, target, offset, chunk);
					total += chunk;
					offset += chunk;
					count -= chunk;
					bufferPosition += chunk;
				}

				if (count == 0)
					return total;

				// The block size is min(64 KB, bytes remaining). Example: Length 100000 at
				// sourceOffset 65536 gives 34464 bytes. At the end this is 0, the fetch returns 0
				// and the loop stops.
				byte[] block = new byte[Math.Max(0L, Math.Min(65536L, Length - sourceOffset))];
				long blockOffset = sourceOffset;
				fetched = reader.ReadELFContent((long)section.FileOffset + blockOffset, block, 0, block.Length);
				if (fetched < 0)
					fetched = 0;

				bufferPosition = 0;
				sourceOffset += fetched;
				if (block.Length != fetched)
					Array.Resize(ref block, fetched);
				// The hook gets the block's section offset, so it can treat each block by its
				// place in the section.
				reader?.FileHandler?.HandlePostLoad(block, section?.SourceName, blockOffset);
				buffer = block;
			} while (fetched != 0);

			return total;
		}

		/// <summary>
		/// The cast keeps only the low 32 bits of the decoded value.
		/// </summary>
		public uint ReadUInt32Encoded()
		{
			return (uint)LebValueReader.ReadUnsigned(this);
		}

		/// <summary>
		/// Decodes an unsigned LEB128 value from the array and advances offset past it. Example:
		/// bytes E5 8E 26 give 0x65 + (0x0E &lt;&lt; 7) + (0x26 &lt;&lt; 14) = 101 + 1792 + 622592
		/// = 624485. If the array ends before a byte with a clear high bit, MalformedDataException
		/// is thrown.
		/// </summary>
		public static ulong DecodeVarUInt64(byte[] data, ref int offset)
		{
			ulong result = 0;
			int shift = 0;
			while (true)
			{
				if (offset >= data.Length)
					throw new MalformedDataException();

				byte value = data[offset++];
				result |= (ulong)(value & 127) << shift;
				if ((value & 128) == 0)
					break;
				shift += 7;
			}
			return result;
		}

		public long ReadVarInt64()
		{
			return LebValueReader.ReadSigned(this);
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
					newPosition = (long)section.SectionLength + offset;
					break;
				default:
					throw new ArgumentException("origin");
			}

			// The end offset itself is rejected as a seek target, so every seek fails on an empty
			// section.
			if (newPosition < 0 || (ulong)newPosition >= section.SectionLength)
				throw new ArgumentException(string.Format("Invalid offset: {0} out of {1}", newPosition, section.SectionLength));

			Position = newPosition;
			return Position;
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] data, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public string ReadNullTerminatedString()
		{
			if (contents != null)
			{
				// In whole-contents mode, sourceOffset is the position. The string excludes the
				// zero byte. With no terminator before the end it returns "" and leaves the
				// position at the end.
				int start = (int)sourceOffset;
				while (sourceOffset < contents.Length)
				{
					if (contents[sourceOffset++] == 0)
						return Encoding.UTF8.GetString(contents, start, (int)sourceOffset - start - 1);
				}
				return "";
			}

			List<byte> bytes = new List<byte>();
			while (true)
			{
				int value = ReadByte();
				// ReadByte gives -1 at the end of the section, so an unterminated tail is still
				// returned as a string.
				if (value <= 0)
					break;
				bytes.Add((byte)value);
			}
			return Encoding.UTF8.GetString(bytes.ToArray());
		}

		private byte[] ReadRaw(int size)
		{
			// The limit matches the 8-byte scratch array.
			if (size > 8)
				throw new Exception("Read request too large: " + size);

			byte[] data = scratch;
			if (data == null)
				data = scratch = new byte[8];

			if (Read(data, 0, size) != size)
				throw new IOException(string.Format("End of section reached while trying to read {0} bytes", size));

			// The bytes are converted in place according to reader.ByteOrder before BitConverter
			// interprets them.
			ByteOrderConverter.Convert(reader.ByteOrder, data, 0, size);
			return data;
		}

		public ulong ReadUInt64()
		{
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
		/// Only sizes 2, 4 and 8 are accepted. The value is zero-extended to 64 bits, whereas
		/// ReadSignedPointer sign-extends.
		/// </summary>
		public ulong ReadUnsignedPointer(int size)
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

		public long ReadSignedPointer(int size)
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

		public ulong ReadUnsignedPointerOf(bool is64Bit)
		{
			return ReadUnsignedPointer(is64Bit ? 8 : 4);
		}

		public long ReadSignedPointerOf(bool is64Bit)
		{
			return ReadSignedPointer(is64Bit ? 8 : 4);
		}

		public bool AtEnd
		{
			get { return Position >= Length; }
		}
	}
}
