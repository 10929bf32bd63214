using System;
using System.IO;

/// <summary>
/// A byte connection to another process (a named pipe): reads and writes go to the start of the
/// caller's buffer.
/// </summary>
public class PipeConnection : IDisposable
{
	readonly Stream _Stream;

	public PipeConnection(Stream stream)
	{
		_Stream = stream;
	}

	/// <summary>
	/// Returns the number of bytes read; 0 once the other side has closed the connection.
	/// </summary>
	public int Read(byte[] buffer, int count)
	{
		return _Stream.Read(buffer, 0, count);
	}

	/// <summary>
	/// Returns the number of bytes written.
	/// </summary>
	public int Write(byte[] buffer, int count)
	{
		_Stream.Write(buffer, 0, count);
		_Stream.Flush();
		return count;
	}

	public void Close()
	{
		_Stream.Dispose();
	}

	public void Dispose()
	{
		Close();
	}
}
