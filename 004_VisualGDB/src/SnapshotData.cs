using System;
using VisualGDB.TestEngine;

/// <summary>
/// A test report stream that the debug session feeds: it carries the packets of the report and
/// is told when the program stops at a hook or exits.
/// </summary>
internal interface SnapshotData : TestReportingProtocolReader.IBasicStream
{
	/// <summary>
	/// Raised when a packet that starts or ends a test has arrived.
	/// </summary>
	event EventHandler DataReady;
	void WriteReport(byte[] data, ReportStage stage, GdbSession2 session);
	void CompleteReport(ReportStage stage, GdbSession2 session);
	void WriteMessage(TestReportingProtocolReader.TestMessageSeverity severity, string message);
}
