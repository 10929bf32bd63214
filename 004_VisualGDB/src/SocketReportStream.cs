using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VisualGDB.TestEngine;
using VisualGDBExtensibility;

class SocketReportStream : TimestampGatedStream
{
	string _SocketName;
	readonly AdbClient.Device _Device;
	bool _StartupComplete;
	bool _Closed;
	TcpClient _Client = new TcpClient();

	public SocketReportStream(AndroidTarget target, string socketName, string testTimestampVariableName, string connectionReadyHook)
		: base(testTimestampVariableName)
	{
		_SocketName = socketName;
		string error;

		var bp = target.Options.TrySetBreakpoint(connectionReadyHook, out error, false, false);
		if (bp == null)
			throw new Exception("Failed to create a breakpoint on the 'socket ready' hook");

		bp.Tag = this;
		target.StopPrepared += CheckStartupSequence;
		_Device = target.x;
	}

	/// <summary>
	/// Runs only on the first stop at the socket-ready breakpoint. It picks a free local port,
	/// forwards it to the abstract socket through adb, and starts the receiver thread.
	/// </summary>
	void CheckStartupSequence(ResponseSession session, StopContext stop)
	{
		if (!_StartupComplete && stop.Reason == GDBController.KnownStopReason.Breakpoint && ReferenceEquals((stop.Extra as GdbSession2.BreakpointManager.Breakpoint2)?.Tag, this))
		{
			stop.Session.ContinueSession();
				
			var androidConn = new AdbClient(SdkTools.AdbPath, null);

			// Port 0 asks the system for any free port. The listener is stopped so adb can take
			// the port.
			var tcpListener = new TcpListener(0);
			tcpListener.Start();
			int port = (tcpListener.LocalEndpoint as IPEndPoint)?.Port ?? 0;
			tcpListener.Stop();
			if(port == 0)
				throw new Exception("Could not find a free TCP/IP port to accept test output");
			if (!androidConn.ForwardAbstractSocket(port, _SocketName))
				throw new Exception("Failed to start port forwarding with ADB");

			_StartupComplete = true;

			new Thread(delegate()
				{
					ReceiveData(port);
				}).Start();
		}
	}

	/// <summary>
	/// Until the socket-ready stop no receiver thread exists to complete the stream, so an exit
	/// before it does not wait for one.
	/// </summary>
	protected override void OnReportReceived(ReportStage stage, GdbSession2 session)
	{
		if (_StartupComplete || stage != ReportStage.ProgramExited)
			base.OnReportReceived(stage, session);
	}

	void ReceiveData(int port)
	{
		// Connection attempts repeat until one succeeds or Dispose sets _Closed.
		while (!_Closed)
		{
			try
			{
				_Client.Connect("localhost", port);
				break;
			}
			catch
			{
			}
		}

		byte[] data = new byte[1024];

		try
		{
			while(!_Closed)
			{
				int rd = _Client.Client.Receive(data);
				if (rd <= 0)
					break;
				AppendPacketData(data, 0, rd);
			}
		}
		catch
		{
		}

		CompleteReport(ReportStage.StreamClosed, null);
	}


	public override void Dispose()
	{
		// Set before closing so both receive loops exit instead of retrying.
		_Closed = true;
		try
		{
			_Client.Close();
		}
		catch
		{
		}

		base.Dispose();
	}
}
