/*
 * Exposes a PipeConnection as a forward-only Stream that reads and writes but cannot seek or
 * report a length; Flush does nothing, and Close and Dispose pass through to the connection.
 */
using System;
using System.IO;

public class NamedPipeStream : Stream
{
	PipeConnection _Connection;

	public NamedPipeStream(PipeConnection connection)
	{
		_Connection = connection;
	}

	public override bool CanRead
	{
		get { return true; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return true; }
	}

	public override long Length
	{
		get { throw new NotSupportedException(); }
	}

	public override long Position
	{
		get { throw new NotSupportedException(); }
		set { throw new NotSupportedException(); }
	}

	public override void Flush()
	{
	}

	/// <summary>
	/// At offset 0 the connection fills the caller's buffer directly; otherwise it reads into a
	/// scratch array and copies only the bytes received to offset.
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count)
	{
		if (offset == 0)
			return _Connection.Read(buffer, count);

		byte[] temp = new byte[count];
		int read = _Connection.Read(temp, count);
		Array.Copy(temp, 0, buffer, offset, read);
		return read;
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Loops until every byte is written, advancing offset by each partial write; a zero-byte write
	/// raises IOException instead of looping forever.
	/// </summary>
	public override void Write(byte[] buffer, int offset, int count)
	{
		byte[] temp = null;
		while (count > 0)
		{
			int written;
			if (offset == 0)
				written = _Connection.Write(buffer, count);
			else
			{
				if (temp == null)
					temp = new byte[count];
				Array.Copy(buffer, offset, temp, 0, count);
				written = _Connection.Write(temp, count);
			}

			if (written == 0)
				throw new IOException("Failed to write to a named pipe");

			offset += written;
			count -= written;
		}
	}

	public override void Close()
	{
		_Connection.Close();
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		_Connection.Dispose();
	}
}
