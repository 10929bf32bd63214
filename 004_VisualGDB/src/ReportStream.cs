using VisualGDB.TestEngine;

/// <summary>
/// A report stream that the debugger side fills itself, packet by packet, instead of reading it
/// from the tested program.
/// </summary>
class ReportStream : ReportStreamBase
{
	public void Write(TestReportingProtocolReader.TestPacket packet)
	{
		AppendBytes(packet.Synthesize());
	}

	/// <summary>
	/// Ends the report: the reader gets the packets written so far, then the end of the stream.
	/// </summary>
	public void Finish()
	{
		CompleteReport(ReportStage.StreamClosed, null);
	}

	protected override void OnReportReceived(ReportStage stage, GdbSession2 session)
	{
	}
}
