using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VisualGDB.TestEngine;
using VisualGDBExtensibility;

class LocalPipeReportStream : TimestampGatedStream
{
	PipeHandle _Pipe;

	public LocalPipeReportStream(string pipeName, string testTimestampVariableName)
		: base(testTimestampVariableName)
	{
		_Pipe = PipeHandle.b(pipeName, lt.b1.d, false);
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
			_Pipe.a();
			byte[] data = new byte[65536];
			while(true)
			{
				int n = _Pipe.a(data, data.Length);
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
			_Pipe.b();
		}
		catch
		{
		}

		base.Dispose();
	}
}
