/// <summary>
/// Why a test report stream is notified: the program stopped at a test hook, the program exited,
/// or the channel carrying the report closed.
/// </summary>
enum ReportStage
{
	StoppedAtHook,
	ProgramExited,
	StreamClosed
}
