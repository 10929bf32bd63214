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
		// The layout of the binary report is defined by the tracing session's report writer,
		// which this build does not hold; converting without it would produce a wrong file.
		throw new NotSupportedException("Cannot convert " + reportFile + " to " + xmlFile + ": this build has no reader for binary trace reports (the tracing session's report format is missing)");
	}
}
