/// <summary>
/// A report's summary text together with its hyperlinks and logged message records.
/// </summary>
public interface IDiagnosticReport
{
	string Summary { get; }
	ReportHyperlink[] Hyperlinks { get; }
	LogRecord[] Messages { get; }
}
