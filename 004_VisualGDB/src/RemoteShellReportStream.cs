using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VisualGDB.TestEngine;
using VisualGDBExtensibility;

class RemoteShellReportStream : TimestampGatedStream
{
	ShellChannel _SSHProcess;
	bool _Started;
	/// <summary>
	/// With a 36-character GUID the marker is 62 characters.
	/// </summary>
	readonly string _Marker = "VisualGDB_TestOutputStart_" + Guid.NewGuid().ToString();
	string _Buffer = "";
	
	public RemoteShellReportStream(SshConnectionInfo ssh, string pipeName, string testTimestampVariableName) : base(testTimestampVariableName)
	{
		// Output before the echoed marker line comes from the remote shell and is discarded.
		_SSHProcess = ssh.OpenChannel("echo " + _Marker + " && cat \"" + pipeName + "\"", null, ChannelOptions.Merge);
		_SSHProcess.DataReceived += new BufferReceivedCallback(_SSHProcess_OutputDataReceived);
		_SSHProcess.IsOpen = true;
		Diagnostics2.Log.Info("Waiting for '" + _Marker +"' to appear on the remote test status pipe...");
	}

	void _SSHProcess_OutputDataReceived(object sender, byte[] data, int ofs, int len, int process_finished)
	{
		// A zero-length callback means the channel ended.
		if (len == 0)
		{
			_SSHProcess.Dispose();
			CompleteReport(ReportStage.StreamClosed, null);
			return;
		}

		while (!_Started)
		{
			// Checked before consuming a byte. If the marker's newline ends a chunk, readout
			// starts with the next chunk.
			if (_Buffer.EndsWith(_Marker + "\n"))
			{
				int extra = _Buffer.Length - _Marker.Length - 1;
				Diagnostics2.Log.Info("Received '" + _Marker + "'. Starting test result readout...");
				if(extra > 0)
					Diagnostics2.Log.Info("Warning: extra output before test pipe output: " + _Buffer.Substring(0, extra));
				_Started = true;
				break;
			}
			else if (len == 0)
				return;

			_Buffer += (char)data[ofs];
			ofs++;
			len--;
			// Past 10× the marker length, only the last 2× is kept (620 and 124 for a 62-character
			// marker).
			if (_Buffer.Length > _Marker.Length * 10)
				_Buffer = _Buffer.Substring(_Buffer.Length - _Marker.Length * 2);
		}
				
		AppendPacketData(data, ofs, len);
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
}
