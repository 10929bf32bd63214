// Stand-in (named in the README): the XML form of a binary trace report (/trace2xml, and the report
// of /xmltracereport:). The reader of the report's event records and the XML layout are in no
// part, so the conversion refuses with a message saying so.
using System;
using System.IO;

/// <summary>
/// The XML form of a binary trace report (.tracereport) that a tracing session records, for
/// tools outside the program (/trace2xml, /xmltracereport:).
/// </summary>
internal static class XMLTraceReport
{
	public static void FromBinaryTraceReport(string reportFile, string xmlFile)
	{
		if (!File.Exists(reportFile))
			throw new FileNotFoundException("Trace report not found: " + reportFile, reportFile);
		// TraceFileWriter writes only the report's frame (the data size, the index block, the title
		// and the compressed view state); the event records (RawTraceEvent) are written and read by
		// the trace file class that this build does not hold, and the XML report's layout is named
		// nowhere; converting without them would produce a wrong file.
		throw new NotSupportedException("Cannot convert " + reportFile + " to " + xmlFile + ": this build has no reader for binary trace reports (the tracing session's report format is missing)");
	}
}
