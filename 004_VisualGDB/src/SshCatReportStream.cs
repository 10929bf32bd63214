using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VisualGDB.TestEngine;
using VisualGDBExtensibility;

class SshCatReportStream : TimestampGatedStream, CommandRunnerBase.CommandSessionTarget
{
	CommandRunnerBase.CommandSessionBase _SSHProcess;

	public SshCatReportStream(ExecutionContext context, string pipeName, string testTimestampVariableName)
		: base(testTimestampVariableName)
	{
		// Reads the FIFO with cat; process exit completes the stream.
		_SSHProcess = CommandRunnerBase.CreateProcess(context, "cat", "\"" + pipeName + "\"", CommandFlags.None, this);
	}

	public override void Dispose()
	{
		try
		{
			_SSHProcess.Dispose();
		}
		catch
		{
		}
		base.Dispose();
	}

	public void OnData(byte[] data)
	{
		AppendPacketData(data, 0, data.Length);
	}

	public void OnExit(int? code)
	{
		CompleteReport(ReportStage.StreamClosed, null);
	}
}
