/*
 * Wraps a libssh2 channel handle as a one-way stream that reads or writes through a
 * FileSystemProvider session and counts bytes in _Transferred. Closing sends a channel close once
 * and then frees the handle. SshShellChannel reads an unbounded channel and can register with the
 * session through IsReading; ReadAvailable then passes received bytes to DataReceived and reports
 * end of file once through Closed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

public class SshChannelStream : Stream
{
	protected FileSystemProvider _Session;
	protected IntPtr _Channel;
	bool _ForReading;
	long _Length;
	long _Transferred;
	bool _ReadPartially;
	bool _CloseRequested;

	public SshChannelStream(FileSystemProvider session, IntPtr channel, bool forReading, long length)
	{
		_Session = session;
		_Channel = channel;
		_ForReading = forReading;
		_Length = length;
	}

	public override bool CanRead
	{
		get { return _ForReading; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return !_ForReading; }
	}

	public override void Flush()
	{
	}

	public override long Length
	{
		get { return _Length; }
	}

	public override long Position
	{
		get { throw new NotSupportedException(); }
		set { throw new NotSupportedException(); }
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}

	public bool ReadPartially
	{
		get { return _ReadPartially; }
		set { _ReadPartially = value; }
	}

	/// <summary>
	/// Reads never pass the declared length: with length 100 and 90 transferred, a request for 50
	/// becomes 10. The loop stops early on ReadPartially or a read of zero or less, returning that
	/// result if nothing was read yet, else the bytes gathered.
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count)
	{
		if (!_ForReading)
			throw new NotSupportedException();

		if (count > _Length - _Transferred)
			count = (int)(_Length - _Transferred);

		int done = 0;
		while (done < count)
		{
			int read = _Session.ReadStream(_Channel, 0, buffer, offset + done, count - done);
			if (read > 0)
				Interlocked.Add(ref _Transferred, read);

			if (read <= 0 || ReadPartially)
			{
				if (done != 0)
					break;
				return read;
			}
			done += read;
		}
		return done;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if (_ForReading)
			throw new NotSupportedException();

		_Session.WriteChannel(_Channel, 0, buffer, offset, count);
		Interlocked.Add(ref _Transferred, count);
	}

	/// <summary>
	/// The close request runs once through RunBlocking even when both Close and Dispose call here;
	/// the handle is freed only while non-zero.
	/// </summary>
	void ReleaseChannel()
	{
		if (!_CloseRequested)
		{
			_CloseRequested = true;
			_Session.RunBlocking(new FileSystemProvider.LIBSSH2Action<int>(CloseChannel));
		}

		if (_Channel != IntPtr.Zero)
			_Session.FreeChannel(ref _Channel);
	}

	public override void Close()
	{
		base.Close();
		ReleaseChannel();
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		ReleaseChannel();
	}

	int CloseChannel()
	{
		return Libssh2Native.libssh2_channel_close(_Channel);
	}
}

public partial class SshShellChannel : SshChannelStream, IChannelReader, IChannelInfo
{
	readonly object _ReaderLock = new object();
	object _ReaderRegistration;
	bool _EofReported;

	/// <summary>
	/// A channel whose output is read until EOF, as a stream or through DataReceived while IsReading.
	/// </summary>
	public SshShellChannel(FileSystemProvider session, IntPtr channel)
		: base(session, channel, true, long.MaxValue)
	{
	}

	/// <summary>
	/// Toggling happens under _ReaderLock and does nothing when the state already matches, so the
	/// session never holds two registrations for this channel.
	/// </summary>
	public bool IsReading
	{
		get { return _ReaderRegistration != null; }
		set
		{
			lock (_ReaderLock)
			{
				if (IsReading == value)
					return;

				if (value)
				{
					_ReaderRegistration = _Session.AddReader(this);
					return;
				}

				_Session.RemoveReader(_ReaderRegistration);
				_ReaderRegistration = null;
			}
		}
	}

	/// <summary>
	/// A socket receive error marks the connection lost, positive reads add their bytes to
	/// eventCount, and any non-negative read, zero included, goes to DataReceived with handler
	/// exceptions ignored. End of file is reported once: Closed runs directly or is queued in
	/// deferredActions, and it counts as one more event.
	/// </summary>
	void IChannelReader.ReadAvailable(ref byte[] buffer, ref bool connectionLost, ref int eventCount, List<ThreadStart> deferredActions)
	{
		int read = _Session.TryReadStream(_Channel, 0, buffer);
		if (read == Libssh2Native.LIBSSH2_ERROR_SOCKET_RECV)
			connectionLost = true;

		if (read > 0)
			eventCount = eventCount + read;

		if (read >= 0 && DataReceived != null)
		{
			try
			{
				DataReceived(this, buffer, 0, read, 0);
			}
			catch (Exception)
			{
			}
		}

		if (Libssh2Native.libssh2_channel_eof(_Channel) > 0 && !_EofReported)
		{
			if (Closed != null)
			{
				if (deferredActions != null)
					deferredActions.Add(new ThreadStart(RaiseClosed));
				else
					Closed(this);
			}
			_EofReported = true;
			eventCount = eventCount + 1;
		}
	}

	protected override void Dispose(bool disposing)
	{
		// The reader registration is removed before the base release, so the poll thread cannot
		// read a channel that is already closed and freed.
		IsReading = false;
		base.Dispose(disposing);
	}

	public event BufferReceivedCallback DataReceived;

	public event ChannelClosedHandler Closed;

	void RaiseClosed()
	{
		Closed(this);
	}
}
