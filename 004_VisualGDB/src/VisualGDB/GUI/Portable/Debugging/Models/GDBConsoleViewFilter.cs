/*
 * Console filter levels, each with its own display text, ranging from user commands only to raw
 * GDB output.
 */
using System.Linq;

namespace VisualGDB.GUI.Portable.Debugging.Models
{
	public enum GDBConsoleViewFilter
	{
		[DisplayText("User commands only")]
		UserCommandsOnly,

		[DisplayText("User commands + all errors")]
		UserCommandsAndErrors,

		[DisplayText("All GDB interaction")]
		AllCommands,

		[DisplayText("Raw output from GDB")]
		RawGDBOutput,
	}
}
