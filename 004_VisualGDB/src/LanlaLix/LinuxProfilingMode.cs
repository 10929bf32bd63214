/*
 * Lists how a Linux session combines profiling with debugging.
 */
using ZalmeZa.Editor;

namespace LanlaLix
{
	public enum LinuxProfilingMode
	{
		ProfileWithoutDebugging,
		DebugAndProfile,
		DebugAndPrepareProfiling,
	};
}
