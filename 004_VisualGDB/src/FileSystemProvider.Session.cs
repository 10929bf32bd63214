using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// A connected libssh2 session in non-blocking mode: runs native calls under the session lock,
/// repeating them while libssh2 asks to wait for the socket, and polls the channels registered as
/// readers on a background thread.
/// </summary>
public partial class FileSystemProvider
{
	public delegate T LIBSSH2Action<T>();

	readonly object sessionLock = new object();
	readonly IntPtr sessionHandle;
	readonly Socket socket;
	readonly List<IChannelReader> readers = new List<IChannelReader>();
	Thread pollThread;
	DateTime lastPtyRequest;
	bool closed;

	/// <summary>
	/// Where channel events are logged; null logs nothing.
	/// </summary>
	public ILogger Logger;

	/// <summary>
	/// The connection whose channel session this is (SshConnectionInfo.ChannelSession).
	/// </summary>
	public SshConnectionInfo Connection;

	/// <summary>
	/// Some servers drop PTY requests that come too close to each other: the minimal delay between
	/// two requests, and the delay after each request, in milliseconds.
	/// </summary>
	public int MinimumPtyRequestInterval;
	public int ExtraPtyRequestDelay;

	/// <summary>
	/// The two PTY request delays as the user's SSH settings give them, in milliseconds.
	/// </summary>
	public class PtyTiming
	{
		public int MinimalDelay;
		public int ExtraDelay;
	}

	/// <summary>
	/// The address of the host that the session is connected to.
	/// </summary>
	public string RemoteAddress => (socket?.RemoteEndPoint as System.Net.IPEndPoint)?.Address.ToString();

	/// <param name="session">The native LIBSSH2_SESSION, connected, signed in and set non-blocking.</param>
	/// <param name="socket">The socket the session runs on.</param>
	public FileSystemProvider(IntPtr session, Socket socket)
	{
		sessionHandle = session;
		this.socket = socket;
	}

	/// <summary>
	/// Whether the owner has freed the native session (see Close).
	/// </summary>
	public bool IsClosed => closed;

	/// <summary>
	/// Ends the session: runs the owner's freeing of the native session under the session lock, and
	/// from then on no call reaches the session, the poll thread ends and channels that are
	/// disposed later leave their handles alone.
	/// </summary>
	public void Close(Action freeSession)
	{
		lock (sessionLock)
		{
			if (closed)
				return;
			closed = true;
			freeSession();
		}
		lock (readers)
			readers.Clear();
	}

	/// <summary>
	/// Runs a native call under the session lock, again each time it returns LIBSSH2_ERROR_EAGAIN
	/// after waiting until the socket is ready in the direction libssh2 waits for. A timeout of -1
	/// waits without limit; on timeout LIBSSH2_ERROR_TIMEOUT is returned.
	/// </summary>
	public int RunBlocking(LIBSSH2Action<int> action, int timeout = -1)
	{
		DateTime start = DateTime.Now;
		for (;;)
		{
			int result;
			int directions;
			lock (sessionLock)
			{
				if (closed)
					throw new ObjectDisposedException("SSH session");
				result = action();
				directions = result == Libssh2Native.LIBSSH2_ERROR_EAGAIN ? Libssh2Native.libssh2_session_block_directions(sessionHandle) : 0;
			}
			if (result != Libssh2Native.LIBSSH2_ERROR_EAGAIN)
				return result;
			if (timeout >= 0 && (DateTime.Now - start).TotalMilliseconds >= timeout)
				return Libssh2Native.LIBSSH2_ERROR_TIMEOUT;
			WaitForSocket(directions, 100);
		}
	}

	void WaitForSocket(int directions, int milliseconds)
	{
		if (socket == null)
		{
			Thread.Sleep(1);
			return;
		}
		var read = new List<Socket>();
		var write = new List<Socket>();
		if ((directions & Libssh2Native.LIBSSH2_SESSION_BLOCK_INBOUND) != 0)
			read.Add(socket);
		if ((directions & Libssh2Native.LIBSSH2_SESSION_BLOCK_OUTBOUND) != 0)
			write.Add(socket);
		if (read.Count == 0 && write.Count == 0)
			read.Add(socket);
		try
		{
			Socket.Select(read, write, null, milliseconds * 1000);
		}
		catch (ObjectDisposedException)
		{
			Thread.Sleep(milliseconds);
		}
	}

	int lastChannelId;

	/// <summary>
	/// Opens a session channel and starts the command on it (the user's shell for a null command),
	/// in a terminal of the given type unless that is null, with the given handling of stderr.
	/// </summary>
	public ShellChannel OpenChannel(string command, string terminalType, ChannelOptions mode)
	{
		IntPtr handle = IntPtr.Zero;
		int result = RunBlocking(() =>
		{
			handle = Libssh2Native.libssh2_channel_open_ex(sessionHandle, "session", 7, Libssh2Native.LIBSSH2_CHANNEL_WINDOW_DEFAULT, Libssh2Native.LIBSSH2_CHANNEL_PACKET_DEFAULT, IntPtr.Zero, 0);
			return handle != IntPtr.Zero ? 0 : Libssh2Native.libssh2_session_last_errno(sessionHandle);
		});
		if (result != 0)
			throw new Libssh2Error(result);
		try
		{
			return new ShellChannel(this, handle, command, terminalType, false, mode, Interlocked.Increment(ref lastChannelId));
		}
		catch
		{
			FreeChannel(ref handle);
			throw;
		}
	}

	/// <summary>
	/// Starts the command on a newly opened channel; a null command starts the user's shell.
	/// </summary>
	public void ExecCommand(IntPtr channel, string command)
	{
		string request = command == null ? "shell" : "exec";
		int result = RunBlocking(() => Libssh2Native.libssh2_channel_process_startup(channel, request, (uint)request.Length, command, command == null ? 0 : (uint)System.Text.Encoding.UTF8.GetByteCount(command)));
		if (result != 0)
			throw new Libssh2Error(result);
	}

	/// <summary>
	/// One non-blocking read of the stream into buffer: the byte count, 0 at EOF, or the libssh2
	/// error (LIBSSH2_ERROR_EAGAIN when nothing has arrived).
	/// </summary>
	public unsafe int TryReadStream(IntPtr channel, int streamId, byte[] buffer)
	{
		lock (sessionLock)
		{
			if (closed)
				throw new ObjectDisposedException("SSH session");
			fixed (byte* p = buffer)
				return (int)Libssh2Native.libssh2_channel_read_ex(channel, streamId, p, (UIntPtr)buffer.Length).ToInt64();
		}
	}

	/// <summary>
	/// Waits until the stream has data, then reads up to count bytes: the byte count, 0 at EOF, or
	/// a negative libssh2 error.
	/// </summary>
	public unsafe int ReadStream(IntPtr channel, int streamId, byte[] buffer, int offset, int count)
	{
		return RunBlocking(() =>
		{
			fixed (byte* p = buffer)
				return (int)Libssh2Native.libssh2_channel_read_ex(channel, streamId, p + offset, (UIntPtr)count).ToInt64();
		});
	}

	/// <summary>
	/// Waits until either of the two streams has data and reads it, the extended one first; streamId
	/// tells which stream the data came from. Returns 0 at EOF of both or a negative libssh2 error.
	/// </summary>
	public unsafe int ReadAnyStream(IntPtr channel, int extendedStreamId, int mainStreamId, byte[] buffer, int offset, int count, out int streamId)
	{
		int readStream = mainStreamId;
		int result = RunBlocking(() =>
		{
			fixed (byte* p = buffer)
			{
				int done = (int)Libssh2Native.libssh2_channel_read_ex(channel, extendedStreamId, p + offset, (UIntPtr)count).ToInt64();
				if (done > 0)
				{
					readStream = extendedStreamId;
					return done;
				}
				readStream = mainStreamId;
				return (int)Libssh2Native.libssh2_channel_read_ex(channel, mainStreamId, p + offset, (UIntPtr)count).ToInt64();
			}
		});
		streamId = readStream;
		return result;
	}

	/// <summary>
	/// Writes all count bytes to the stream of the channel.
	/// </summary>
	public unsafe void WriteChannel(IntPtr channel, int streamId, byte[] buffer, int offset, int count)
	{
		while (count > 0)
		{
			int done = RunBlocking(() =>
			{
				fixed (byte* p = buffer)
					return (int)Libssh2Native.libssh2_channel_write_ex(channel, streamId, p + offset, (UIntPtr)count).ToInt64();
			});
			if (done < 0)
				throw new Libssh2Error(done);
			offset += done;
			count -= done;
		}
	}

	/// <summary>
	/// Frees the native channel and clears the handle.
	/// </summary>
	public void FreeChannel(ref IntPtr channel)
	{
		IntPtr handle = channel;
		channel = IntPtr.Zero;
		RunBlocking(() => Libssh2Native.libssh2_channel_free(handle));
	}

	/// <summary>
	/// Waits until the minimal interval since the previous PTY request has passed.
	/// </summary>
	public void WaitBeforePtyRequest()
	{
		int wait = MinimumPtyRequestInterval - (int)(DateTime.Now - lastPtyRequest).TotalMilliseconds;
		if (wait > 0)
			Thread.Sleep(wait);
	}

	/// <summary>
	/// Records the time of a PTY request and waits the extra delay after it.
	/// </summary>
	public void OnPtyRequested()
	{
		if (ExtraPtyRequestDelay > 0)
			Thread.Sleep(ExtraPtyRequestDelay);
		lastPtyRequest = DateTime.Now;
	}

	/// <summary>
	/// Has the poll thread read the channel whenever the socket has data, until RemoveReader is
	/// called with the returned registration.
	/// </summary>
	public object AddReader(IChannelReader reader)
	{
		lock (readers)
		{
			readers.Add(reader);
			if (pollThread == null)
			{
				pollThread = new Thread(PollThread) { IsBackground = true, Name = "SSH channel poll" };
				pollThread.Start();
			}
		}
		return reader;
	}

	public void RemoveReader(object registration)
	{
		lock (readers)
			readers.Remove((IChannelReader)registration);
	}

	void PollThread()
	{
		byte[] buffer = new byte[262144];
		for (;;)
		{
			IChannelReader[] current;
			lock (readers)
			{
				if (readers.Count == 0)
				{
					pollThread = null;
					return;
				}
				current = readers.ToArray();
			}

			bool disconnected = false;
			int processed = 0;
			List<ThreadStart> deferred = new List<ThreadStart>();
			lock (sessionLock)
			{
				if (closed)
					return;
				foreach (IChannelReader reader in current)
				{
					try
					{
						reader.ReadAvailable(ref buffer, ref disconnected, ref processed, deferred);
					}
					catch (Exception ex)
					{
						// One failing channel is dropped from the poll; the others are still read.
						Logger?.LogException(ex, "SSH channel poll");
						RemoveReader(reader);
					}
				}
			}
			// Notifications run outside the session lock, so their handlers may use the session.
			foreach (ThreadStart action in deferred)
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					Logger?.LogException(ex, "SSH channel notification");
				}
			}

			if (disconnected)
			{
				Logger?.Log("SSH connection lost", Constants.Error);
				lock (readers)
				{
					readers.Clear();
					pollThread = null;
				}
				return;
			}
			if (processed == 0)
				WaitForSocket(Libssh2Native.LIBSSH2_SESSION_BLOCK_INBOUND, 100);
		}
	}
}
