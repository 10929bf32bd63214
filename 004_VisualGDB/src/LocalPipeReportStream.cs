/*
 * Fills a timestamp-gated report stream from an inbound named pipe. The constructor creates a
 * single-instance server pipe and starts a thread that waits for one client, appends every chunk
 * it reads, and completes the report when the pipe closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using VisualGDB.TestEngine;
using VisualGDBExtensibility;

class LocalPipeReportStream : TimestampGatedStream
{
	NamedPipeServerStream _Pipe;

	public LocalPipeReportStream(string pipeName, string testTimestampVariableName)
		: base(testTimestampVariableName)
	{
		_Pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1);
		new Thread(Worker).Start();
	}

	/// <summary>
	/// Reads until the pipe returns 0 or fails. The finally block always completes the stream so
	/// blocked readers are released.
	/// </summary>
	void Worker()
	{
		try
		{
			_Pipe.WaitForConnection();
			byte[] data = new byte[65536];
			while(true)
			{
				// Data is passed on in chunks of up to 64 KiB as it arrives.
				int n = _Pipe.Read(data, 0, data.Length);
				if (n <= 0)
					break;
				AppendPacketData(data, 0, n);
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to read test output pipe");
		}
		finally
		{
			try
			{
				CompleteReport(ReportStage.StreamClosed, null);
			}
			catch
			{
			}
		}
	}

	public override void Dispose()
	{
		try
		{
			// Errors from closing the pipe are ignored, so the base stream is still disposed.
			_Pipe.Dispose();
		}
		catch
		{
		}

		base.Dispose();
	}
}
