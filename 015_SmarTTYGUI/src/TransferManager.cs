using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ManagedLibSSH2;

/// <summary>
/// The SCP transfers of one session: queued uploads and downloads run one at a time, in order, on
/// a background thread over the session's SFTP channel, and can be paused, cancelled and
/// followed through their TransferContext.
/// </summary>
public class TransferManager : IDisposable
{
	public enum TransferStatus
	{
		Pending,
		InProgress,
		Completed,
		Cancelled,
		Error,
	}

	/// <summary>
	/// One transfer and how far it got; the fields are written by the transfer thread.
	/// </summary>
	public class TransferContext
	{
		public string localName, remoteName;
		public bool isDownload, openAfterTransfer;
		public long size, transferred, transferRate;
		public volatile TransferStatus status;
		public Exception error;
		internal Action<TransferContext> completionCallback;
		internal volatile bool cancelRequested;
	}

	public SSHSession Session;

	/// <summary>
	/// Asks the user a yes/no question with a warning (an existing remote file is overwritten
	/// only on yes).
	/// </summary>
	public Func<string, bool> AskWarning;

	readonly Queue<TransferContext> _Queue = new Queue<TransferContext>();
	Thread _Thread;
	bool _Paused, _Disposed;

	/// <summary>
	/// Queues an upload; with confirmOverwrite an existing remote file is replaced only if the
	/// user agrees (null when not). The callback runs when the transfer ends.
	/// </summary>
	public TransferContext queueUploadFile(string localName, string remoteName, Action<TransferContext> completionCallback, bool confirmOverwrite)
	{
		if (confirmOverwrite && AskWarning != null && Session.Connection.FileExists(remoteName) && !AskWarning(remoteName + " already exists. Overwrite it?"))
			return null;
		return Enqueue(new TransferContext
		{
			localName = localName,
			remoteName = remoteName,
			size = new FileInfo(localName).Length,
			completionCallback = completionCallback,
		});
	}

	/// <summary>
	/// Queues a download; with openAfterTransfer the local file is opened when it is complete.
	/// </summary>
	public TransferContext queueDownloadFile(string remoteName, string localName, Action<TransferContext> completionCallback, bool openAfterTransfer)
	{
		return Enqueue(new TransferContext
		{
			localName = localName,
			remoteName = remoteName,
			isDownload = true,
			openAfterTransfer = openAfterTransfer,
			completionCallback = completionCallback,
		});
	}

	TransferContext Enqueue(TransferContext ctx)
	{
		lock (_Queue)
		{
			if (_Disposed)
				return null;
			_Queue.Enqueue(ctx);
			if (_Thread == null)
			{
				_Thread = new Thread(Run) { IsBackground = true, Name = "SCP transfers" };
				_Thread.Start();
			}
			Monitor.PulseAll(_Queue);
		}
		return ctx;
	}

	/// <summary>
	/// A queued transfer is dropped, a running one stops at its next block; both end Cancelled.
	/// A finished one is left as it is.
	/// </summary>
	public void cancelOperation(TransferContext ctx)
	{
		if (ctx.status == TransferStatus.Completed || ctx.status == TransferStatus.Error)
			return;
		ctx.cancelRequested = true;
		if (ctx.status == TransferStatus.Pending)
			ctx.status = TransferStatus.Cancelled;
		lock (_Queue)
			Monitor.PulseAll(_Queue);
	}

	public bool IsPaused()
	{
		lock (_Queue)
			return _Paused;
	}

	/// <summary>
	/// A paused manager holds the running transfer after its current block and starts no new one.
	/// </summary>
	public void setPaused(bool paused)
	{
		lock (_Queue)
		{
			_Paused = paused;
			Monitor.PulseAll(_Queue);
		}
	}

	/// <summary>
	/// Waits while paused; false once the manager is disposed.
	/// </summary>
	bool WaitWhilePaused(TransferContext ctx)
	{
		lock (_Queue)
		{
			while (_Paused && !_Disposed && (ctx == null || !ctx.cancelRequested))
				Monitor.Wait(_Queue);
			return !_Disposed;
		}
	}

	void Run()
	{
		for (;;)
		{
			TransferContext ctx;
			lock (_Queue)
			{
				while ((_Queue.Count == 0 || _Paused) && !_Disposed)
					Monitor.Wait(_Queue);
				if (_Disposed)
					return;
				ctx = _Queue.Dequeue();
			}
			if (ctx.cancelRequested)
			{
				ctx.status = TransferStatus.Cancelled;
				continue;
			}
			ctx.status = TransferStatus.InProgress;
			try
			{
				Transfer(ctx);
				ctx.status = ctx.cancelRequested ? TransferStatus.Cancelled : TransferStatus.Completed;
				if (ctx.status == TransferStatus.Completed && ctx.isDownload && ctx.openAfterTransfer)
					Process.Start(ctx.localName);
			}
			catch (Exception ex)
			{
				ctx.error = ex;
				ctx.status = ctx.cancelRequested ? TransferStatus.Cancelled : TransferStatus.Error;
			}
			try
			{
				ctx.completionCallback?.Invoke(ctx);
			}
			catch
			{
			}
		}
	}

	void Transfer(TransferContext ctx)
	{
		var connection = Session.Connection;
		Stream source = null, destination = null;
		try
		{
			if (ctx.isDownload)
			{
				source = connection.OpenSFTPStream(ctx.remoteName);
				ctx.size = source.Length;
				destination = File.Create(ctx.localName);
			}
			else
			{
				source = File.OpenRead(ctx.localName);
				ctx.size = source.Length;
				destination = connection.CreateFileTransferStream(ctx.remoteName, ctx.size, File.GetLastWriteTimeUtc(ctx.localName), null);
			}
			var buffer = new byte[65536];
			var clock = Stopwatch.StartNew();
			for (;;)
			{
				if (ctx.cancelRequested || !WaitWhilePaused(ctx))
					return;
				int done = source.Read(buffer, 0, buffer.Length);
				if (done <= 0)
					break;
				destination.Write(buffer, 0, done);
				ctx.transferred += done;
				if (clock.ElapsedMilliseconds > 0)
					ctx.transferRate = ctx.transferred * 1000 / clock.ElapsedMilliseconds;
				if (ctx.isDownload)
					Session.CountReceived(done);
				else
					Session.CountSent(done);
			}
		}
		finally
		{
			source?.Dispose();
			destination?.Dispose();
		}
	}

	/// <summary>
	/// Stops the transfer thread; queued transfers are not run.
	/// </summary>
	public void Dispose()
	{
		lock (_Queue)
		{
			_Disposed = true;
			Monitor.PulseAll(_Queue);
		}
	}
}
