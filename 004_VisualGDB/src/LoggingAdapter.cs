using BSPEngine;

/// <summary>
/// The program's diagnostic log as the logging service that a project importer gets.
/// </summary>
class LoggingAdapter : IBasicLoggingService
{
	readonly Diagnostics2.DiagnosticLog _Log;

	public LoggingAdapter(Diagnostics2.DiagnosticLog log)
	{
		_Log = log;
	}
}
