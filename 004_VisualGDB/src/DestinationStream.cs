/*
 * A write-only, forward-only stream over an inner stream: writes and flushes pass straight
 * through, while reads, seeks and SetLength throw. The first disposal closes the inner stream and
 * then runs the given callback.
 */
using System;
using System.IO;

/// <summary>
/// A remote file being written (see <see cref="SshConnectionInfo.CreateFileTransferStream"/>). The
/// file's time and permissions are set after its contents are closed.
/// </summary>
public class DestinationStream : Stream
{
	readonly Stream _Inner;
	readonly Action _OnClosed;
	public readonly string RemotePath;
	public readonly long ExpectedSize;
	/// <summary>
	/// Set on the first disposal, so that a second Dispose neither disposes the inner stream again
	/// nor runs the callback twice.
	/// </summary>
	bool _Closed;

	public DestinationStream(Stream inner, string remotePath, long expectedSize, Action onClosed)
	{
		_Inner = inner;
		RemotePath = remotePath;
		ExpectedSize = expectedSize;
		_OnClosed = onClosed;
	}

	public override bool CanRead => false;
	public override bool CanSeek => false;
	public override bool CanWrite => true;
	/// <summary>
	/// Reports the inner stream's length, which is not ExpectedSize.
	/// </summary>
	public override long Length => _Inner.Length;

	public override long Position
	{
		get => _Inner.Position;
		set => throw new NotSupportedException();
	}

	public override void Write(byte[] buffer, int offset, int count) => _Inner.Write(buffer, offset, count);
	public override void Flush() => _Inner.Flush();
	public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
	public override void SetLength(long value) => throw new NotSupportedException();

	public override string ToString() => RemotePath;

	protected override void Dispose(bool disposing)
	{
		// A finalizer call (disposing false) skips both the inner disposal and the callback.
		if (disposing && !_Closed)
		{
			_Closed = true;
			_Inner.Dispose();
			_OnClosed?.Invoke();
		}
		base.Dispose(disposing);
	}
}
