/*
 * Feeds semihosting channel output into the report stream and starts the debug controller whenever
 * a report stage arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VisualGDB.TestEngine;
using VisualGDBExtensibility;

class SemihostingReportStream : ReportStreamBase, DebugOption
{
	IDebugController _Controller;

	public SemihostingReportStream(IDebugController owner)
	{
		_Controller = owner;
	}

	/// <summary>
	/// The channel number is ignored, so data from every channel goes into the same packet buffer.
	/// </summary>
	public void WriteChannelData(int channel, byte[] data, int ofs, int length)
	{
		AppendPacketData(data, ofs, length);
	}

	public void Flush()
	{
	}

	/// <summary>
	/// Starts the controller at every report stage.
	/// </summary>
	protected override void OnReportReceived(ReportStage stage, GdbSession2 session)
	{
		_Controller.Start();
	}
}
