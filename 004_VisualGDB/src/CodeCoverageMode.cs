using System;

/// <summary>
/// What the dynamic analysis of an embedded project supports (EmbeddedProject.EmbeddedContextTypes):
/// the debug subsystem offers the real-time watch page and the code coverage page by these flags.
/// </summary>
[Flags]
internal enum CodeCoverageMode
{
	None = 0,
	RealTimeWatchSupport = 1,
	CodeCoverageSupport = 2,
}
