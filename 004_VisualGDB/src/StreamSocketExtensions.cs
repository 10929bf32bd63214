/*
 * Loops that read, receive or send until the full count is done, length-prefixed payload reads,
 * and LEB128-style varint writers.
 */
using System;
using System.IO;
using System.Net.Sockets;

public static class StreamSocketExtensions
{
	public static int ReadFully(this Stream stream, byte[] buffer, int offset, int count)
	{
		int done = 0;
		while (done < count)
		{
			int read = stream.Read(buffer, offset + done, count - done);
			// A zero read means end of stream, so the caller gets a short count instead of an
			// exception.
			if (read <= 0)
				return done;
			done += read;
		}
		return done;
	}

	public static byte[] ReadPrefixedBytes(this Stream stream)
	{
		byte[] sizeBytes = new byte[4];
		if (ReadFully(stream, sizeBytes, 0, 4) != sizeBytes.Length)
			throw new IOException("Failed to read payload size");
		// BitConverter uses the machine's byte order for the 4-byte length.
		int size = BitConverter.ToInt32(sizeBytes, 0);
		if (size < 0)
			throw new IOException("Invalid payload size");
		using (MemoryStream payload = new MemoryStream())
		{
			// Buffer is capped at 81920 bytes. A size of 0 makes it empty, skips the loop and
			// returns an empty array.
			byte[] chunk = new byte[Math.Min(size, 81920)];
			int remaining = size;
			while (remaining > 0)
			{
				int read = stream.Read(chunk, 0, Math.Min(remaining, chunk.Length));
				if (read <= 0)
					throw new IOException("Failed to read payload");
				payload.Write(chunk, 0, read);
				remaining -= read;
			}
			return payload.ToArray();
		}
	}

	public static void WriteSignedVarint(this Stream stream, long value)
	{
		byte b;
		bool more;
		do
		{
			b = (byte)(value & 127L);
			value >>= 7;
			// Stops once the rest is all sign bits and bit 6 of this byte agrees. -1 gives the
			// single byte 0x7F. 64 needs 0xC0 then 0x00, since bit 6 alone would read back as
			// negative.
			more = (value != 0L || (b & 64) != 0) && (value != -1L || (b & 64) == 0);
			if (more)
				b |= 128;
			stream.Write(new byte[] { b }, 0, 1);
		} while (more);
	}

	public static void WriteSignedVarint(this BinaryWriter writer, long value)
	{
		WriteVarintCore(writer, value, true);
	}

	public static void WriteVarintCore(this BinaryWriter writer, long value, bool signed)
	{
		byte b;
		bool more;
		do
		{
			b = (byte)(value & 127L);
			if (signed)
			{
				value >>= 7;
				more = (value != 0L || (b & 64) != 0) && (value != -1L || (b & 64) == 0);
			}
			else
			{
				// The unsigned path uses a logical shift, so a negative value ends after ten bytes
				// and does not repeat forever.
				value = (long)((ulong)value >> 7);
				more = value != 0L;
			}
			if (more)
				b |= 128;
			writer.Write(b);
		} while (more);
	}

	public static void WriteBytes(this Stream stream, byte[] data)
	{
		stream.Write(data, 0, data.Length);
	}

	public static int ReceiveFully(this Socket socket, byte[] buffer, int offset, int count)
	{
		int done = 0;
		while (done < count)
		{
			int received = socket.Receive(buffer, offset + done, count - done, SocketFlags.None);
			if (received <= 0)
				return done;
			done += received;
		}
		return done;
	}

	public static int SendFully(this Socket socket, byte[] buffer, int offset, int count)
	{
		int done = 0;
		while (done < count)
		{
			int sent = socket.Send(buffer, offset + done, count - done, SocketFlags.None);
			// A zero count from Send or Receive ends the loop, and the caller gets the bytes done
			// so far.
			if (sent <= 0)
				return done;
			done += sent;
		}
		return done;
	}

	public static int ReceiveFully(this Socket socket, byte[] buffer)
	{
		return ReceiveFully(socket, buffer, 0, buffer.Length);
	}
}
